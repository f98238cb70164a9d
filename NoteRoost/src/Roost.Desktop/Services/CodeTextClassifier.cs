/*
 * Decides whether a WPF paragraph holds code, either because its stored original block JSON marks
 * it as a code block or because enough of its text lines pass line-level heuristics. Lines
 * flattens a paragraph's runs and nested spans into strings split at each LineBreak, and the
 * paragraph helpers all read text through it. IsCodeLikeLines counts non-blank lines and needs at
 * least half to look like code, while IsCodeLikeLine tries comment markers, symbol density,
 * identifier-shaped words, upper-case runs and a leading keyword in turn. The class holds no
 * mutable state.
 */
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace NoteRoost.Services;

public static class CodeTextClassifier
{
    /// <summary>
    /// Case-insensitive, and only ever checked against the first word of a line.
    /// </summary>
    private static readonly HashSet<string> CodeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "select", "from", "where", "and", "or", "create", "replace", "function", "return",
        "begin", "end", "declare", "if", "then", "else", "elsif", "for", "loop",
        "insert", "update", "delete", "into", "values", "join", "on", "group", "order", "by",
        "var", "let", "const", "public", "private", "class", "def", "import", "using", "namespace",
        "int", "string", "void", "while", "case", "when", "raise_application_error"
    };

    private const string CodeSymbols = "(){}[];=<>+*/\\|&%$#@:'\"`_";

    public static bool IsCodeBlock(Paragraph paragraph)
    {
        // A null JSON means no code block; the ordinal substring check runs before the
        // GetOriginalBlockType call, and both must agree.
        var originalJson = StructuredBlockProperties.GetOriginalBlockJson(paragraph);
        return originalJson is not null
            && originalJson.Contains("codeBlock", StringComparison.Ordinal)
            && RichTextDocumentAdapter.GetOriginalBlockType(paragraph) == "codeBlock";
    }

    public static bool IsCode(Paragraph paragraph)
        => IsCodeBlock(paragraph) || IsCodeLikeParagraph(paragraph);

    public static bool IsCodeLikeParagraph(Paragraph paragraph)
        => IsCodeLikeLines(Lines(paragraph));

    public static bool IsCodeLikeLines(IEnumerable<string> textLines)
    {
        var lines = 0;
        var codeLines = 0;
        foreach (var textLine in textLines)
        {
            if (textLine.Trim().Length == 0)
                continue;

            lines++;
            if (IsCodeLikeLine(textLine))
                codeLines++;
        }

        // Example: 2 code lines out of 3 non-blank gives 4 >= 3, true; 1 of 3 gives 2 >= 3, false;
        // all-blank input gives false.
        return codeLines > 0 && codeLines * 2 >= lines;
    }

    public static bool IsCodeLikeLine(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0) return false;
        // A line opening with a comment marker counts as code whatever follows.
        if (trimmed.StartsWith("--", StringComparison.Ordinal) ||
            trimmed.StartsWith("//", StringComparison.Ordinal) ||
            trimmed.StartsWith("/*", StringComparison.Ordinal) ||
            trimmed.StartsWith("#!", StringComparison.Ordinal) ||
            trimmed.StartsWith("* ", StringComparison.Ordinal) ||
            trimmed == "*/")
        {
            return true;
        }

        // The marker needs a leading space and a nonzero index; for "SELECT a -- note" the text
        // before it, "SELECT a", passes the keyword test, so the whole line counts.
        var trailingComment = trimmed.IndexOf(" --", StringComparison.Ordinal);
        if (trailingComment > 0 && IsCodeLikeLine(trimmed[..trailingComment]))
        {
            return true;
        }

        var symbolCount = 0;
        foreach (var ch in trimmed)
        {
            if (CodeSymbols.IndexOf(ch) >= 0)
                symbolCount++;
        }

        // Example: "a = b;" has 2 symbols in 6 characters, about 0.33, so it passes; a
        // 40-character line with 2 symbols gives 0.05 and fails.
        if (symbolCount >= 2 && (double)symbolCount / trimmed.Length > 0.06)
        {
            return true;
        }

        var words = trimmed.Split([' ', '\t', ',', '(', ')', ';', '.'], StringSplitOptions.RemoveEmptyEntries);
        // Words such as "user_id" or "v2" are treated as identifiers.
        if (words.Any(word => word.Contains('_') || (word.Any(char.IsDigit) && word.Any(char.IsLetter))))
        {
            return true;
        }

        var sentenceEnd = IsSentenceEnd(trimmed);
        var upperWords = words.Count(word => word.Length >= 2 && word.All(char.IsUpper));
        // Needs two or more all-caps words of length 2 or more making up at least 40% of the
        // words; with 5 words, 2 caps gives 10 >= 10, true.
        if (upperWords >= 2 && upperWords * 5 >= words.Length * 2 && !sentenceEnd)
        {
            return true;
        }

        // "return result" passes; a 9-word line starting "If" with an upper-case letter fails the
        // six-word limit.
        return words.Length > 0
            && CodeKeywords.Contains(words[0])
            && !sentenceEnd
            && (!char.IsUpper(trimmed[0]) || words.Length <= 6);
    }

    public static bool IsCodeLikeTextExcluding(string text, IEnumerable<(int Start, int Length)> spans)
    {
        var masked = new StringBuilder(text);
        foreach (var (start, length) in spans)
        {
            // Spans past the end are clipped, but a negative start would index out of range.
            for (var index = start; index < start + length && index < masked.Length; index++)
            {
                // Masking keeps length and line positions, and 'x' is neither a code symbol nor a
                // digit, so masked text adds no code signals.
                masked[index] = 'x';
            }
        }

        // CRLF is collapsed first so it yields one line break instead of an extra empty line.
        return IsCodeLikeLines(masked.ToString().Replace("\r\n", "\n").Split('\n', '\r'));
    }

    public static bool LooksLikeSentence(Paragraph paragraph)
    {
        var text = string.Join(" ", Lines(paragraph)).Trim();
        // An empty paragraph counts as a sentence.
        return text.Length == 0 || IsSentenceEnd(text);
    }

    public static int TextLength(Paragraph paragraph)
        => Lines(paragraph).Sum(line => line.Length);

    public static bool IsBlank(Paragraph paragraph)
        => Lines(paragraph).All(line => line.Trim().Length == 0);

    private static bool IsSentenceEnd(string text)
        => text.EndsWith('.') || text.EndsWith('?') || text.EndsWith('!');

    private static List<string> Lines(Paragraph paragraph)
    {
        var current = new StringBuilder();
        var lines = new List<string>();

        // Inline kinds other than runs, line breaks and spans contribute no text.
        void Walk(InlineCollection inlines)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case Run run:
                        current.Append(run.Text);
                        break;
                    case LineBreak:
                        lines.Add(current.ToString());
                        current.Clear();
                        break;
                    case Span span:
                        Walk(span.Inlines);
                        break;
                }
            }
        }

        Walk(paragraph.Inlines);
        // Adds text after the last break and guarantees at least one line, even for an empty
        // paragraph.
        lines.Add(current.ToString());
        return lines;
    }
}
