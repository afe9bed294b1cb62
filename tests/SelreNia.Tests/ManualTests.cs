/*
 * Checks that ManualRenderer turns Markdown into a complete HTML page under the given title, and
 * that it builds a page naming a missing manual file. Raw markup in the text, the title and the
 * file name all come out HTML-escaped.
 */
using ValsaRo.Manual;

namespace SelreNia.Tests;

public class ManualTests
{
    [Fact]
    public void ToHtml_RendersAMarkdownPage()
    {
        var html = ManualRenderer.ToHtml("# Setup\n\n## Setup\nUse **Save** and `F5` <script>x</script>\n\n- a\n- b\n\n| A | B |\n|---|---|\n| 1 | 2\\|3 |\n\n```\n<tag>\n```\n[Top](#setup)", "Manual <1>");

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<title>Manual &lt;1&gt;</title>", html);
        // Both headings read "Setup", so the second one gets the id "setup-1" and the "#setup"
        // link points at the first.
        Assert.Contains("<h1 id=\"setup\">Setup</h1><h2 id=\"setup-1\">Setup</h2>", html);
        Assert.Contains("<p>Use <strong>Save</strong> and <code>F5</code> &lt;script&gt;x&lt;/script&gt;</p>", html);
        Assert.Contains("<ul><li>a</li><li>b</li></ul>", html);
        Assert.Contains("<tr><td>1</td><td>2|3</td></tr>", html);
        Assert.Contains("<pre><code>&lt;tag&gt;</code></pre><p><a href=\"#setup\">Top</a></p>", html);
    }

    [Fact]
    public void NotFoundPage_NamesTheMissingFile()
    {
        var html = ManualRenderer.NotFoundPage("a<b>.md", "Help & more");
        Assert.Contains("<title>Help &amp; more</title>", html);
        Assert.Contains("<h1>Help &amp; more</h1><p>The manual file <code>a&lt;b&gt;.md</code> was not found", html);
    }
}
