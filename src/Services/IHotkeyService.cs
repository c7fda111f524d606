/*
 * Registers global hotkeys, either for an action or through overloads that take no action, and
 * raises HotkeyPressed. Registration methods return bool, and the service is disposable.
 */
namespace Quavimex.Services;

public enum AppHotkeyAction
{
    RewriteSelection = 9000,
    VoiceRewrite = 9001,
    InstantRewrite = 9002,
    CanvasRewrite = 9003
}

public interface IHotkeyService : IDisposable
{
    event EventHandler? HotkeyPressed;
    bool RegisterHotkey(ModifierKeys modifiers, Keys key);
    bool RegisterHotkey(AppHotkeyAction action, ModifierKeys modifiers, Keys key);
    void UnregisterHotkey();
    void UnregisterHotkey(AppHotkeyAction action);
    bool IsRegistered { get; }
    bool IsRegisteredFor(AppHotkeyAction action);
}
