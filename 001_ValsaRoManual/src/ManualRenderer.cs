/*
 * Turns markdown manual text into one self-contained HTML page. MarkdownParser.ToBody produces the
 * body markup. Page wraps it with a stylesheet built from a ManualTheme, an optional
 * back-to-contents button and an inline scrolling script. Theme values are pasted straight into
 * the CSS and script, so each page carries its own styling. Slug builds the heading ids that
 * in-page "#" links and the script depend on, and NotFoundPage reuses the same wrapper so a
 * missing file still gets a themed page.
 */
using System.Net;
using System.Globalization;

namespace ValsaRo.Manual;

public static class ManualRenderer
{
    public static string ToHtml(string markdown, string pageTitle, ManualTheme? theme = null)
    {
        // A null theme falls back to the shared ManualTheme.Dark instance, so callers may omit it.
        theme ??= ManualTheme.Dark;
        return Page(pageTitle, Body(markdown), theme);
    }

    public static string NotFoundPage(string manualName, string pageTitle, ManualTheme? theme = null)
    {
        theme ??= ManualTheme.Dark;
        // Only the title and the file name vary here, and both are HTML-encoded before being
        // placed in markup.
        string body = "<h1>" + WebUtility.HtmlEncode(pageTitle) + "</h1>"
                    + "<p>The manual file <code>" + WebUtility.HtmlEncode(manualName)
                    + "</code> was not found next to the application.</p>";
        return Page(pageTitle, body, theme);
    }

    private static string Body(string markdown) => MarkdownParser.ToBody(markdown);

