using System.Collections.Generic;
using Quavimex.Services;

namespace Quavimex.Models;

/// <summary>
/// A global shortcut: one key plus modifiers. <see cref="Keys.None"/> or
/// <see cref="ModifierKeys.None"/> means the shortcut is not assigned.
/// </summary>
public sealed class HotkeyConfig
{
    public Keys Key { get; set; }

    public ModifierKeys Modifiers { get; set; }

    /// <summary>
    /// The shortcut as the user reads it, e.g. "Ctrl+Shift+P". An unassigned
    /// shortcut (no key or no modifier, which can never be registered) gives "".
    /// </summary>
    public override string ToString()
    {
        if (Key == Keys.None || Modifiers == ModifierKeys.None)
        {
            return string.Empty;
        }

        var parts = new List<string>(5);
        if ((Modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
        if ((Modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
        if ((Modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
        if ((Modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join("+", parts);
    }

    private static string KeyName(Keys key) => key switch
    {
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        Keys.Back => "Backspace",
        Keys.Escape => "Esc",
        Keys.PageUp => "Page Up",
        Keys.PageDown => "Page Down",
        Keys.Insert => "Ins",
        Keys.Delete => "Del",
        // US-layout glyphs of the OEM keys, as printed on the keycaps.
        Keys.OemSemicolon => ";",
        Keys.OemPlus => "=",
        Keys.OemComma => ",",
        Keys.OemMinus => "-",
        Keys.OemPeriod => ".",
        Keys.OemQuestion => "/",
        Keys.OemTilde => "`",
        Keys.OemOpenBrackets => "[",
        Keys.OemPipe => "\\",
        Keys.OemCloseBrackets => "]",
        Keys.OemQuotes => "'",
        _ => key.ToString()
    };
}
