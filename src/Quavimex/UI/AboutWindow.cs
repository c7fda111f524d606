/*
 * Builds and shows a single reusable About dialog from an AboutSnapshot, and opens links through
 * the shell. Show keeps at most one window in the static _current: a second call rebuilds the
 * existing window's content from the new snapshot and brings it forward, while the Closed handler
 * clears the field again. BuildContent stacks a header, the info rows and a footer in a five-row
 * grid. The footer receives the owning window so its Done button can close it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quavimex.Utilities;
using IoPath = System.IO.Path;

namespace Quavimex.UI;

/// <summary>
/// Immutable values shown in the info rows; blank or whitespace fields are shown as a dash rather
/// than an empty cell.
/// </summary>
public sealed record AboutSnapshot(string AppVersion, string BuildNumber, string CurrentStyle, string Shortcut);

public static class AboutWindow
{
    public const string WebsiteUrl = "https://app.example";
    public const string PrivacyPolicyUrl = "https://app.example/privacy";
    /// <summary>
    /// The same default size is passed both to ConfigureDialog and to PresentCentered, so the two
    /// calls agree on the window bounds.
    /// </summary>
    private const int DefaultWidth = 520;
    private const int DefaultHeight = 420;

    /// <summary>
    /// Icon characters rendered through IconText's symbol font; each one is paired with a row or a
    /// link button below.
    /// </summary>
    private const string PackageGlyph = "\uE7B8";
    private const string StyleGlyph = "\uE8D2";
    private const string KeyboardGlyph = "\uE765";
    private const string GlobeGlyph = "\uE774";
    private const string LockGlyph = "\uE72E";

    /// <summary>
    /// The open dialog, or null when none is open; Show reads it to decide between reusing and
    /// creating a window.
    /// </summary>
    private static Window? _current;

    public static void Show(AboutSnapshot snapshot)
    {
        if (_current is { } existing)
        {
            // Content is rebuilt rather than patched, and it is bound to the existing window so
            // its Done button closes that window.
            existing.Content = BuildContent(snapshot, existing);
            HudWindowPresenter.BringToFront(existing, activate: true);
            return;
        }

        var window = new Window { Title = "About Quavimex" };
        window.Content = BuildContent(snapshot, window);
        // The reference check only clears the field if it still points at this window, so a late
        // Closed event from an older window cannot wipe a newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(_current, window)) _current = null; };
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Close();
                // Marking the key handled stops Escape from reaching other handlers after the
                // window has closed.
                e.Handled = true;
            }
        };

        HudWindowPresenter.ConfigureDialog(window, DefaultWidth, DefaultHeight, resizable: true);
        // The field is set before presenting, so any Show call from then on reuses this window
        // instead of creating a second one.
        _current = window;
        HudWindowPresenter.PresentCentered(window, DefaultWidth, DefaultHeight);
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute the URL goes to the system's default handler instead of being
            // run as an executable path.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a link click never throws into the UI.
            AppLogger.Error($"Failed to open {url}", ex, "App");
        }
    }

    private static Control BuildContent(AboutSnapshot snapshot, Window window)
    {
        // Rows: header, divider, info rows (the star row takes any extra height when the window is
        // resized), divider, footer.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Background = UiPalette.WindowBackground
        };
        content.Children.Add(Place(BuildHeader(), 0));
        content.Children.Add(Place(BuildDivider(), 1));
        content.Children.Add(Place(BuildInfoRows(snapshot), 2));
        content.Children.Add(Place(BuildDivider(), 3));
        content.Children.Add(Place(BuildFooter(window), 4));
        return content;
    }

    private static Control BuildHeader()
    {
        // ClipToBounds crops the UniformToFill logo image to the rounded 64x64 tile.
        var logo = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(14),
            Background = UiPalette.AccentSoft,
            ClipToBounds = true,
            BoxShadow = UiPalette.SubtleShadow,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A text letter stands in whenever no logo image can be loaded.
        logo.Child = TryBuildLogoImage() ?? new TextBlock
        {
            Text = "R",
            FontSize = 28,
            FontWeight = FontWeight.SemiBold,
            Foreground = UiPalette.Accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var titleStack = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleStack.Children.Add(UiPalette.TextBlock("Quavimex", 26, FontWeight.SemiBold));
        titleStack.Children.Add(UiPalette.TextBlock("AI text enhancement for Windows", 13, foreground: UiPalette.MutedText));
        Grid.SetColumn(titleStack, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Margin = new Thickness(24, 24, 24, 20)
        };
        header.Children.Add(logo);
        header.Children.Add(titleStack);
        return header;
    }

    private static Control BuildInfoRows(AboutSnapshot snapshot)
    {
        var stack = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Top
        };
        stack.Children.Add(InfoRow("Version", $"{snapshot.AppVersion} ({snapshot.BuildNumber})", PackageGlyph));
        stack.Children.Add(InfoRow("Current Style", snapshot.CurrentStyle, StyleGlyph));
        stack.Children.Add(InfoRow("Shortcut", snapshot.Shortcut, KeyboardGlyph));
        return stack;
    }

    private static Control InfoRow(string title, string value, string glyph)
    {
        // Columns are icon, fixed-width title and value; the value column takes the remaining
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(IconText(glyph, 14));

        var titleText = UiPalette.TextBlock(title, 14, foreground: UiPalette.MutedText);
        // The fixed title width makes the value column start at the same x position in every row.
        titleText.Width = 112;
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(titleText, 1);
        grid.Children.Add(titleText);

        // Values longer than two lines are cut off with an ellipsis; the full value still reaches
        // assistive tools through the automation name.
        var valueText = UiPalette.TextBlock(string.IsNullOrWhiteSpace(value) ? "—" : value, 14);
        valueText.MaxLines = 2;
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        valueText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(valueText);

        var row = new Border
        {
            Padding = new Thickness(14, 11),
            CornerRadius = UiPalette.ControlRadius,
            Background = UiPalette.Surface,
            BorderBrush = UiPalette.Border,
            BorderThickness = new Thickness(1),
            Child = grid
        };
        // Screen readers get title and value as one phrase, e.g. "Shortcut: Ctrl+Q", instead of
        // separate text pieces.
        AutomationProperties.SetName(row, $"{title}: {value}");
        return row;
    }

    private static Control BuildFooter(Window window)
    {
        var links = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        links.Children.Add(LinkButton("Website", GlobeGlyph, WebsiteUrl));
        links.Children.Add(LinkButton("Privacy", LockGlyph, PrivacyPolicyUrl));

        // IsDefault lets Enter activate Done, which closes the window the same way Escape does.
        var done = new Button
        {
            Content = "Done",
            Padding = new Thickness(18, 8),
            MinWidth = 96,
            Background = UiPalette.Accent,
            Foreground = UiPalette.AccentText,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };
        done.Click += (_, _) => window.Close();
        AutomationProperties.SetName(done, "Close About Quavimex");

        // Links sit in the star column on the left, and Done is pushed to the right in the auto
        // column.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(24, 16)
        };
        footer.Children.Add(links);
        Grid.SetColumn(done, 1);
        footer.Children.Add(done);
        return footer;
    }

    private static Button LinkButton(string text, string glyph, string url)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        stack.Children.Add(IconText(glyph, 13));
        stack.Children.Add(UiPalette.TextBlock(text, 14));

        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(14, 8),
            Background = UiPalette.SurfaceAlt,
            Foreground = UiPalette.Text
        };
        // Each button captures its own URL and goes through OpenUrl, so a failure to launch is
        // logged rather than thrown.
        button.Click += (_, _) => OpenUrl(url);
        AutomationProperties.SetName(button, text);
        return button;
    }

    private static Control BuildDivider()
    {
        return new Border
        {
            Height = 1,
            Background = UiPalette.Hairline
        };
    }

    private static TextBlock IconText(string glyph, double size = 14)
    {
        // The width is at least 18 and otherwise size plus 8: size 14 gives 22 and size 13 gives
        // 21, so icons of one size line up in a column.
        return new TextBlock
        {
            Text = glyph,
            Width = Math.Max(18, size + 8),
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = UiPalette.MutedText,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Control? TryBuildLogoImage()
    {
        try
        {
            // The logo is looked up next to the application binaries; a missing file returns null
            // without trying to load it.
            var logoPath = IoPath.Combine(AppContext.BaseDirectory, "logo.png");
            if (!File.Exists(logoPath)) return null;
            return new Image
            {
                Source = new Bitmap(logoPath),
                Stretch = Stretch.UniformToFill
            };
        }
        catch
        {
            // Any load failure, such as an unreadable or corrupt image, falls back to the text
            // letter instead of breaking the dialog.
            return null;
        }
    }

    /// <summary>
    /// Sets the grid row and returns the same control, so children can be placed inline while they
    /// are added.
    /// </summary>
    private static T Place<T>(T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }
}
