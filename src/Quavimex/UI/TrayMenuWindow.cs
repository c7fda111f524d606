/*
 * Builds and runs a popup menu window from a TrayMenuModel, with a header showing the logo and
 * account text, divided sections, a grouped style drop-down for the section titled "Styles", an
 * optional speed selector, and clickable action rows. The constructor estimates the height from
 * the model first, because that value sets both the window size and whether scrolling is allowed.
 * A 50 ms timer handles dismissal by polling global mouse buttons and the cursor position; focus
 * loss alone does not close the menu. HoldMenuOpen adds a 700 ms grace period, and an open style
 * drop-down also pauses dismissal. Close can be called more than once, and the public Closed event
 * is forwarded from the window's own Closed event.
 */
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Quavimex.Models;

namespace Quavimex.UI;

internal sealed class TrayMenuWindow
{
    private const int MenuWidth = 356;
    private const int MenuPaddingX = 14;
    private const int MenuPaddingTop = 12;
    private const int MenuPaddingBottom = 8;
    /// <summary>
    /// Works out to 356 - 14 * 2 = 328, so the inner stack panel and every action row exactly fill
    /// the padded border.
    /// </summary>
    private const int ContentWidth = MenuWidth - MenuPaddingX * 2;
    private const int RowHeight = 42;
    private const int RowPaddingX = 12;
    private const int StylePickerWidth = ContentWidth - 4;
    /// <summary>
    /// Works out to 356 - 84 = 272, the fixed width of each option's content inside the style
    /// drop-down list.
    /// </summary>
    private const int StyleOptionContentWidth = MenuWidth - 84;
    /// <summary>
    /// These estimated heights are used only by EstimateHeight and are not measured, so any change
    /// to row, divider or header visuals should be reflected here.
    /// </summary>
    private const int HeaderEstimatedHeight = 45;
    private const int DividerEstimatedHeight = 17;
    private const int ActionEstimatedHeight = 46;
    private const int ActionSubtitleExtraHeight = 4;
    private const int StylePickerEstimatedHeight = 58;
    private const int SpeedControlEstimatedHeight = 68;
    private const int ScrollFitBuffer = 12;
    /// <summary>
    /// Range for the clamp in EstimateHeight; an estimate that reaches MaxMenuHeight is what turns
    /// on vertical scrolling.
    /// </summary>
    private const int MinMenuHeight = 150;
    private const int MaxMenuHeight = 560;
    /// <summary>
    /// A section whose title matches this case-insensitively is drawn as a combo box instead of
    /// action rows.
    /// </summary>
    private const string StylesSectionTitle = "Styles";
    /// <summary>
    /// Win32 virtual-key codes for the left, right and middle mouse buttons, polled through
    /// GetAsyncKeyState.
    /// </summary>
    private const int VirtualKeyLeftButton = 0x01;
    private const int VirtualKeyRightButton = 0x02;
    private const int VirtualKeyMiddleButton = 0x04;

    private readonly Window _window;
    private readonly DispatcherTimer _dismissTimer;
    /// <summary>
    /// Set once in the constructor from the model and never recomputed, so later model changes do
    /// not resize the window.
    /// </summary>
    private readonly int _height;
    private readonly bool _allowScrolling;
    /// <summary>
    /// The dismiss timer will not close the menu before this moment; HoldMenuOpen pushes it
    /// forward.
    /// </summary>
    private DateTimeOffset _suppressDismissUntilUtc;
    private bool _isClosing;
    /// <summary>
    /// Becomes true only after a tick sees every mouse button released, so a press that was already
    /// held when polling started cannot count as a click outside the menu.
    /// </summary>
    private bool _canDismissOnMouseDown;
    private bool _isStyleDropDownOpen;

    /// <summary>
    /// Reads global button state, which lets the timer notice clicks that land outside this window
    /// and are never delivered to it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int virtualKey);

