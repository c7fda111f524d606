// Stand-in for Windows Forms' MessageBox: a small window with the caption, the text and OK (not modal: Show answers
// OK at once); the message also goes to the app's log.
using Avalonia.Controls;

namespace System.Windows.Forms;

public static class MessageBox
{
    public static DialogResult Show(string? text, string? caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        StandInFiles.Log(icon == MessageBoxIcon.Error ? "ERROR" : "INFO", $"MessageBox \"{caption}\" ({icon}, {buttons}): {text}");
        StandInFiles.OnUi(() =>
        {
            var window = new Window { Title = caption, Width = 360, WindowStartupLocation = WindowStartupLocation.CenterScreen, SizeToContent = SizeToContent.Height, CanResize = false };
            var ok = new Button { Content = "OK", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            ok.Click += (_, _) => window.Close();
            window.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16), Spacing = 12,
                Children = { new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, ok },
            };
            window.Show();
        });
        return DialogResult.OK;
    }
}

public enum MessageBoxButtons
{
    OK = 0,
}

public enum MessageBoxIcon
{
    Error = 16,
    Information = 64,
}

public enum DialogResult
{
    OK = 1,
}
