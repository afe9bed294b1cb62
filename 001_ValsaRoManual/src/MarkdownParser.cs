/*
 * Converts a small markdown subset to HTML body markup in one pass over the lines. Each trimmed
 * line is tested in a fixed order: blank, rule, code fence, heading, blockquote, table, list item,
 * and finally paragraph text. Paragraph and nested-list state carry across lines and close when
 * another block starts. All inline text goes through MdInline, which HTML-encodes first and then
 * rebuilds only the markup it recognises. Heading ids come from ManualRenderer.Slug and are made
 * unique within the document by UniqueId.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValsaRo.Manual;

internal static class MarkdownParser
{
    public static string ToBody(string markdown)
    {
        // CRLF is normalised first, so splitting on LF leaves no stray carriage returns.
        string[] lines = markdown.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder();
        bool inPara = false;
        // Open lists, innermost last, each with its type and leading-space indent.
        var listStack = new List<(bool isOrdered, int indent)>();
        var idUsage = new Dictionary<string, int>(StringComparer.Ordinal);
        int i = 0;

        while (i < lines.Length)
        {
            string l = lines[i];
            string t = l.Trim();

            if (t.Length == 0) { CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara); i++; continue; }
            if (t is "---" or "***" or "___")
            {
                CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara); sb.Append("<hr>");
                i++; continue;
            }
            // Fence lines are kept untrimmed and encoded, with no inline formatting. An unclosed
            // fence runs to the end of the input, and the final i++ skips the closing fence.
            if (t.StartsWith("```"))
            {
                CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara);
                var code = new List<string>();
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```")) { code.Add(lines[i]); i++; }
                sb.Append("<pre><code>").Append(WebUtility.HtmlEncode(string.Join("\n", code))).Append("</code></pre>");
                i++; continue;
            }

            // A heading needs one to six '#' followed by a space, so "#Title" and "#######" fall
            // through to paragraph text.
            int hLevel = 0;
            while (hLevel < t.Length && t[hLevel] == '#') hLevel++;
            if (hLevel is >= 1 and <= 6 && hLevel < t.Length && t[hLevel] == ' ')
            {
                CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara);
                string content = t.Substring(hLevel + 1).Trim();
                sb.Append($"<h{hLevel} id=\"{UniqueId(idUsage, ManualRenderer.Slug(content))}\">").Append(MdInline(content)).Append($"</h{hLevel}>");
                i++; continue;
            }

            if (t.StartsWith(">"))
            {
                CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara);
                var quoteLines = new List<string>();
                while (i < lines.Length && lines[i].Trim().StartsWith(">"))
                {
                    string q = lines[i].Trim().Substring(1);
                    if (q.StartsWith(" ")) q = q.Substring(1);
                    quoteLines.Add(q.Trim());
                    i++;
                }
                // The loop stops on the first non-quote line; i-- and the later i++ cancel, so
                // that line is processed next. Quote lines are joined with spaces, and empty ones
                // are dropped.
                i--;
                string quote = string.Join(" ", quoteLines.Where(s => s.Length > 0).Select(MdInline));
                sb.Append("<blockquote>").Append(quote).Append("</blockquote>");
                i++; continue;
            }

            // The second collected line is treated as the separator row and skipped by MdTable.
            if (t.StartsWith("|"))
            {
                CloseLists(ref sb, listStack); ClosePara(ref sb, ref inPara);
                var tableLines = new List<string>();
                while (i < lines.Length && lines[i].Trim().StartsWith("|"))
                {
                    tableLines.Add(lines[i].Trim());
                    i++;
                }
                i--;
                MdTable(sb, tableLines);
                i++; continue;
            }

            // Indent counts only leading spaces on the untrimmed line, so tabs count as zero.
            int indent = 0;
            while (indent < lines[i].Length && lines[i][indent] == ' ') indent++;

            // "12. text" matches as an ordered item with start="12". "---" never gets here because
            // it was taken as a rule.
            bool isBullet = t.Length >= 2 && (t[0] == '*' || t[0] == '+' || t[0] == '-') && t[1] == ' ';
            var olMatch = isBullet ? null : Regex.Match(t, @"^(\d+)\.\s+(.*)$");
            if (isBullet || (olMatch?.Success == true))
            {
                ClosePara(ref sb, ref inPara);
                bool isOrdered = !isBullet;
                string content = isBullet ? t.Substring(2) : olMatch!.Groups[2].Value;

                // Trace: "- a" (indent 0) opens <ul><li>a. "  - b" (indent 2) nests a new
                // <ul><li>b inside a's item. "- c" (indent 0) closes the inner list, then
                // continues with </li><li>c.
                while (listStack.Count > 0 && indent < listStack[^1].indent)
                {
                    sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
                    listStack.RemoveAt(listStack.Count - 1);
                }
                if (listStack.Count > 0 && indent == listStack[^1].indent && isOrdered == listStack[^1].isOrdered)
                {
                    sb.Append("</li><li>");
                }
                else
                {
                    // At the same indent but of a different type, the current list is closed and a
                    // new one of the other type starts at that level.
                    if (listStack.Count > 0 && indent == listStack[^1].indent)
                    {
                        sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
                        listStack.RemoveAt(listStack.Count - 1);
                    }
                    sb.Append(isOrdered ? "<ol start=\"" + olMatch!.Groups[1].Value + "\">" : "<ul>");
                    listStack.Add((isOrdered, indent));
                    sb.Append("<li>");
                }
                sb.Append(MdInline(content));
                i++; continue;
            }

            // Consecutive text lines join with one space into a single <p>. Text directly after a
            // list item closes the list.
            CloseLists(ref sb, listStack);
            if (!inPara) { sb.Append("<p>"); inPara = true; }
            else sb.Append(' ');
            sb.Append(MdInline(t));
            i++;
        }

        CloseLists(ref sb, listStack);
        ClosePara(ref sb, ref inPara);
        return sb.ToString();
    }

    /// <summary>
    /// Repeats get a count suffix, so "Setup" three times gives setup, setup-1, setup-2. An empty
    /// slug is returned unchanged.
    /// </summary>
    private static string UniqueId(Dictionary<string, int> usage, string slug)
    {
        if (slug.Length == 0) return slug;
        if (!usage.TryGetValue(slug, out int count))
        {
            usage[slug] = 1;
            return slug;
        }
        usage[slug] = count + 1;
        return slug + "-" + count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Row 0 is the header, row 1 is skipped as the separator, and the rest are body rows. Cell
    /// counts are not evened out.
    /// </summary>
    private static void MdTable(StringBuilder sb, List<string> raw)
    {
        if (raw.Count < 2) return;
        sb.Append("<table><thead><tr>");
        foreach (string cell in MdCells(raw[0])) sb.Append("<th>").Append(MdInline(cell)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        for (int r = 2; r < raw.Count; r++)
        {
            sb.Append("<tr>");
            foreach (string cell in MdCells(raw[r])) sb.Append("<td>").Append(MdInline(cell)).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// Strips one outer pipe at each end, unless the trailing one is escaped, then splits on
    /// unescaped pipes. "| a | b\|c |" gives ["a", "b|c"].
    /// </summary>
    private static List<string> MdCells(string row)
    {
        string work = row.Trim();
        if (work.StartsWith("|")) work = work.Substring(1);
        if (work.EndsWith("|") && !work.EndsWith("\\|")) work = work.Substring(0, work.Length - 1);
        var cells = new List<string>();
        var cur = new StringBuilder();
        int i = 0;
        while (i < work.Length)
        {
            if (work[i] == '\\' && i + 1 < work.Length && work[i + 1] == '|')
            {
                cur.Append('|');  // GFM escaped pipe: emit literal pipe inside the cell
                i++;
            }
            else if (work[i] == '|')
            {
                cells.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else
                cur.Append(work[i]);
            i++;
        }
        cells.Add(cur.ToString().Trim());
        return cells;
    }

    private static readonly string[] SafeInlineTags = { "small", "sub", "sup", "em", "strong", "b", "i", "u", "kbd", "mark" };

    /// <summary>
    /// Steps run in order. Encode the text, then hide code spans and escaped punctuation behind
    /// control-character placeholders so later regexes skip them. Apply emphasis, images, links and
    /// whitelisted tags, then restore the escapes and finally the code spans.
    /// </summary>
    private static string MdInline(string s)
    {
        string encoded = WebUtility.HtmlEncode(s);
        var codes = new List<string>();
        encoded = Regex.Replace(encoded, @"`(.+?)`", m => { codes.Add(m.Groups[1].Value); return "\u0001" + (codes.Count - 1) + "\u0001"; });

        encoded = Regex.Replace(encoded, @"\\(.)", m =>
        {
            string ch = m.Groups[1].Value;
            return "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Contains(ch[0]) ? "\u0002" + ((int)ch[0]) + "\u0002" : m.Value;
        });

        // Longest marker first; running the single-asterisk rule first would turn "**x**" into
        // "<em>*x</em>*".
        encoded = Regex.Replace(encoded, @"\*\*\*(.+?)\*\*\*", "<strong><em>$1</em></strong>");
        encoded = Regex.Replace(encoded, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        encoded = Regex.Replace(encoded, @"\*(.+?)\*", "<em>$1</em>");

        // Images run before links so the link rule cannot consume "[alt](src)" and leave a stray
        // "!".
        encoded = Regex.Replace(encoded, @"!\[([^\]]*)\]\(([^)]+)\)", m => "<img src=\"" + m.Groups[2].Value + "\" alt=\"" + m.Groups[1].Value + "\" style=\"max-width:100%;\">");

        encoded = Regex.Replace(encoded, @"\[([^\]]+)\]\(([^)]+)\)", m =>
        {
            string text = m.Groups[1].Value;
            string href = m.Groups[2].Value;
            // In-page "#" links stay in the page, and every other link opens a new tab.
            string target = href.StartsWith("#") ? "" : " target=\"_blank\"";
            return "<a href=\"" + href + "\"" + target + ">" + text + "</a>";
        });

        // Only the exact attribute-free forms of the whitelisted tags and of br are decoded back
        // into markup.
        encoded = RestoreInlineTags(encoded);

        encoded = Regex.Replace(encoded, "\u0002(\\d+)\u0002", m => ((char)int.Parse(m.Groups[1].Value)).ToString());

        encoded = Regex.Replace(encoded, "\u0001(\\d+)\u0001", m =>
        {
            string code = codes[int.Parse(m.Groups[1].Value)];
            if (code.StartsWith("http://") || code.StartsWith("https://"))
                return "<a href=\"" + code + "\" target=\"_blank\"><code>" + code + "</code></a>";
            return "<code>" + code + "</code>";
        });

        return encoded;
    }

    private static string RestoreInlineTags(string s)
    {
        foreach (string tag in SafeInlineTags)
        {
            s = s.Replace("&lt;" + tag + "&gt;", "<" + tag + ">");
            s = s.Replace("&lt;/" + tag + "&gt;", "</" + tag + ">");
        }
        return s.Replace("&lt;br&gt;", "<br>").Replace("&lt;br/&gt;", "<br>").Replace("&lt;br /&gt;", "<br>");
    }

    /// <summary>
    /// Closes every open list, innermost first, ending each current item too.
    /// </summary>
    private static void CloseLists(ref StringBuilder sb, List<(bool isOrdered, int indent)> listStack)
    {
        while (listStack.Count > 0)
        {
            sb.Append(listStack[^1].isOrdered ? "</li></ol>" : "</li></ul>");
            listStack.RemoveAt(listStack.Count - 1);
        }
    }

    private static void ClosePara(ref StringBuilder sb, ref bool inPara)
    {
        if (inPara)
        {
            sb.Append("</p>");
            inPara = false;
        }
    }
}
