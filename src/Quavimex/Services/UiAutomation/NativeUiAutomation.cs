/*
 * Declares managed views of the Windows UI Automation COM interfaces used to read and restore a
 * text selection. From the automation object you get an element, either for a window handle or for
 * the focused element. You ask that element for a pattern and cast it to the text pattern, read
 * its selection as a range array, and then read each range's text or select the range again. Each
 * Guid must be the native interface ID. Because PreserveSig is not set, a failing HRESULT surfaces
 * as a COMException instead of a return code.
 */
using System.Runtime.InteropServices;

namespace Quavimex.Services.UiAutomation;

[ComImport]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    /// <summary>
    /// With InterfaceIsIUnknown, the declaration order maps directly onto the native vtable slots,
    /// so these reserved placeholders keep the used methods at the right offsets; removing or
    /// reordering any of them would call the wrong native method.
    /// </summary>
    void _ReservedCompareElements();
    void _ReservedCompareRuntimeIds();
    void _ReservedGetRootElement();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement ElementFromHandle(nint hwnd);
    void _ReservedElementFromPoint();
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationElement GetFocusedElement();
}

[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    void _ReservedSetFocus();
    void _ReservedGetRuntimeId();
    void _ReservedFindFirst();
    void _ReservedFindAll();
    void _ReservedFindFirstBuildCache();
    void _ReservedFindAllBuildCache();
    void _ReservedBuildUpdatedCache();

    /// <summary>
    /// The property value comes back as a VARIANT marshalled to object, so the caller must check or
    /// cast its runtime type.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCurrentPropertyValue(int propertyId);

    void _ReservedGetCurrentPropertyValueEx();
    void _ReservedGetCachedPropertyValue();
    void _ReservedGetCachedPropertyValueEx();
    void _ReservedGetCurrentPatternAs();
    void _ReservedGetCachedPatternAs();

    /// <summary>
    /// Returns the pattern as a bare IUnknown; the caller casts it to the matching interface, such
    /// as IUIAutomationTextPattern.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetCurrentPattern(int patternId);

    void _ReservedGetCachedPattern();
    void _ReservedGetCachedParent();
    void _ReservedGetCachedChildren();
    /// <summary>
    /// Getter for the element's process ID, placed in the slot right after the cached-children
    /// placeholder.
    /// </summary>
    int GetCurrentProcessId();
}

[ComImport]
[Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextPattern
{
    void _ReservedRangeFromPoint();
    void _ReservedRangeFromChild();

    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRangeArray GetSelection();

    void _ReservedGetVisibleRanges();
    void _ReservedGetDocumentRange();
    /// <summary>
    /// Returns the native supported-selection enum as a plain int.
    /// </summary>
    int GetSupportedTextSelection();
}

[ComImport]
[Guid("ce4ae76a-e717-4c98-81ea-47371d028eb6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRangeArray
{
    /// <summary>
    /// Number of ranges in the selection; valid indexes for GetElement run from 0 to this value
    /// minus 1.
    /// </summary>
    int GetLength();

    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRange GetElement(int index);
}

[ComImport]
[Guid("a543cc6a-f4ae-494b-8239-c814481187a8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTextRange
{
    [return: MarshalAs(UnmanagedType.Interface)]
    IUIAutomationTextRange Clone();

    void _ReservedCompare();
    void _ReservedCompareEndpoints();
    void _ReservedExpandToEnclosingUnit();
    void _ReservedFindAttribute();
    void _ReservedFindText();
    void _ReservedGetAttributeValue();
    void _ReservedGetBoundingRectangles();
    void _ReservedGetEnclosingElement();

    /// <summary>
    /// In UI Automation, passing -1 returns the whole text of the range with no length limit.
    /// </summary>
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetText(int maxLength);

    void _ReservedMove();
    void _ReservedMoveEndpointByUnit();
    void _ReservedMoveEndpointByRange();
    /// <summary>
    /// Makes this range the control's selection, which is how a captured selection gets put back.
    /// </summary>
    void Select();
}
