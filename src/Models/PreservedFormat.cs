/*
 * Names the two markup formats, HTML and Markdown.
 */
namespace Quavimex.Models;

public enum PreservedFormat
{
    Html,
    Markdown
}
