// Stand-in for the Quavimex servers: the text "rewriting", a plain stand-in with no language model.
// Every result is a deterministic transformation of the input: white space tidied, sentences
// capitalised and ended with a period, plus word-level steps for the chosen style (expand or use
// contractions, formal or plain word choice, drop filler words) and for the member's memory rules.
// Plain text, Markdown and HTML.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavimex.StandInServer;

/// <summary>A word-level step applied to each sentence unit (a paragraph, list item or HTML text run).</summary>
public delegate string WordStep(string text);

public static partial class Writing
{
    public const string Polish = "polish";
    public const string Concise = "concise";
    public const string Formal = "formal";
    public const string Friendly = "friendly";

    /// <summary>The default writing styles: id (slug), title, instructions. Each maps to <see cref="StyleSteps"/>.</summary>
    public static readonly (string Id, string Title, string Instructions)[] Styles =
    [
        (Polish, "Polish", "Tidy spacing, capitalise each sentence and end it with a period; keep the wording."),
        (Concise, "Concise", "Polish, and drop filler words and wordy phrases."),
        (Formal, "Formal", "Polish, write contractions and casual words out in full, and prefer formal words (perhaps, purchase)."),
        (Friendly, "Friendly", "Polish, use contractions, and prefer plain words (maybe, buy)."),
    ];

    public static IReadOnlyList<WordStep> StyleSteps(string style) => style switch
    {
        Concise => [DropFillers],
        Formal => [Expand, FormalWords],
        Friendly => [Contract, PlainWords],
        _ => [],
    };

    /// <summary>Styles named in free-form instructions (a custom prompt), in the order they are mentioned;
    /// formal and friendly exclude each other (the first mentioned wins).</summary>
    public static IReadOnlyList<string> StylesIn(string instructions)
    {
        var found = new List<(int At, string Style)>();
        foreach (var (style, pattern) in new[]
                 {
                     (Concise, @"\b(concise|short(er)?|brief|trim|tight(en)?|filler)"),
                     (Formal, @"\b(formal|professional|polite|business)"),
                     (Friendly, @"\b(friendly|casual|warm|relaxed|contractions?)\b"),
                 })
        {
            var match = Regex.Match(instructions, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                found.Add((match.Index, style));
            }
        }
        var ordered = found.OrderBy(item => item.At).Select(item => item.Style).ToList();
        if (ordered.Contains(Formal) && ordered.Contains(Friendly))
        {
            ordered.Remove(ordered.IndexOf(Formal) < ordered.IndexOf(Friendly) ? Friendly : Formal);
        }
        return ordered;
    }

    // ---------------------------------------------------------------- documents

    /// <summary>Rewrites plain text (or Markdown): paragraphs (blank-line separated) and list items are
    /// sentence units; wrapped lines of a paragraph are joined. Markdown code fences, tables and heading
    /// markers are kept, headings get no period.</summary>
    public static string Rewrite(string text, IReadOnlyList<WordStep> steps, bool markdown = false)
    {
        var output = new List<string>();
        StringBuilder? pending = null;
        var pendingPrefix = "";
        var inFence = false;

        void Flush()
        {
            if (pending != null)
            {
                output.Add(pendingPrefix + Sentence(pending.ToString(), steps, period: true));
                pending = null;
            }
        }

        foreach (var rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (markdown && FenceLine().IsMatch(line))
            {
                Flush();
                output.Add(line);
                inFence = !inFence;
                continue;
            }
            if (inFence || markdown && line.TrimStart().StartsWith('|'))
            {
                Flush();
                output.Add(line);
                continue;
            }
            if (line.Trim().Length == 0)
            {
                Flush();
                if (output.Count > 0 && output[^1].Length != 0)
                {
                    output.Add("");
                }
                continue;
            }
            if (markdown && HeadingLine().Match(line) is { Success: true } heading)
            {
                Flush();
                output.Add(heading.Groups["mark"].Value + " " + Sentence(heading.Groups["rest"].Value, steps, period: false));
                continue;
            }
            if (ListLine().Match(line) is { Success: true } item)
            {
                Flush();
                pendingPrefix = (markdown ? item.Groups["indent"].Value : "") + item.Groups["mark"].Value + " ";
                pending = new StringBuilder(item.Groups["rest"].Value);
                continue;
            }
            if (markdown && QuoteLine().Match(line) is { Success: true } quote)
            {
                var prefix = quote.Groups["mark"].Value.Replace(" ", "") + " ";
                if (pending == null || pendingPrefix != prefix)
                {
                    Flush();
                    pendingPrefix = prefix;
                    pending = new StringBuilder();
                }
                pending.Append(' ').Append(quote.Groups["rest"].Value);
                continue;
            }
            if (pending == null)
            {
                pendingPrefix = "";
                pending = new StringBuilder();
            }
            pending.Append(' ').Append(line.Trim());
        }
        Flush();
        while (output.Count > 0 && output[^1].Length == 0)
        {
            output.RemoveAt(output.Count - 1);
        }
        return string.Join("\n", output);
    }

