// Stand-in for Windows Forms' Clipboard, DataObject, DataFormats and TextDataFormat: one clipboard kept in the
// stand-in contract's STATE files (clipboard.txt = text, clipboard.html = the "HTML Format" string), shared with the
// C user32 stand-in. Formats other than text and HTML are not kept.
namespace System.Windows.Forms;

public static class Clipboard
{
    private const string TextFile = "clipboard.txt";
    private const string HtmlFile = "clipboard.html";

    public static bool ContainsText() => StandInFiles.ReadState(TextFile) is { Length: > 0 };

    public static bool ContainsText(TextDataFormat format) => ContainsText();

    public static string GetText() => StandInFiles.ReadState(TextFile) ?? string.Empty;

    public static string GetText(TextDataFormat format) => GetText();

    public static void SetText(string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        Write(text, null);
    }

    public static void Clear() => Write(null, null);

    public static bool ContainsData(string format) => GetData(format) is not null;

    public static object? GetData(string format) => format == DataFormats.Html ? StandInFiles.ReadState(HtmlFile) : null;

    public static void SetDataObject(object data, bool copy)
    {
        ArgumentNullException.ThrowIfNull(data);
        var d = data as DataObject;
        Write(d is null ? data as string : d.Text, d?.Html);
    }

    // A writer replaces both files: it writes what it has and deletes the other.
    private static void Write(string? text, string? html)
    {
        StandInFiles.WriteState(TextFile, text);
        StandInFiles.WriteState(HtmlFile, html);
    }
}

public class DataObject
{
    private readonly Dictionary<string, object?> _data = new();

    internal string? Text => (_data.GetValueOrDefault("UnicodeText") ?? _data.GetValueOrDefault("Text")) as string;

    internal string? Html => _data.GetValueOrDefault(DataFormats.Html) as string;

    public virtual void SetData(string format, object? data) => _data[format] = data;

    public virtual void SetText(string textData, TextDataFormat format)
    {
        ArgumentException.ThrowIfNullOrEmpty(textData);
        _data[format == TextDataFormat.UnicodeText ? "UnicodeText" : "Text"] = textData;
    }
}

public static class DataFormats
{
    public static readonly string Html = "HTML Format";
}

public enum TextDataFormat
{
    Text = 0,
    UnicodeText = 1,
}
