namespace Quavimex.Models;

public enum RewriteOptionKind
{
    Prompt,
    Workflow,
    Auto
}

public enum RewriteReasoningEffort
{
    LunaLow,
    LunaMedium,
    TerraLow,
    TerraMedium
}

public enum RewriteCoachingHintKind
{
    RememberTarget,
    InstantRewrite
}

public readonly record struct RewriteCoachingHint(RewriteCoachingHintKind Kind);
