/*
 * Lists the kinds of rewrite menu row and the two kinds of coaching hint.
 */
namespace Quavimex.Models;

public enum RewriteOptionKind
{
    Prompt,
    Workflow,
    Auto
}

public enum RewriteCoachingHintKind
{
    RememberTarget,
    InstantRewrite
}
