namespace Quavimex.Services.UiAutomation;

/// <summary>
/// UI Automation constants (UIAutomationClient.h) used with the COM interfaces in
/// <c>NativeUiAutomation.cs</c>.
/// </summary>
internal static class UiaInterop
{
    // Pattern ids.
    public const int UIA_TextPatternId = 10014;

    // Property ids.
    public const int UIA_ControlTypePropertyId = 30003;
    public const int UIA_LocalizedControlTypePropertyId = 30004;
    public const int UIA_NamePropertyId = 30005;
    public const int UIA_ClassNamePropertyId = 30012;
    public const int UIA_HelpTextPropertyId = 30013;
    public const int UIA_IsPasswordPropertyId = 30019;
    public const int UIA_AriaRolePropertyId = 30101;
    public const int UIA_FullDescriptionPropertyId = 30159;

    /// <summary>SupportedTextSelection_None.</summary>
    public const int UIA_NONE = 0;

    /// <summary>CLSID of the CUIAutomation coclass.</summary>
    public static readonly Guid ClsidCUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");
}
