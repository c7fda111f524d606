/*
 * Carries one rewrite correction: generated and final text, with app, category and optional
 * target.
 */
namespace Quavimex.Models;

public sealed record MemoryCorrection(
    string RewriteId,
    string GeneratedText,
    string FinalText,
    string AppId,
    string ContextCategory,
    string? TargetId = null);
