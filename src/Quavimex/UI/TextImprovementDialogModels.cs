/*
 * Models for the text improvement review dialog: the rewrite options a user can pick, the
 * rewritten candidates the dialog shows, the outcome of asking for one more variant, and the
 * dialog's texts and switches. An option turns into a RewriteTarget through ToTarget, and its
 * SelectionKey comes from RewriteTarget.CreateSelectionKey with the same kind and id. Every type
 * here is immutable after construction except the dialog options, whose settable properties start
 * with defaults for a review-then-replace dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Quavimex.Models;

namespace Quavimex.UI;

public sealed class TextImprovementPromptOption
{
    /// <summary>
    /// A bare id and title give a Prompt-kind option filed under the "Custom Prompts" section, with
    /// no subtitle.
    /// </summary>
    public TextImprovementPromptOption(string id, string title)
        : this(id, title, RewriteOptionKind.Prompt, "Custom Prompts")
    {
    }

    /// <summary>
    /// Copies the id, title, kind, section title and subtitle of a RewriteOption, so both describe
    /// the same target.
    /// </summary>
    public TextImprovementPromptOption(RewriteOption option)
        : this(option.Id, option.Title, option.Kind, option.SectionTitle, option.Subtitle)
    {
    }

    public TextImprovementPromptOption(string id, string title, RewriteOptionKind kind, string sectionTitle, string? subtitle = null)
    {
        Id = id;
        Title = title;
        Kind = kind;
        SectionTitle = sectionTitle;
        Subtitle = subtitle;
    }

    public string Id { get; }

    public string Title { get; }

    public RewriteOptionKind Kind { get; }

    public string SectionTitle { get; }

    public string? Subtitle { get; }

    public bool IsAuto => Kind == RewriteOptionKind.Auto;

    /// <summary>
    /// Built from Kind and Id together rather than from Id alone, through
    /// RewriteTarget.CreateSelectionKey.
    /// </summary>
    public string SelectionKey => RewriteTarget.CreateSelectionKey(Kind, Id);

    /// <summary>
    /// Workflow maps to a workflow target with this Id, and Auto maps to the shared Auto target,
    /// which ignores Id. Every other kind, Prompt included, maps to a prompt target with this Id.
    /// </summary>
    public RewriteTarget ToTarget() =>
        Kind switch
        {
            RewriteOptionKind.Workflow => RewriteTarget.Workflow(Id),
            RewriteOptionKind.Auto => RewriteTarget.Auto,
            _ => RewriteTarget.Prompt(Id)
        };

    public override string ToString()
    {
        // A null, empty or whitespace Subtitle shows the title alone; for example, title "Formal"
        // with subtitle "Workflow" gives "Formal - Workflow".
        return string.IsNullOrWhiteSpace(Subtitle) ? Title : $"{Title} - {Subtitle}";
    }
}

public sealed class TextImprovementCandidate
{
    public TextImprovementCandidate(
        string displayText,
        string? htmlFragment = null,
        string? rewriteId = null,
        string? originalText = null,
        RewriteTarget? rewriteTarget = null,
        bool isVariant = false,
        string? autoSelectedTargetTitle = null)
    {
        DisplayText = displayText;
        HtmlFragment = htmlFragment;
        RewriteId = rewriteId;
        OriginalText = originalText;
        RewriteTarget = rewriteTarget;
        IsVariant = isVariant;
        AutoSelectedTargetTitle = autoSelectedTargetTitle;
    }

    public string DisplayText { get; }

    public string? HtmlFragment { get; }

    public string? RewriteId { get; }

    public string? OriginalText { get; }

    public RewriteTarget? RewriteTarget { get; }

    public bool IsVariant { get; }

    public string? AutoSelectedTargetTitle { get; }
}

/// <summary>
/// The three factories differ only in their fields. Generated carries a candidate, Exhausted sets
/// HasMoreVariants to false with an optional message, and Failed keeps HasMoreVariants true with a
/// required message.
/// </summary>
public sealed class TextImprovementVariantResult
{
    private TextImprovementVariantResult(
        TextImprovementCandidate? candidate,
        bool hasMoreVariants,
        string? errorMessage)
    {
        Candidate = candidate;
        HasMoreVariants = hasMoreVariants;
        ErrorMessage = errorMessage;
    }

    public static TextImprovementVariantResult Generated(TextImprovementCandidate candidate) =>
        new(candidate, hasMoreVariants: true, errorMessage: null);

    public static TextImprovementVariantResult Exhausted(string? errorMessage = null) =>
        new(null, hasMoreVariants: false, errorMessage);

    public static TextImprovementVariantResult Failed(string errorMessage) =>
        new(null, hasMoreVariants: true, errorMessage);

    public TextImprovementCandidate? Candidate { get; }

    public bool HasMoreVariants { get; }

    public string? ErrorMessage { get; }
}

/// <summary>
/// By default the original text is read-only, the rewrite button is hidden, the dialog starts in
/// its loading state, and the primary button replaces the selected text.
/// </summary>
public sealed class TextImprovementDialogOptions
{
    public string WindowTitle { get; set; } = "Review rewrite";

    public string HeaderTitle { get; set; } = "Review rewrite";

    public string HeaderSubtitle { get; set; } = "Make edits before replacing the selected text.";

    public string OriginalHeader { get; set; } = "Original";

    public string OriginalStatus { get; set; } = "Selected text";

    public string ImprovedHeader { get; set; } = "Improved";

    public bool OriginalIsEditable { get; set; }

    public bool ShowRewriteButton { get; set; }

    public string FooterHint { get; set; } = "Esc cancels, Ctrl+Enter replaces";

    public string PrimaryButtonText { get; set; } = "Replace text";

    public string PrimaryButtonAutomationName { get; set; } = "Replace selected text";

    public TextImprovementDialogAction PrimaryAction { get; set; } = TextImprovementDialogAction.Replace;

    public bool StartWithLoading { get; set; } = true;

    public string RewriteButtonText { get; set; } = "Rewrite";

    public string RewriteButtonAutomationName { get; set; } = "Rewrite text";
}
