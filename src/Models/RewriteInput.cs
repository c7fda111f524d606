namespace Quavimex.Models;

/// <summary>
/// Text submitted for rewrite plus optional rich format to preserve.
/// Plain selections carry no <see cref="Format"/> or HTML fragment.
/// </summary>
public sealed record RewriteInput(
    string Text,
    PreservedFormat? Format = null,
    string? HtmlFragment = null)
{
    public static RewriteInput Plain(string text) => new(text);

    public static RewriteInput Html(string text, string htmlFragment) =>
        new(text, PreservedFormat.Html, htmlFragment);

    public static RewriteInput Markdown(string markdownText) =>
        new(markdownText, PreservedFormat.Markdown);

    /// <summary>
    /// Only adds or overwrites keys; plain input sets just the text and leaves any existing format
    /// keys in place.
    /// </summary>
    public void Apply(IDictionary<string, object> request)
    {
        request["text_to_improve"] = Text;

        switch (Format)
        {
            case PreservedFormat.Html:
                request["preserve_format"] = "html";
                // The key is sent even without a fragment, as an empty string.
                request["html_fragment"] = HtmlFragment ?? string.Empty;
                break;
            case PreservedFormat.Markdown:
                request["preserve_format"] = "markdown";
                break;
        }
    }
}