    public TrayMenuWindow(TrayMenuModel model)
    {
        // Must run before BuildContent, because the ScrollViewer reads _height and _allowScrolling
        // while the content is built.
        _height = EstimateHeight(model);
        _allowScrolling = _height >= MaxMenuHeight;
        _window = new Window
        {
            Title = "Quavimex",
            Content = BuildContent(model)
        };

        // Runs however the window closes, not only through Close, so the timer is always stopped
        // before listeners are told.
        _window.Closed += (_, _) =>
        {
            StopDismissTimer();
            Closed?.Invoke(this, EventArgs.Empty);
        };
        // Deactivation only starts polling; the tick decides whether to close after checking the
        // cursor, the buttons and any hold.
        _window.Deactivated += (_, _) => StartDismissTimer();
        _window.KeyDown += Window_KeyDown;
        _dismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _dismissTimer.Tick += DismissTimer_Tick;

        // The window is configured as non-activating here, and Show then activates it explicitly
        // when presenting.
        HudWindowPresenter.ConfigureHud(_window, MenuWidth, _height, noActivate: true);
    }

    public event EventHandler? Closed;

    public void Show()
    {
        HudWindowPresenter.PresentNearCursor(_window, MenuWidth, _height, activate: true);
        // Restarting the timer also disarms mouse-down dismissal, so the click that opened the
        // menu cannot close it straight away.
        StartDismissTimer();
    }

    public void Close()
    {
        // Makes repeated calls no-ops, for example an Escape key press followed by a timer tick.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        StopDismissTimer();
        _window.Close();
    }

    private Control BuildContent(TrayMenuModel model)
    {
        var outerBorder = new Border
        {
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Hairline,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(MenuPaddingX, MenuPaddingTop, MenuPaddingX, MenuPaddingBottom),
            CornerRadius = UiPalette.CardRadius,
            BoxShadow = UiPalette.SubtleShadow
        };

        var menuPanel = new StackPanel
        {
            Spacing = 0,
            Width = ContentWidth
        };

        menuPanel.Children.Add(BuildHeader(model, out var subtitleBlock));

        // The speed control goes right after the first styles section; if no styles section has
        // actions, the block after the loop appends it at the end instead.
        var speedAdded = false;
        foreach (var section in model.Sections)
        {
            // Empty sections get no divider or title; EstimateHeight likewise counts dividers only
            // for non-empty sections.
            if (section.Actions.Count == 0)
            {
                continue;
            }

            menuPanel.Children.Add(BuildDivider());
            if (IsStylesSection(section))
            {
                // The header subtitle is passed in so that choosing a style can replace the
                // account text with the style name.
                menuPanel.Children.Add(BuildStylePicker(section, subtitleBlock));

                if (model.Speed is not null && !speedAdded)
                {
                    menuPanel.Children.Add(BuildDivider());
                    menuPanel.Children.Add(BuildSpeedControl(model.Speed));
                    speedAdded = true;
                }

                continue;
            }

            if (!string.IsNullOrWhiteSpace(section.Title))
            {
                menuPanel.Children.Add(UiPalette.TextBlock(section.Title, 11, FontWeight.SemiBold, UiPalette.MutedText));
            }

            foreach (var action in section.Actions)
            {
                menuPanel.Children.Add(BuildActionRow(action));
            }
        }

        if (model.Speed is not null && !speedAdded)
        {
            menuPanel.Children.Add(BuildDivider());
            menuPanel.Children.Add(BuildSpeedControl(model.Speed));
        }

        // The cap never drops below 220. For example, an estimate of 560 gives 560 - 12 - 8 - 2 =
        // 538, while an estimate of 150 still gives 220. The scrollbar is enabled only when the
        // estimate hit the maximum.
        outerBorder.Child = new ScrollViewer
        {
            MaxHeight = Math.Max(220, _height - MenuPaddingTop - MenuPaddingBottom - 2),
            VerticalScrollBarVisibility = _allowScrolling ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = menuPanel
        };

        return outerBorder;
    }