    /// <summary>Rewrites an HTML fragment in place: tags are kept, each text run is tidied and stepped,
    /// sentences are capitalised across inline tags, and every block (p, li, div, td, …) or line break
    /// ends with a period. Headings get none; pre/code are left alone.</summary>
    public static string RewriteHtml(string fragment, IReadOnlyList<WordStep> steps)
    {
        var tokens = HtmlToken().Split(fragment).Where(token => token.Length > 0).ToList();
        var atSentenceStart = true;
        var lastText = -1;
        var verbatimDepth = 0;
        var inHeading = false;

        void EndBlock()
        {
            if (lastText >= 0 && !inHeading)
            {
                tokens[lastText] = EnsurePeriod(tokens[lastText]);
            }
            lastText = -1;
            atSentenceStart = true;
        }

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.StartsWith('<'))
            {
                var tag = TagName().Match(token);
                if (!tag.Success)
                {
                    continue;
                }
                var name = tag.Groups["name"].Value.ToLowerInvariant();
                var closing = token.StartsWith("</", StringComparison.Ordinal);
                if (name is "pre" or "code" or "script" or "style")
                {
                    verbatimDepth = Math.Max(0, verbatimDepth + (closing ? -1 : 1));
                }
                if (BlockTags.Contains(name))
                {
                    EndBlock();
                    if (name.Length == 2 && name[0] == 'h' && char.IsAsciiDigit(name[1]))
                    {
                        inHeading = !closing;
                    }
                }
                continue;
            }
            if (verbatimDepth > 0)
            {
                continue;
            }
            var text = Whitespace().Replace(token, " ");
            if (text.Trim().Length == 0)
            {
                tokens[i] = atSentenceStart && lastText < 0 ? "" : text;
                continue;
            }
            var leading = text.StartsWith(' ') && lastText >= 0 ? " " : "";
            var trailing = text.EndsWith(' ') ? " " : "";
            var body = text.Trim();
            foreach (var step in steps)
            {
                body = Whitespace().Replace(step(body), " ").Trim();
            }
            body = Capitalise(FixSpacing(FixPronounI(body)), atSentenceStart);
            tokens[i] = leading + body + trailing;
            lastText = i;
            atSentenceStart = EndsSentence(body);
        }
        EndBlock();
        return string.Concat(tokens).Trim();
    }

    /// <summary>An HTML fragment for text that came without one: a paragraph per block, list items as a list.</summary>
    public static string HtmlFromText(string text, IReadOnlyList<WordStep> steps)
    {
        var html = new StringBuilder();
        foreach (var block in Rewrite(text, steps).Split("\n\n"))
        {
            var lines = block.Split('\n');
            if (lines.All(line => ListLine().IsMatch(line)))
            {
                html.Append("<ul>");
                foreach (var line in lines)
                {
                    html.Append("<li>").Append(WebUtility.HtmlEncode(ListLine().Match(line).Groups["rest"].Value)).Append("</li>");
                }
                html.Append("</ul>");
            }
            else
            {
                html.Append("<p>").Append(string.Join("<br>", lines.Select(WebUtility.HtmlEncode))).Append("</p>");
            }
        }
        return html.ToString();
    }

    public static bool LooksLikeHtml(string? value) => value != null && HtmlSignal().IsMatch(value);

    /// <summary>The visible text of an HTML fragment, white space collapsed.</summary>
    public static string PlainTextOf(string html) =>
        Whitespace().Replace(WebUtility.HtmlDecode(HtmlToken().Replace(html, " ")), " ").Trim();

    /// <summary>The first sentence of each paragraph (a shorter variant); null when nothing gets shorter.</summary>
    public static string? FirstSentences(string text)
    {
        var changed = false;
        var paragraphs = text.Split("\n\n").Select(paragraph =>
        {
            if (paragraph.Contains('\n'))
            {
                return paragraph;
            }
            var sentences = SentenceBreak().Split(paragraph);
            changed |= sentences.Length > 1;
            return sentences[0];
        }).ToList();
        return changed ? string.Join("\n\n", paragraphs) : null;
    }

    /// <summary>One bullet per sentence; null for a single sentence.</summary>
    public static string? Bullets(string text)
    {
        var sentences = text.Split("\n\n")
            .SelectMany(paragraph => SentenceBreak().Split(paragraph.Replace('\n', ' ')))
            .Select(sentence => sentence.Trim())
            .Where(sentence => sentence.Length > 0)
            .ToList();
        return sentences.Count > 1 ? string.Join("\n", sentences.Select(sentence => "- " + sentence)) : null;
    }

    public static int WordCount(string text) => Word().Matches(text).Count;

    // ---------------------------------------------------------------- one sentence unit

    private static string Sentence(string unit, IReadOnlyList<WordStep> steps, bool period)
    {
        var text = Whitespace().Replace(unit, " ").Trim();
        if (text.Length == 0)
        {
            return text;
        }
        foreach (var step in steps)
        {
            text = Whitespace().Replace(step(text), " ").Trim();
        }
        text = Capitalise(FixSpacing(FixPronounI(text)), atStart: true);
        return period ? EnsurePeriod(text) : text;
    }

    private static string FixPronounI(string text) => PronounI().Replace(text, "I");

    private static string FixSpacing(string text) =>
        SpaceAfterComma().Replace(SpaceBeforePunctuation().Replace(text, "$1"), "$1 ");

    /// <summary>Upper-cases the first word of each sentence when it is a plain lower-case word
    /// (so URLs, e-mail addresses, code and names like iPhone are left alone).</summary>
    private static string Capitalise(string text, bool atStart) =>
        SentenceStartWord().Replace(text, match =>
        {
            if (match.Index == 0 && !atStart)
            {
                return match.Value;
            }
            var before = text[..match.Index].TrimEnd();
            if (Abbreviation().IsMatch(before))
            {
                return match.Value;
            }
            var word = match.Value;
            var core = word.TrimStart('"', '\'', '(', '[', '“', '‘', '¿', '¡', '*', '_').TrimEnd(',', '.', ';', ':', '!', '?', '"', '\'', ')', ']', '”', '’', '*', '_');
            if (!LowerWord().IsMatch(core))
            {
                return word;
            }
            var at = word.IndexOf(core, StringComparison.Ordinal);
            return word[..at] + char.ToUpperInvariant(core[0]) + word[(at + 1)..];
        });

    private static bool EndsSentence(string text) => TerminalEnd().IsMatch(text);

    /// <summary>Appends a period unless the text already ends with terminal punctuation
    /// (closing quotes and brackets after it are allowed). Trailing white space is kept.</summary>
    private static string EnsurePeriod(string text)
    {
        var body = text.TrimEnd();
        if (body.Length == 0 || TerminalEnd().IsMatch(body))
        {
            return text;
        }
        return body + "." + text[body.Length..];
    }

    // ---------------------------------------------------------------- word steps

    private static readonly (string Long, string Short)[] Contractions =
    [
        ("do not", "don't"), ("does not", "doesn't"), ("did not", "didn't"), ("cannot", "can't"),
        ("will not", "won't"), ("is not", "isn't"), ("are not", "aren't"), ("was not", "wasn't"),
        ("were not", "weren't"), ("have not", "haven't"), ("has not", "hasn't"), ("had not", "hadn't"),
        ("would not", "wouldn't"), ("should not", "shouldn't"), ("could not", "couldn't"),
        ("I am", "I'm"), ("you are", "you're"), ("we are", "we're"), ("they are", "they're"),
        ("it is", "it's"), ("that is", "that's"), ("there is", "there's"), ("what is", "what's"),
        ("I have", "I've"), ("you have", "you've"), ("we have", "we've"), ("they have", "they've"),
        ("I will", "I'll"), ("you will", "you'll"), ("we will", "we'll"), ("they will", "they'll"),
        ("I would", "I'd"), ("you would", "you'd"), ("we would", "we'd"),
    ];

    private static readonly (string From, string To)[] Informal =
    [
        ("let's", "let us"), ("gonna", "going to"), ("wanna", "want to"), ("gotta", "have to"),
        ("yeah", "yes"), ("yep", "yes"), ("nope", "no"), ("thanks", "thank you"), ("thx", "thank you"),
    ];

    private static readonly (Regex Pattern, string Replacement)[] ExpandRules =
        Contractions.Select(pair => (Pattern(Regex.Escape(pair.Short).Replace("'", "['’]")), pair.Long))
            .Concat(Informal.Select(pair => (Pattern(Regex.Escape(pair.From).Replace("'", "['’]")), pair.To)))
            .ToArray();

    // A contraction is only made before a following word: "that is it" -> "that's it", "I know what it is." stays.
    private static readonly (Regex Pattern, string Replacement)[] ContractRules =
        Contractions.Select(pair => (new Regex(@"\b" + Regex.Escape(pair.Long).Replace(@"\ ", @"\s+") + @"\b(?=\s+[\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), pair.Short)).ToArray();

    private static readonly (Regex Pattern, string Replacement)[] WordyPhrases =
    [
        (Pattern("due to the fact that"), "because"), (Pattern("in order to"), "to"),
        (Pattern("at this point in time"), "now"), (Pattern("in the event that"), "if"),
        (Pattern("for the purpose of"), "for"), (Pattern("I think that"), ""), (Pattern("I just wanted to"), "I want to"),
    ];

    private static readonly (string Plain, string Formal)[] WordChoices =
    [
        ("hi", "hello"), ("hey", "hello"), ("maybe", "perhaps"), ("buy", "purchase"), ("enough", "sufficient"),
        ("get back to you", "respond to you"), ("kids", "children"), ("awesome", "excellent"), ("guys", "everyone"),
        ("anyway", "in any case"),
    ];

    private static readonly (Regex Pattern, string Replacement)[] FormalWordRules =
        WordChoices.Select(pair => (Pattern(Regex.Escape(pair.Plain)), pair.Formal))
            .Concat(new[] { ("asap", "as soon as possible"), ("pls", "please"), ("plz", "please"), ("info", "information"),
                ("fyi", "for your information"), ("btw", "by the way"), ("ok", "all right"), ("okay", "all right") }
                .Select(pair => (Pattern(Regex.Escape(pair.Item1)), pair.Item2)))
            .ToArray();

    private static readonly (Regex Pattern, string Replacement)[] PlainWordRules =
        WordChoices.Where(pair => pair.Formal != "everyone" && pair.Formal != "in any case" && pair.Plain != "hey" && pair.Plain != "awesome")
            .Select(pair => (Pattern(Regex.Escape(pair.Formal)), pair.Plain))
            .Concat(new[] { ("utilize", "use"), ("utilise", "use"), ("approximately", "about"), ("therefore", "so"), ("require", "need"),
                ("obtain", "get"), ("regarding", "about"), ("numerous", "many"), ("assist", "help") }
                .Select(pair => (Pattern(Regex.Escape(pair.Item1)), pair.Item2)))
            .ToArray();

    /// <summary>Formal word choice: hi -> hello, maybe -> perhaps, buy -> purchase, asap -> as soon as possible, …</summary>
    public static string FormalWords(string text) => ApplyAll(text, FormalWordRules);

    /// <summary>Plain word choice: perhaps -> maybe, purchase -> buy, utilize -> use, approximately -> about, …</summary>
    public static string PlainWords(string text) => ApplyAll(text, PlainWordRules);

    public static string Expand(string text) => ApplyAll(text, ExpandRules);

    public static string Contract(string text) => ApplyAll(text, ContractRules);

    public static string DropFillers(string text) => Filler().Replace(ApplyAll(text, WordyPhrases), "");

    /// <summary>A step for a memory rule's instruction, when the stand-in recognises it:
    /// "Use ‘x’ instead of ‘y’.", "No exclamation marks.", "Use contractions", "Avoid contractions", "… filler …".</summary>
    public static WordStep? RuleStep(string instruction)
    {
        if (Terminology().Match(instruction) is { Success: true } term)
        {
            var replacement = term.Groups["use"].Value;
            var pattern = Pattern(Regex.Escape(term.Groups["instead"].Value));
            return text => pattern.Replace(text, match => MatchCase(match.Value, replacement));
        }
        if (Regex.IsMatch(instruction, @"\bfiller\b", RegexOptions.IgnoreCase))
        {
            return DropFillers;
        }
        if (Regex.IsMatch(instruction, @"\bno exclamation (marks|points)\b", RegexOptions.IgnoreCase))
        {
            return text => text.Replace('!', '.');
        }
        if (Regex.IsMatch(instruction, @"\b(avoid|no|don['’]t use|do not use)\s+contractions\b", RegexOptions.IgnoreCase))
        {
            return Expand;
        }
        if (Regex.IsMatch(instruction, @"\buse contractions\b", RegexOptions.IgnoreCase))
        {
            return Contract;
        }
        return null;
    }

    private static Regex Pattern(string escaped) =>
        new(@"(?<![\p{L}\p{N}])" + escaped.Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string ApplyAll(string text, (Regex Pattern, string Replacement)[] rules)
    {
        foreach (var (pattern, replacement) in rules)
        {
            text = pattern.Replace(text, match => MatchCase(match.Value, replacement));
        }
        return text;
    }

    /// <summary>The replacement with the matched text's case: ALL CAPS, Capitalised, or as written.</summary>
    private static string MatchCase(string matched, string replacement)
    {
        if (replacement.Length == 0)
        {
            return replacement;
        }
        if (matched.Length > 1 && matched.Any(char.IsLetter) && matched.Where(char.IsLetter).All(char.IsUpper))
        {
            return replacement.ToUpperInvariant();
        }
        return char.IsUpper(matched[0]) ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;
    }

    private static readonly HashSet<string> BlockTags = new(StringComparer.Ordinal)
    {
        "p", "div", "li", "ul", "ol", "dd", "dt", "td", "th", "tr", "table", "blockquote", "section", "article",
        "h1", "h2", "h3", "h4", "h5", "h6", "br", "hr", "pre", "body", "html",
    };

    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’][\p{L}]+)*")] private static partial Regex Word();
    [GeneratedRegex(@"^\s*(```|~~~)")] private static partial Regex FenceLine();
    [GeneratedRegex(@"^(?<mark>#{1,6})\s+(?<rest>.*)$")] private static partial Regex HeadingLine();
    [GeneratedRegex(@"^(?<indent>\s*)(?<mark>[-*+•]|\d{1,3}[.)])\s+(?<rest>\S.*)$")] private static partial Regex ListLine();
    [GeneratedRegex(@"^\s*(?<mark>(?:>\s?)+)(?<rest>.*)$")] private static partial Regex QuoteLine();
    [GeneratedRegex(@"(<!--.*?-->|<[^>]*>)", RegexOptions.Singleline)] private static partial Regex HtmlToken();
    [GeneratedRegex(@"^</?\s*(?<name>[a-zA-Z][a-zA-Z0-9]*)")] private static partial Regex TagName();
    [GeneratedRegex(@"<\s*/?\s*(p|div|br|strong|b|em|i|u|s|code|pre|blockquote|ul|ol|li|h[1-6]|a)\b", RegexOptions.IgnoreCase)] private static partial Regex HtmlSignal();
    [GeneratedRegex(@"(?<![\p{L}\p{N}.'’-])i(?=(?:['’](?:m|ll|ve|d))?(?:\s|[,;:!?]|\.(?:\s|$)|$))")] private static partial Regex PronounI();
    [GeneratedRegex(@"\s+([,;:.!?]+)(?=\s|$|[""')\]’”])")] private static partial Regex SpaceBeforePunctuation();
    [GeneratedRegex(@"([,;])(?=\p{L})")] private static partial Regex SpaceAfterComma();
    [GeneratedRegex(@"(?:^|(?<=[.!?…][""')\]’”]*\s+))[^\s]+")] private static partial Regex SentenceStartWord();
    [GeneratedRegex(@"(?:^|\s)(e\.g\.|i\.e\.|vs\.|cf\.|approx\.)$", RegexOptions.IgnoreCase)] private static partial Regex Abbreviation();
    [GeneratedRegex(@"^\p{Ll}[\p{Ll}'’\-]*$")] private static partial Regex LowerWord();
    [GeneratedRegex(@"[.!?…:;][""'’”)\]*_]*$")] private static partial Regex TerminalEnd();
    [GeneratedRegex(@"(?<=[.!?…])\s+(?=\S)")] private static partial Regex SentenceBreak();
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:just|really|very|basically|actually|literally|quite|simply|totally|honestly|definitely|kind of|sort of)\s+(?=\p{L})", RegexOptions.IgnoreCase)] private static partial Regex Filler();
    [GeneratedRegex(@"^\s*use\s+['‘""“](?<use>[^'’""”]+)['’""”]\s+instead\s+of\s+['‘""“](?<instead>[^'’""”]+)['’""”]\s*\.?\s*$", RegexOptions.IgnoreCase)] private static partial Regex Terminology();
}