    /// <summary>
    /// Keeps letters, digits and underscores, lowercased invariantly, and collapses each run of
    /// spaces and hyphens into one hyphen. Every other character is dropped without ending a run,
    /// so "Getting Started - Part 2!" becomes "getting-started-part-2". A title with no letters or
    /// digits yields "".
    /// </summary>
    public static string Slug(string title)
    {
        var sb = new System.Text.StringBuilder(title.Length);
        bool pendingDash = false;
        string lower = title.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char c = lower[i];
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                sb.Append(c);
                pendingDash = false;
            }
            else if (c == ' ' || c == '-')
            {
                // The length check stops a leading hyphen, and pendingDash stops doubled ones.
                if (!pendingDash && sb.Length > 0) sb.Append('-');
                pendingDash = true;
            }
        }
        // Removes the trailing hyphen left by input such as "Intro " → "intro-" → "intro".
        return sb.ToString().Trim('-');
    }

    private static string Page(string title, string content, ManualTheme theme)
    {
        var t = theme;
        string css =
            "body{background:" + t.Background + ";color:" + t.Foreground + ";font-family:" + t.FontFamily + ";margin:0;padding:24px;line-height:1.5;}"
            + t.HeadingCss()
            + "hr{border:0;border-top:1px solid " + t.Border + ";margin:18px 0;}"
            + "table{border-collapse:collapse;width:100%;margin:8px 0 18px;}"
            + "th,td{border:1px solid " + t.Border + ";padding:6px 10px;text-align:left;vertical-align:top;font-size:13px;}"
            + "th{background:" + t.PanelBackground + ";color:" + t.Muted + ";}"
            + "tr:nth-child(even) td{background:" + t.PanelAlternate + ";}"
            + "code{background:" + t.PanelBackground + ";color:" + t.CodeForeground + ";padding:1px 5px;border-radius:3px;font-family:" + t.CodeFontFamily + ";font-size:12px;word-break:break-all;}"
            + "pre{background:" + t.PanelBackground + ";border:1px solid " + t.Border + ";border-radius:6px;padding:10px 14px;margin:10px 0;overflow-x:auto;}"
            + "pre code{display:block;background:none;color:" + t.CodeForeground + ";padding:0;border-radius:0;font-size:12.5px;line-height:1.55;white-space:pre;word-break:normal;}"
            + "a{color:" + t.Accent + ";text-decoration:none;}a:visited{color:" + t.Accent + ";}a:hover{text-decoration:underline;}a:hover code{text-decoration:underline;}"
            + "ul,ol{margin:0 0 10px;}li{margin:0 0 2px 0;}ol{padding-left:24px;}ul{padding-left:28px;}"
            + "strong{color:" + t.StrongForeground + ";}"
            + "small{font-size:0.82em;color:" + t.Muted + ";}"
            + "img{max-width:100%;height:auto;}"
            + "blockquote{margin:10px 0;padding:8px 14px;border-left:3px solid " + t.Accent + ";background:" + t.QuoteBackground + ";color:" + t.QuoteForeground + ";border-radius:0 4px 4px 0;}"
            + "blockquote p{margin:0;}blockquote p+p{margin-top:6px;}"
            + "html{scroll-behavior:auto;}"
            + ".toctop{position:fixed;right:18px;bottom:25vh;width:42px;height:42px;border-radius:50%;"
            + "background:" + t.PanelBackground + ";cursor:pointer;border:1px solid " + t.Border + ";display:flex;align-items:center;justify-content:center;opacity:0.85;text-decoration:none;}"
            + ".toctop:hover{opacity:1;background:" + t.Border + ";}";

        // The script goes after the content and the button, so the elements it looks up by id
        // already exist when it runs.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<meta name=\"color-scheme\" content=\"dark\"><title>" + WebUtility.HtmlEncode(title) + "</title>"
                + "<style>" + css + "</style></head>"
                + "<body>" + content + (t.ShowTocButton ? TocButton(t) : "") + Script(t) + "</body></html>";
    }

    /// <summary>
    /// The "tocTop" id is how the script finds this link. Its bare "#" href is ignored by the
    /// generic anchor handler, which needs at least two characters, so the button's own listener
    /// handles it.
    /// </summary>
    private static string TocButton(ManualTheme t) =>
        "<a href=\"#\" class=\"toctop\" id=\"tocTop\" title=\"Back to Table of Contents (or top)\" aria-label=\"Back to Table of Contents or top\">"
        + "<svg width=\"20\" height=\"20\" viewBox=\"0 0 20 20\"><path d=\"M10,4 L16,11 L12.5,11 L12.5,16 L7.5,16 L7.5,11 L4,11 Z\" fill=\"" + t.Accent + "\"/></svg></a>";

    /// <summary>
    /// Numbers are formatted invariantly so the JavaScript never gets a locale decimal comma. goTo
    /// clamps the target to the scrollable range and jumps at once under reduced motion, with
    /// DUR&lt;=0, or for moves under 2px. Otherwise it eases in and out (p=0.25 → 0.125, p=0.75 →
    /// 0.875), and a timer at DUR+120 ms forces the final position if the frames stop early. goToEl
    /// subtracts OFF. The TOC target is the element with id "table-of-contents", else the first
    /// h1–h4, p or strong whose text is exactly "table of contents", else the top.
    /// </summary>
    private static string Script(ManualTheme t) =>
        "<script>" +
        "(function(){" +
        "var DUR=" + t.ScrollDurationMs.ToString(CultureInfo.InvariantCulture) + ",OFF=" + t.ScrollOffsetPx.ToString(CultureInfo.InvariantCulture) + ";" +
        "var reduce=window.matchMedia&&window.matchMedia('(prefers-reduced-motion: reduce)').matches;" +
        "function goTo(y){y=Math.max(0,Math.min(y,document.documentElement.scrollHeight-window.innerHeight));" +
        "var from=window.pageYOffset,d=y-from,t0=null;" +
        "if(reduce||DUR<=0||Math.abs(d)<2){window.scrollTo(0,y);return;}" +
        "var done=false;" +
        "function step(ts){if(t0===null)t0=ts;var p=Math.min(1,(ts-t0)/DUR);" +
        "var e=p<0.5?2*p*p:1-Math.pow(-2*p+2,2)/2;window.scrollTo(0,from+d*e);" +
        "if(p<1){requestAnimationFrame(step);}else{done=true;}}requestAnimationFrame(step);" +
        "setTimeout(function(){if(!done)window.scrollTo(0,y);},DUR+120);}" +
        "function goToEl(el){goTo(el.getBoundingClientRect().top+window.pageYOffset-OFF);}" +
        "document.addEventListener('click',function(e){" +
        "var a=e.target&&e.target.closest?e.target.closest('a'):null;if(!a)return;" +
        "var h=a.getAttribute('href');if(!h||h.charAt(0)!=='#'||h.length<2)return;" +
        "var el=document.getElementById(h.substring(1));if(!el)return;" +
        "e.preventDefault();goToEl(el);if(history.replaceState)history.replaceState(null,'',h);});" +
        "var t=document.getElementById('table-of-contents');" +
        "if(!t){var els=document.querySelectorAll('h1,h2,h3,h4,p,strong');" +
        "for(var i=0;i<els.length;i++){if((els[i].textContent||'').trim().toLowerCase()==='table of contents'){t=els[i];break;}}}" +
        "var b=document.getElementById('tocTop');" +
        "if(b){b.addEventListener('click',function(e){e.preventDefault();" +
        "if(t){goToEl(t);}else{goTo(0);}});}" +
        "})();" +
        "</script>";
}