    private static Control BuildHeader(TrayMenuModel model, out TextBlock subtitle)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 0, 2, 9),
            ColumnSpacing = 11
        };

        var iconChip = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = UiPalette.AccentSoft,
            ClipToBounds = true
        };
        // Falls back to a one-letter glyph when the logo file is missing or fails to load.
        iconChip.Child = TryBuildLogoImage()
            ?? new TextBlock
            {
                Text = "R",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                Foreground = UiPalette.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        header.Children.Add(iconChip);

        var titleStack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        var title = UiPalette.TextBlock("Quavimex", 15, FontWeight.SemiBold);
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        titleStack.Children.Add(title);
        subtitle = UiPalette.TextBlock(model.AccountText, 12, FontWeight.SemiBold, UiPalette.MutedText);
        subtitle.TextWrapping = TextWrapping.NoWrap;
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        titleStack.Children.Add(subtitle);

        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        return header;
    }

    private Control BuildStylePicker(TrayMenuSection section, TextBlock headerSubtitle)
    {
        var items = BuildGroupedStyleItems(section.Actions);
        // Starts from the first checked action, then from the first real action. Group header
        // items carry no Tag and are skipped, and the result is null if there are no actions.
        var selected = items.FirstOrDefault(item => item.Tag is TrayMenuAction { IsChecked: true })
            ?? items.FirstOrDefault(item => item.Tag is TrayMenuAction);

        var comboBox = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            MaxDropDownHeight = 320,
            MinHeight = 38,
            Width = StylePickerWidth,
            Padding = new Thickness(0),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.SurfaceRaised,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1)
        };

        // SelectionChanged acts only after this is set, which happens once all the handlers are
        // attached.
        var isReady = false;
        comboBox.DropDownOpened += (_, _) =>
        {
            // While this flag is true, ShouldHoldMenuOpen keeps the menu from being dismissed,
            // however long the list stays open.
            _isStyleDropDownOpen = true;
            HoldMenuOpen();
        };
        comboBox.DropDownClosed += (_, _) =>
        {
            _isStyleDropDownOpen = false;
            HoldMenuOpen();
            // Posted at Background priority so the drop-down finishes closing before the menu is
            // brought back to the front and activated.
            Dispatcher.UIThread.Post(ReactivateAfterStylePicker, DispatcherPriority.Background);
        };
        comboBox.SelectionChanged += async (_, _) =>
        {
            // Disabled group headers have no TrayMenuAction Tag, so selecting one does nothing.
            if (!isReady
                || comboBox.SelectedItem is not ComboBoxItem { Tag: TrayMenuAction action }
                || !action.IsEnabled)
            {
                return;
            }

            // The hold is applied both before and after the await, so the 700 ms grace covers the
            // start and the end of a slow action.
            HoldMenuOpen();
            await action.InvokeAsync();
            // Replaces every option's Tag with an updated copy, leaving exactly the invoked
            // instance marked as checked.
            RefreshStyleSelection(items, action);
            headerSubtitle.Text = action.Text;
            HoldMenuOpen();
            Dispatcher.UIThread.Post(ReactivateAfterStylePicker, DispatcherPriority.Background);
            if (action.CloseOnInvoke)
            {
                Close();
            }
        };
        isReady = true;

        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(2, 0, 2, 3)
        };
        panel.Children.Add(UiPalette.TextBlock("Style", 11, FontWeight.SemiBold, UiPalette.MutedText));
        panel.Children.Add(comboBox);
        return panel;
    }

    private Control BuildSpeedControl(TrayMenuSpeed speed)
    {
        // Keeps the menu held open on both sides of the awaited selection, just as the style
        // picker does.
        var control = new SpeedSegmentedControl(
            speed.Selected,
            async preset =>
            {
                HoldMenuOpen();
                await speed.OnSelectAsync(preset);
                HoldMenuOpen();
            },
            headerFontSize: 13,
            segmentFontSize: 13);
        control.View.Margin = new Thickness(2, 0, 2, 3);
        control.View.Width = StylePickerWidth;
        return control.View;
    }

    private Control BuildActionRow(TrayMenuAction action)
    {
        // A disabled action is drawn as a dimmed, non-clickable Border with no handler attached.
        if (!action.IsEnabled)
        {
            return new Border
            {
                Padding = new Thickness(RowPaddingX, string.IsNullOrWhiteSpace(action.Subtitle) ? 5 : 7),
                Opacity = 0.72,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = RowHeight,
                CornerRadius = UiPalette.ControlRadius,
                Background = UiPalette.SurfaceRaised,
                Width = ContentWidth,
                Child = BuildActionContent(action)
            };
        }

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(RowPaddingX, string.IsNullOrWhiteSpace(action.Subtitle) ? 5 : 7),
            Margin = new Thickness(0, 2, 0, 2),
            MinHeight = RowHeight,
            CornerRadius = UiPalette.ControlRadius,
            Background = action.IsChecked ? UiPalette.SurfaceRaised : Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Content = BuildActionContent(action),
            Width = ContentWidth
        };
        if (action.IsDestructive)
        {
            button.Foreground = UiPalette.Danger;
        }
        // The finally block still closes the menu when CloseOnInvoke is set, even if InvokeAsync
        // throws; the exception keeps propagating out of the async handler.
        button.Click += async (_, _) =>
        {
            try
            {
                await action.InvokeAsync();
            }
            finally
            {
                if (action.CloseOnInvoke)
                {
                    Close();
                }
            }
        };

        return button;
    }

    private static Control BuildActionContent(TrayMenuAction action)
    {
        // The three columns hold the icon chip, the title and subtitle stack, and the optional
        // shortcut text.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnSpacing = 11
        };
        panel.Children.Add(BuildIconChip(
            action.Glyph,
            destructive: action.IsDestructive,
            accent: action.IsChecked,
            size: 26));

        var body = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        var title = UiPalette.TextBlock(action.Text, 13, action.IsChecked ? FontWeight.SemiBold : FontWeight.Normal,
            action.IsDestructive ? UiPalette.Danger : UiPalette.Text);
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        body.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(action.Subtitle))
        {
            var subtitle = UiPalette.TextBlock(action.Subtitle, 11, default, UiPalette.MutedText);
            subtitle.TextWrapping = TextWrapping.NoWrap;
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(subtitle);
        }
        Grid.SetColumn(body, 1);
        panel.Children.Add(body);

        if (!string.IsNullOrWhiteSpace(action.Shortcut))
        {
            var shortcut = UiPalette.TextBlock(action.Shortcut, 11, default, UiPalette.MutedText);
            shortcut.Margin = new Thickness(10, 0, 0, 0);
            shortcut.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(shortcut, 2);
            panel.Children.Add(shortcut);
        }

        return panel;
    }

    private static Control BuildDivider()
    {
        return new Border
        {
            Height = 1,
            Margin = new Thickness(2, 8, 2, 8),
            Background = UiPalette.Hairline
        };
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void StartDismissTimer()
    {
        // Each start disarms mouse-down dismissal until a tick sees all buttons released.
        _canDismissOnMouseDown = false;
        _dismissTimer.Start();
    }

    private void StopDismissTimer()
    {
        _dismissTimer.Stop();
    }

    /// <summary>
    /// Checks, in order: an active hold, a button held down, then focus together with cursor
    /// position. A press outside the menu closes it only if an earlier tick saw the buttons up.
    /// With no button down, the menu closes when it is inactive and the cursor is outside.
    /// </summary>
    private void DismissTimer_Tick(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        if (ShouldHoldMenuOpen())
        {
            // Disarming here means that a press continuing past the end of a hold still cannot
            // dismiss the menu.
            _canDismissOnMouseDown = false;
            return;
        }

        if (IsAnyMouseButtonDown())
        {
            if (_canDismissOnMouseDown && !IsCursorInsideWindow())
            {
                Close();
            }

            return;
        }

        // All buttons are up on this tick, so the next press counts as a fresh click.
        _canDismissOnMouseDown = true;
        if (!_window.IsActive && !IsCursorInsideWindow())
        {
            Close();
        }
    }

    private void HoldMenuOpen()
    {
        // Both stamps the 700 ms deadline and restarts the timer, because the window may have lost
        // activation during the action.
        _suppressDismissUntilUtc = DateTimeOffset.UtcNow.AddMilliseconds(700);
        _canDismissOnMouseDown = false;
        StartDismissTimer();
    }

    private bool ShouldHoldMenuOpen()
    {
        return _isStyleDropDownOpen || DateTimeOffset.UtcNow < _suppressDismissUntilUtc;
    }

    private void ReactivateAfterStylePicker()
    {
        if (_isClosing || !_window.IsVisible)
        {
            return;
        }

        HudWindowPresenter.BringToFront(_window, activate: true);
        // Reactivating counts as a fresh start, so a button still held from the drop-down cannot
        // dismiss the menu.
        _canDismissOnMouseDown = false;
    }

    private bool IsCursorInsideWindow()
    {
        if (!_window.IsVisible)
        {
            return false;
        }

        // Cursor.Position and Window.Position are in screen pixels, while Width and Height are in
        // device-independent units and are scaled to match; at scale 1.5 a width of 356 becomes
        // 534. The edges count as inside.
        var cursor = System.Windows.Forms.Cursor.Position;
        var left = _window.Position.X;
        var top = _window.Position.Y;
        var scale = HudWindowPresenter.GetScaleForWindow(_window);
        var width = (int)Math.Ceiling(_window.Width * scale);
        var height = (int)Math.Ceiling(_window.Height * scale);

        return cursor.X >= left
               && cursor.X <= left + width
               && cursor.Y >= top
               && cursor.Y <= top + height;
    }

    private static bool IsAnyMouseButtonDown()
    {
        return IsPressed(VirtualKeyLeftButton)
               || IsPressed(VirtualKeyRightButton)
               || IsPressed(VirtualKeyMiddleButton);
    }

    private static bool IsPressed(int virtualKey)
    {
        // The high bit of the result is set while the key or button is currently held down.
        return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
    }

    /// <summary>
    /// Adds up fixed estimates per element. For example, one styles section with 5 actions, another
    /// section with 3 actions (one with a subtitle), and speed present: 12 + 45 + 85 + 2 * 17 + 58
    /// + 3 * 46 + 4 + 10 + 12 = 398, which lies inside the clamp range, so no scrolling.
    /// </summary>
    private static int EstimateHeight(TrayMenuModel model)
    {
        var compactActionCount = model.Sections
            .Where(section => !IsStylesSection(section))
            .Sum(section => section.Actions.Count);
        var nonEmptySectionCount = model.Sections.Count(section => section.Actions.Count > 0);
        var styleSectionCount = model.Sections.Count(IsStylesSection);
        var subtitleActionCount = model.Sections
            .Where(section => !IsStylesSection(section))
            .Sum(section => section.Actions.Count(action => !string.IsNullOrWhiteSpace(action.Subtitle)));
        // The extra 2 matches the 2 that BuildContent subtracts for the 1-pixel border when it
        // sets the scroll cap.
        var bottomPadding = MenuPaddingBottom + 2;
        var speedHeight = model.Speed is null ? 0 : SpeedControlEstimatedHeight + DividerEstimatedHeight;
        var estimated = MenuPaddingTop + HeaderEstimatedHeight + speedHeight +
                        (nonEmptySectionCount * DividerEstimatedHeight) +
                        (styleSectionCount * StylePickerEstimatedHeight) +
                        (compactActionCount * ActionEstimatedHeight) +
                        (subtitleActionCount * ActionSubtitleExtraHeight) + bottomPadding + ScrollFitBuffer;

        return Math.Clamp(estimated, MinMenuHeight, MaxMenuHeight);
    }

    private static bool IsStylesSection(TrayMenuSection section)
    {
        // A null title is not equal to "Styles", so an untitled section is rendered as ordinary
        // rows.
        return string.Equals(section.Title, StylesSectionTitle, StringComparison.OrdinalIgnoreCase);
    }

    private static Control? TryBuildLogoImage()
    {
        try
        {
            // The logo is looked for next to the application binaries; any load failure below also
            // yields null, which lets the header fall back to a letter.
            var path = Path.Combine(AppContext.BaseDirectory, "logo.png");
            if (!File.Exists(path))
            {
                return null;
            }

            return new Image
            {
                Source = new Bitmap(path),
                Stretch = Stretch.UniformToFill
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Actions with a blank group go under "Personal Prompts". Groups are sorted by rank, then by
    /// display name; for example "Zeta", "Writing Styles" and "Auto" come out as Auto, Built-in
    /// Styles, Zeta.
    /// </summary>
    private static IReadOnlyList<ComboBoxItem> BuildGroupedStyleItems(IReadOnlyList<TrayMenuAction> actions)
    {
        var items = new List<ComboBoxItem>();
        foreach (var group in actions
                     .GroupBy(action => string.IsNullOrWhiteSpace(action.Group) ? "Personal Prompts" : action.Group)
                     .OrderBy(group => StyleGroupOrder(group.Key))
                     .ThenBy(group => DisplayStyleGroupName(group.Key), StringComparer.OrdinalIgnoreCase))
        {
            // Each group gets a disabled, Tag-less header item, which the selection handler and
            // RefreshStyleSelection both skip.
            items.Add(new ComboBoxItem
            {
                IsEnabled = false,
                Content = UiPalette.TextBlock(DisplayStyleGroupName(group.Key), 11, FontWeight.SemiBold, UiPalette.MutedText),
                Padding = new Thickness(12, 8, 10, 5)
            });

            foreach (var action in group)
            {
                items.Add(new ComboBoxItem
                {
                    Tag = action,
                    Content = BuildStyleOptionContent(action),
                    Padding = new Thickness(0)
                });
            }
        }

        return items;
    }

    private static Control BuildStyleOptionContent(TrayMenuAction action)
    {
        // The fixed 24-unit first column matches the 24-size icon chip, so titles line up across
        // options.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ColumnSpacing = 10
        };

        grid.Children.Add(BuildIconChip(action.Glyph, accent: action.IsChecked, size: 24));

        var titleText = UiPalette.TextBlock(action.Text, 13, action.IsChecked ? FontWeight.SemiBold : FontWeight.Normal, null);
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.VerticalAlignment = VerticalAlignment.Center;

        if (string.IsNullOrWhiteSpace(action.Subtitle))
        {
            Grid.SetColumn(titleText, 1);
            grid.Children.Add(titleText);
        }
        else
        {
            var subtitle = UiPalette.TextBlock(action.Subtitle, 11, default, UiPalette.MutedText);
            subtitle.TextWrapping = TextWrapping.NoWrap;
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;

            var textPanel = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            textPanel.Children.Add(titleText);
            textPanel.Children.Add(subtitle);
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
        }

        // Only the checked option shows the "Current" pill in the third column.
        if (action.IsChecked)
        {
            var currentPill = BuildCurrentStylePill();
            currentPill.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(currentPill, 2);
            grid.Children.Add(currentPill);
        }

        var border = new Border
        {
            Width = StyleOptionContentWidth,
            MinHeight = 34,
            Padding = new Thickness(10, 4, 8, 4),
            Child = grid
        };
        return border;
    }

    private static Border BuildCurrentStylePill()
    {
        var pillText = UiPalette.TextBlock("Current", 10, FontWeight.SemiBold, UiPalette.Accent);
        pillText.TextWrapping = TextWrapping.NoWrap;
        pillText.VerticalAlignment = VerticalAlignment.Center;
        var pill = new Border
        {
            Padding = new Thickness(8, 3),
            MinHeight = 20,
            CornerRadius = new CornerRadius(10),
            Background = UiPalette.AccentSoft,
            Child = pillText
        };
        return pill;
    }

    /// <summary>
    /// Foreground colour is chosen in priority order: destructive, then accent, then muted. Chips
    /// of size 24 or smaller use a 12-point glyph and larger ones use 13.
    /// </summary>
    private static Control BuildIconChip(string glyph, bool destructive = false, bool accent = false, int size = 26)
    {
        var chip = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            Background = accent ? UiPalette.AccentSoft : UiPalette.SurfaceRaised
        };
        chip.Child = new TextBlock
        {
            Text = glyph,
            FontSize = size <= 24 ? 12 : 13,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            TextAlignment = TextAlignment.Center,
            Foreground = destructive ? UiPalette.Danger :
                accent ? UiPalette.Accent : UiPalette.MutedText,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        return chip;
    }

    private static void RefreshStyleSelection(IReadOnlyList<ComboBoxItem> items, TrayMenuAction selectedAction)
    {
        foreach (var item in items)
        {
            if (item.Tag is not TrayMenuAction action)
            {
                continue;
            }

            // The with-expression makes a copy, so the Tags stop pointing at the original action
            // objects. Checking is by reference, so only the instance that was just invoked ends
            // up checked.
            var updated = action with { IsChecked = ReferenceEquals(action, selectedAction) };
            item.Tag = updated;
            item.Content = BuildStyleOptionContent(updated);
        }
    }

    /// <summary>
    /// Unlisted groups all share rank 4 and are then sorted alphabetically by the ThenBy in
    /// BuildGroupedStyleItems.
    /// </summary>
    private static int StyleGroupOrder(string group)
    {
        return DisplayStyleGroupName(group) switch
        {
            "Auto" => 0,
            "Workflows" => 1,
            "Personal Prompts" => 2,
            "Built-in Styles" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Renames two group keys for display; all other keys pass through unchanged and are also what
    /// StyleGroupOrder ranks.
    /// </summary>
    private static string DisplayStyleGroupName(string group)
    {
        return group switch
        {
            "Custom Prompts" => "Personal Prompts",
            "Writing Styles" => "Built-in Styles",
            _ => group
        };
    }
}
