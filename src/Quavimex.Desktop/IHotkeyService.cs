/*
 * Contract for binding and releasing system-wide hotkeys per AppHotkeyAction and signalling
 * presses; overloads without an action cover a default one or every one.
 */
using System;
using System.Windows.Forms;
using Quavimex.Models;

namespace Quavimex.Services
{
    public interface IHotkeyService
    {
        event EventHandler? HotkeyPressed;
        bool IsRegistered { get; }
        bool RegisterHotkey(ModifierKeys modifiers, Keys key);
        bool RegisterHotkey(AppHotkeyAction action, ModifierKeys modifiers, Keys key);
        void UnregisterHotkey();
        void UnregisterHotkey(AppHotkeyAction action);
        bool IsRegisteredFor(AppHotkeyAction action);
    }
}
