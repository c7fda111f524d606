/*
 * Immutable records describe a tray menu as plain data: account text, titled sections of actions,
 * and an optional reasoning-effort picker, with behaviour supplied as async callbacks.
 */
using Quavimex.Models;

namespace Quavimex.UI;

internal sealed record TrayMenuModel(
    string AccountText,
    IReadOnlyList<TrayMenuSection> Sections,
    TrayMenuSpeed? Speed = null);

internal sealed record TrayMenuSpeed(
    RewriteReasoningEffort? Selected,
    Func<RewriteReasoningEffort, Task> OnSelectAsync);

internal sealed record TrayMenuSection(
    string Title,
    IReadOnlyList<TrayMenuAction> Actions);

/// <summary>
/// Only Text, Glyph and InvokeAsync are required; an action otherwise defaults to enabled,
/// unchecked, non-destructive and closing on invoke.
/// </summary>
internal sealed record TrayMenuAction(
    string Text,
    string Glyph,
    Func<Task> InvokeAsync,
    bool IsEnabled = true,
    string? Shortcut = null,
    string? Subtitle = null,
    bool IsChecked = false,
    bool CloseOnInvoke = true,
    bool IsDestructive = false,
    string? Group = null);
