/*
 * Registers system-wide hotkeys with RegisterHotKey against a hidden native window and reports
 * each press as a HotkeyPressed event. The integer value of each AppHotkeyAction serves as the
 * hotkey id, so the WM_HOTKEY wParam maps straight back to the action. The window is created
 * lazily on first registration and kept until Dispose, while _registeredActions tracks which
 * actions currently hold a hotkey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Quavimex.Models;

namespace Quavimex.Services
{
    public class HotkeyPressedEventArgs : EventArgs
    {
        public AppHotkeyAction Action { get; }
        public IntPtr TargetWindow { get; }

        public HotkeyPressedEventArgs(AppHotkeyAction action, IntPtr targetWindow)
        {
            Action = action;
            TargetWindow = targetWindow;
        }
    }

    public class HotkeyService : IHotkeyService, IDisposable
    {
        private const int WM_HOTKEY = 0x0312;

        /// <summary>
        /// Actions whose hotkey is currently registered; IsRegistered is true when any are.
        /// </summary>
        private readonly HashSet<AppHotkeyAction> _registeredActions = new();
        private MessageWindow? _messageWindow;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Raised with a HotkeyPressedEventArgs as its args, so handlers cast to read the action
        /// and window.
        /// </summary>
        public event EventHandler? HotkeyPressed;

        public bool IsRegistered => _registeredActions.Count > 0;

        public bool RegisterHotkey(ModifierKeys modifiers, Keys key)
        {
            return RegisterHotkey(AppHotkeyAction.RewriteSelection, modifiers, key);
        }

        public bool RegisterHotkey(AppHotkeyAction action, ModifierKeys modifiers, Keys key)
        {
            // Any earlier binding for the action is dropped first, so re-registering replaces it,
            // and an invalid combination below leaves the action unbound.
            UnregisterHotkey(action);

            if (key == Keys.None || modifiers == ModifierKeys.None)
                return false;

            _messageWindow ??= CreateMessageWindow();

            // Fails when the combination cannot be registered, for example when another app holds
            // it, and the action is then not recorded.
            var result = RegisterHotKey(_messageWindow.Handle, (int)action, ToNativeModifiers(modifiers), (uint)key);
            if (result)
                _registeredActions.Add(action);

            return result;
        }

        public void UnregisterHotkey()
        {
            // Iterates a copy because each call removes the action from the set.
            foreach (var action in _registeredActions.ToArray())
                UnregisterHotkey(action);
        }

        public void UnregisterHotkey(AppHotkeyAction action)
        {
            // Without a window nothing was ever registered, so there is nothing to release.
            if (_messageWindow == null)
                return;

            UnregisterHotKey(_messageWindow.Handle, (int)action);
            _registeredActions.Remove(action);
        }

        public bool IsRegisteredFor(AppHotkeyAction action) => _registeredActions.Contains(action);

        public void Dispose()
        {
            UnregisterHotkey();
            _messageWindow?.Dispose();
            _messageWindow = null;
        }

        private MessageWindow CreateMessageWindow()
        {
            var window = new MessageWindow();
            window.HotkeyReceived += OnHotkeyReceived;
            return window;
        }

        private void OnHotkeyReceived(object? sender, int hotkeyId)
        {
            // Ids that are not defined actions are ignored.
            if (!Enum.IsDefined(typeof(AppHotkeyAction), hotkeyId))
                return;

            var action = (AppHotkeyAction)hotkeyId;
            // The foreground window at press time is reported as the target.
            var targetWindow = GetForegroundWindow();
            HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs(action, targetWindow));
        }

        private static uint ToNativeModifiers(ModifierKeys modifiers)
        {
            uint nativeModifiers = 0;
            // Maps to the Win32 MOD_ flags; for example, Control plus Shift becomes 0x0002 |
            // 0x0004 = 0x0006.
            if ((modifiers & ModifierKeys.Alt) != 0) nativeModifiers |= 0x0001; // MOD_ALT
            if ((modifiers & ModifierKeys.Control) != 0) nativeModifiers |= 0x0002; // MOD_CONTROL
            if ((modifiers & ModifierKeys.Shift) != 0) nativeModifiers |= 0x0004; // MOD_SHIFT
            if ((modifiers & ModifierKeys.Windows) != 0) nativeModifiers |= 0x0008; // MOD_WIN
            return nativeModifiers;
        }

        private sealed class MessageWindow : NativeWindow, IDisposable
        {
            public event EventHandler<int>? HotkeyReceived;

            public MessageWindow()
            {
                // Creates the native handle with only a caption, so the window is never shown but
                // can receive WM_HOTKEY.
                CreateHandle(new CreateParams { Caption = "QuavimexHotkeySink" });
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == HotkeyService.WM_HOTKEY)
                {
                    // wParam carries the id passed to RegisterHotKey.
                    HotkeyReceived?.Invoke(this, m.WParam.ToInt32());
                    return;
                }

                base.WndProc(ref m);
            }

            public void Dispose()
            {
                DestroyHandle();
            }
        }
    }
}
