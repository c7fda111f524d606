using System.Net;

namespace Quavimex.Exceptions;

/// <summary>
/// A failed Quavimex API call. <see cref="StatusCode"/> 0 means no HTTP answer
/// (timeout, network error, or an unreadable success body).
/// </summary>
public class ApiException : Exception
{
    public ApiException(string message, HttpStatusCode statusCode, string? responseBody)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    /// <summary>The raw error body, when the server sent one.</summary>
    public string? ResponseBody { get; }

    /// <summary>
    /// The message as shown in error dialogs, with the HTTP status when there was one,
    /// e.g. "Failed to rewrite text (HTTP 500 Internal Server Error)".
    /// </summary>
    public string GetDetailedMessage()
    {
        var code = (int)StatusCode;
        if (code == 0)
        {
            return Message;
        }

        var statusText = Enum.IsDefined(StatusCode) ? $"HTTP {code} {Describe(StatusCode)}" : $"HTTP {code}";
        return Message.Contains($"HTTP {code}", StringComparison.Ordinal)
            ? Message
            : $"{Message} ({statusText})";
    }

    // "InternalServerError" -> "Internal Server Error".
    private static string Describe(HttpStatusCode statusCode)
    {
        var name = statusCode.ToString();
        var builder = new System.Text.StringBuilder(name.Length + 4);
        for (var index = 0; index < name.Length; index++)
        {
            if (index > 0 && char.IsUpper(name[index]) && !char.IsUpper(name[index - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(name[index]);
        }

        return builder.ToString();
    }
}
