/*
 * Builds an error window with a message, a Close button and an optional recovery button, and lets
 * callers await how it was dismissed. The constructor builds the content and sets the window up as
 * a 560×360 top-most dialog. ShowAsync centres it on the cursor's monitor and waits on a
 * TaskCompletionSource that the window's Closed event completes. The result is true only when the
 * recovery button was pressed, because RecoveryButton_Click sets ActionInvoked before it closes
 * the window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quavimex.UI
{
    public sealed class ErrorDialog
    {
        private readonly Action? _recoveryAction;
        private readonly Window _window;
        /// <summary>
        /// Completed from the window's Closed event, so ShowAsync finishes however the window is
        /// closed, including through the title-bar close button.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new();

        public ErrorDialog(
            string message,
            string? recoveryActionText = null,
            Action? recoveryAction = null)
        {
            Message = message;
            RecoveryActionText = recoveryActionText;
            _recoveryAction = recoveryAction;
            _window = new Window { Title = "Quavimex needs attention" };
            _window.Content = BuildContent();
            // ActionInvoked is read at close time, so it stays false when the window is closed
            // with Close or the title bar.
            _window.Closed += (_, _) => _completion.TrySetResult(ActionInvoked);
            // With 560×360, ConfigureDialog sets MinWidth 560 and MinHeight 360, since each is
            // under its 640/420 cap, so the dialog can grow but not shrink.
            HudWindowPresenter.ConfigureDialog(_window, 560, 360, topMost: true);
        }

        public string Message { get; }

        public string? RecoveryActionText { get; }

        public bool ActionInvoked { get; private set; }

        /// <summary>
        /// Shows the window centred on the monitor under the cursor and activated, then waits until
        /// it closes; the result is true only when the recovery action ran.
        /// </summary>
        public async Task<bool> ShowAsync()
        {
            HudWindowPresenter.PresentCentered(_window, 560, 360);
            return await _completion.Task;
        }

        private Control BuildContent()
        {
            var grid = new Grid
            {
                Margin = UiPalette.PagePadding,
                RowDefinitions = new RowDefinitions("*,Auto"),
                RowSpacing = 18
            };

            var messagePanel = new StackPanel { Spacing = 12 };
            messagePanel.Children.Add(UiPalette.TextBlock(
                "Something needs attention", 24, FontWeight.SemiBold));
            messagePanel.Children.Add(UiPalette.TextBlock(
                Message, 14, foreground: UiPalette.MutedText));
            grid.Children.Add(messagePanel);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10
            };
            var close = new Button { Content = "Close", Padding = new Avalonia.Thickness(14, 7), MinWidth = 86 };
            close.Click += (_, _) => _window.Close();
            actions.Children.Add(close);
            // The recovery button appears only when the label is not blank and an action is given;
            // otherwise Close is the only button.
            if (!string.IsNullOrWhiteSpace(RecoveryActionText) && _recoveryAction != null)
            {
                var recover = new Button
                {
                    Content = RecoveryActionText,
                    Padding = new Avalonia.Thickness(14, 7),
                    MinWidth = 120,
                    Background = UiPalette.Accent,
                    Foreground = Brushes.White
                };
                recover.Click += RecoveryButton_Click;
                actions.Children.Add(recover);
            }
            Grid.SetRow(actions, 1);
            grid.Children.Add(actions);

            return grid;
        }

        private void RecoveryButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Set before Close so the Closed handler reports true.
            ActionInvoked = true;
            _recoveryAction?.Invoke();
            _window.Close();
        }
    }
}
