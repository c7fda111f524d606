// Stand-in for Windows Forms' ContextMenuStrip and ToolStrip family, which the app builds but never shows
// (its NotifyIcon.ContextMenuStrip stays null): menus hold their items; Show opens nothing.
using System.Collections;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

/// <summary>
/// Each item added through a collection gets that collection's strip as its parent, which
/// GetCurrentParent returns and Clear resets.
/// </summary>
public class ToolStrip : Control
{
    public ToolStrip() => Items = new ToolStripItemCollection(this);

    public ToolStripItemCollection Items { get; }
}

#pragma warning disable CS0067 // Opening and Click are never raised: the menu is never shown.

public class ToolStripDropDown : ToolStrip
{
    public event CancelEventHandler? Opening;

    public void Show(Point screenLocation)
    {
    }
}

public class ToolStripDropDownMenu : ToolStripDropDown
{
}

public class ContextMenuStrip : ToolStripDropDownMenu
{
}

public class ToolStripItemCollection : IEnumerable
{
    private readonly List<ToolStripItem> _items = new();
    private readonly ToolStrip _owner;

    internal ToolStripItemCollection(ToolStrip owner) => _owner = owner;

    public int Count => _items.Count;

    public int Add(ToolStripItem value)
    {
        value.Parent = _owner;
        _items.Add(value);
        return _items.Count - 1;
    }

    public ToolStripItem Add(string? text, Image? image, EventHandler? onClick)
    {
        var item = new ToolStripMenuItem(text);
        if (onClick is not null)
            item.Click += onClick;
        Add(item);
        return item;
    }

    public void Clear()
    {
        foreach (var item in _items)
            item.Parent = null;
        _items.Clear();
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public abstract class ToolStripItem : Component
{
    private Font? _font;

    internal ToolStrip? Parent { get; set; }

    public bool Enabled { get; set; } = true;

    public virtual string? Text { get; set; }

    public object? Tag { get; set; }

    public virtual Font Font
    {
        get => _font ??= SystemFonts.DefaultFont;
        set => _font = value;
    }

    public event EventHandler? Click;

    public ToolStrip? GetCurrentParent() => Parent;
}

public class ToolStripMenuItem : ToolStripItem
{
    private readonly ToolStripDropDownMenu _dropDown = new();
    private bool _checked;

    public ToolStripMenuItem(string? text) => Text = text;

    public ToolStripItemCollection DropDownItems => _dropDown.Items;

    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value)
                return;
            _checked = value;
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// This stub only stores the flag: in Windows Forms, clicking an item with CheckOnClick set
    /// toggles Checked, but here Click is never raised.
    /// </summary>
    public bool CheckOnClick { get; set; }

    public string? ShortcutKeyDisplayString { get; set; }

    public event EventHandler? CheckedChanged;
}

public class ToolStripSeparator : ToolStripItem
{
}
