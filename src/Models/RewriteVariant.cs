namespace Quavimex.Models;

public enum RewriteDiffRunKind
{
    Unchanged,
    Removed,
    Inserted
}

public record RewriteDiffRun(
    string Text,
    RewriteDiffRunKind Kind
);

public enum RewriteFeedbackEvent
{
    Accepted,
    Copied,
    Cancelled,
    Retried,
    Liked,
    Disliked
}

public enum RewriteFeedbackRating
{
    Liked,
    Disliked
}
