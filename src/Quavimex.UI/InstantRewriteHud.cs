/*
 * Shows a single status overlay near the top of the cursor's monitor without taking focus. The
 * static _current holds the one live instance. Show and Dismiss post their work through
 * App.PostToUi, where Show creates the instance if needed, updates its text, indicator and dismiss
 * timer, and presents it again. Loading stays until it is replaced or dismissed, while success,
 * error and hint close themselves after a delay. Closing the window by any route stops the timer
 * and clears _current, so the next Show builds a new window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Quavimex.UI
{
    public sealed class InstantRewriteHud
    {
        public const string UndoHint = "Press Ctrl+Z to undo";

        private enum HudState { Loading, Success, Error, Hint }

        private const int HudWidth = 318;
        private const int HudHeight = 78;
        /// <summary>
        /// The one shown HUD, or null; it is read and written only inside App.PostToUi callbacks
        /// and the window's Closed handler.
        /// </summary>
        private static InstantRewriteHud? _current;

        private readonly Window _window;
        private readonly Avalonia.Controls.Border _statusIndicator;
        private readonly TextBlock _stateIcon;
        private readonly TextBlock _titleText;
        private readonly TextBlock _messageText;
        /// <summary>
        /// Replaced on each Update that has a delay; the previous timer is always stopped first, so
        /// an older countdown cannot close a newer message.
        /// </summary>
        private DispatcherTimer? _dismissTimer;

        private InstantRewriteHud()
        {
            _statusIndicator = new Avalonia.Controls.Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = UiPalette.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _stateIcon = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = UiPalette.AccentText,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _titleText = UiPalette.TextBlock(string.Empty, 13, FontWeight.SemiBold);
            _titleText.TextWrapping = TextWrapping.NoWrap;
            _titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            _messageText = UiPalette.TextBlock(string.Empty, 12, foreground: UiPalette.MutedText);
            _messageText.TextWrapping = TextWrapping.NoWrap;
            _messageText.TextTrimming = TextTrimming.CharacterEllipsis;
            _window = new Window { Title = "Instant rewrite status" };
            _window.Content = BuildContent();
            // The identity check keeps a closing window from clearing a different instance stored
            // in _current.
            _window.Closed += (_, _) =>
            {
                _dismissTimer?.Stop();
                if (ReferenceEquals(_current, this))
                    _current = null;
            };
            HudWindowPresenter.ConfigureHud(_window, HudWidth, HudHeight, noActivate: true);
        }

        /// <summary>
        /// There is no delay, so the loading state stays up until another Show replaces it or
        /// Dismiss closes it.
        /// </summary>
        public static void ShowLoading(string message)
        {
            Show("Instant Rewrite", message, UiPalette.Accent, HudState.Loading, autoDismissAfter: null);
        }

        public static void ShowSuccess(string message)
        {
            Show("Rewritten", message, UiPalette.Success, HudState.Success, TimeSpan.FromSeconds(2.4));
        }

        public static void ShowError(string message)
        {
            Show("Instant Rewrite Failed", message, UiPalette.Danger, HudState.Error, TimeSpan.FromSeconds(2.2));
        }

        /// <summary>
        /// A hint stays longest, 3.2 seconds against 2.4 for success and 2.2 for error, and its
        /// message may use two lines.
        /// </summary>
        public static void ShowHint(string title, string message)
        {
            Show(title, message, UiPalette.Accent, HudState.Hint, TimeSpan.FromSeconds(3.2));
        }

        public static void Dismiss()
        {
            App.PostToUi(() =>
            {
                // Closing runs the Closed handler, which stops the timer and clears _current as
                // well.
                _current?._window.Close();
                _current = null;
            });
        }

        private static void Show(
            string title,
            string message,
            Avalonia.Media.IBrush accentBrush,
            HudState state,
            TimeSpan? autoDismissAfter)
        {
            App.PostToUi(() =>
            {
                // Reuses the live HUD, so rapid updates change one window instead of stacking new
                // ones.
                _current ??= new InstantRewriteHud();
                _current.Update(title, message, accentBrush, state, autoDismissAfter);
                // Presented again on every update, which moves it to the monitor currently under
                // the cursor without taking focus.
                HudWindowPresenter.PresentNearTop(_current._window, HudWidth, HudHeight, activate: false);
            });
        }

        private void Update(
            string title,
            string message,
            Avalonia.Media.IBrush accentBrush,
            HudState state,
            TimeSpan? autoDismissAfter)
        {
            // Stopping first means a new message restarts the countdown, and a Loading update
            // after a timed one cancels the pending close.
            _dismissTimer?.Stop();
            _titleText.Text = title;
            _messageText.Text = message;
            // Only hints wrap, up to two lines; other states stay on one line and are trimmed with
            // an ellipsis.
            _messageText.TextWrapping = state == HudState.Hint
                ? TextWrapping.Wrap
                : TextWrapping.NoWrap;
            _messageText.MaxLines = state == HudState.Hint ? 2 : 1;
            _statusIndicator.Background = accentBrush;
            // Loading shows a small 10-unit dot with no glyph; every other state uses a 24-unit
            // circle holding a glyph from the icon font.
            _statusIndicator.Width = state == HudState.Loading ? 10 : 24;
            _statusIndicator.Height = state == HudState.Loading ? 10 : 24;
            _statusIndicator.CornerRadius = new CornerRadius(state == HudState.Loading ? 5 : 12);
            _stateIcon.Text = state switch
            {
                HudState.Success => "\uE73E",
                HudState.Error => "\uE783",
                HudState.Hint => "\uE946",
                _ => string.Empty
            };

            // A null delay leaves the HUD open with no timer running.
            if (autoDismissAfter is not { } delay)
                return;

            _dismissTimer = new DispatcherTimer { Interval = delay };
            _dismissTimer.Tick += (_, _) =>
            {
                // Closing triggers the Closed handler, which also clears _current.
                _dismissTimer?.Stop();
                _window.Close();
            };
            _dismissTimer.Start();
        }

        private Control BuildContent()
        {
            var border = new Avalonia.Controls.Border
            {
                Padding = new Thickness(14, 11),
                Background = UiPalette.Surface,
                CornerRadius = UiPalette.CardRadius,
                BorderBrush = UiPalette.Border,
                BorderThickness = new Thickness(1)
            };

            // The fixed 32-unit first column keeps the text in the same place whether the
            // indicator is at its 10-unit or 24-unit size.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("32,*"),
                ColumnSpacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            var indicator = new Grid
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The glyph sits inside the coloured indicator, so it is centred along with it.
            _statusIndicator.Child = _stateIcon;
            indicator.Children.Add(_statusIndicator);
            layout.Children.Add(indicator);

            // ClipToBounds keeps long text inside the text column of the 318×78 window.
            var textStack = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };
            textStack.Children.Add(_titleText);
            textStack.Children.Add(_messageText);
            Grid.SetColumn(textStack, 1);
            layout.Children.Add(textStack);

            border.Child = layout;
            return border;
        }
    }
}
