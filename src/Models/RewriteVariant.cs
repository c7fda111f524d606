/*
 * Enumerates diff run kinds, user feedback events on a rewrite, and like or dislike ratings.
 */
namespace Quavimex.Models;

public enum RewriteDiffRunKind
{
    Unchanged,
    Removed,
    Inserted
}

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
