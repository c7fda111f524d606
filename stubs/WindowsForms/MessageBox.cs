// Stand-in for Windows Forms' MessageBox: no dialog; the message goes to the app's log and the answer is OK.
namespace System.Windows.Forms;

public static class MessageBox
{
    public static DialogResult Show(string? text, string? caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        StandInFiles.Log(icon == MessageBoxIcon.Error ? "ERROR" : "INFO", $"MessageBox \"{caption}\" ({icon}, {buttons}): {text}");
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
