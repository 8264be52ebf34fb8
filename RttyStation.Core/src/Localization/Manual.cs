/*
 * Builds a standalone HTML user manual for a chosen language. Three embedded HTML bodies are read
 * once, when the class is first used. The requested body, or English, gets a generated macro-tag
 * table spliced into its placeholder, and the result is wrapped in a page with a localized title,
 * a header and CSS that adapts to dark mode and printing. SectionCount reports how many h2
 * headings a language's body has.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Localization
{
    /// <summary>HTML user manual, built per language.</summary>
    public static class Manual
    {
        /// <summary>
        /// Filled by the static initializer, so a missing resource makes Get throw, and that
        /// surfaces as a TypeInitializationException on the first use of Manual.
        /// </summary>
        static readonly Dictionary<string, string> Bodies = new()
        {
            ["en"] = Get("RttyStation_11m.Core.Resources.Help.Manual_en.html"),
            ["it"] = Get("RttyStation_11m.Core.Resources.Help.Manual_it.html"),
            ["es"] = Get("RttyStation_11m.Core.Resources.Help.Manual_es.html"),
        };

        /// <summary>
        /// Reads the whole named resource as UTF-8 text; both the stream and the reader are
        /// disposed on return.
        /// </summary>
        static string Get(string name)
        {
            Assembly a = typeof(Manual).Assembly;
            using System.IO.Stream s = a.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Missing resource " + name);
            using System.IO.StreamReader r = new(s, Encoding.UTF8);
            return r.ReadToEnd();
        }

        static string MacroTagTable(string language)
        {
            // A language not in Strings.Languages gives -1, which is clamped to 0 so the first
            // description column is used.
            int li = Math.Max(0, Array.IndexOf(Strings.Languages, language));
            StringBuilder b = new("<table>");
            // Groups are emitted in the fixed order Mine, His, Special, each under a header row
            // whose text is looked up by key.
            foreach ((MacroTagGroup group, string key) in new[] { (MacroTagGroup.Mine, "MacroTagsMine"), (MacroTagGroup.His, "MacroTagsHis"), (MacroTagGroup.Special, "MacroTagsSpecial") })
            {
                b.Append("<tr><th colspan=\"2\">").Append(WebUtility.HtmlEncode(Strings.Get(key, language))).Append("</th></tr>");
                // The description index is clamped to the tag's last entry, so with li 2 and only
                // two descriptions, index 1 is shown.
                foreach (MacroTag t in MacroTags.All.Where(x => x.Group == group))
                    b.Append("<tr><td><code>").Append(WebUtility.HtmlEncode(t.Token)).Append("</code></td><td>")
                     .Append(WebUtility.HtmlEncode(t.Descriptions[Math.Min(li, t.Descriptions.Length - 1)])).Append("</td></tr>");
            }
            return b.Append("</table>").ToString();
        }

        public static string BuildHtml(string language, string version)
        {
            // An unknown language falls back to the English body, while the lang attribute and the
            // labels still use the requested language.
            if (!Bodies.TryGetValue(language, out string? body)) body = Bodies["en"];
            // Every placeholder occurrence is replaced; a body without one is left unchanged.
            body = body.Replace("{{MACROTAGS}}", MacroTagTable(language));
            string title = Strings.Get("ManualTitle", language);
            string ver = Strings.Get("VersionLabel", language);
            string site = WebUtility.HtmlEncode("https://www.station.example");
            // The $$ raw string keeps single CSS braces literal, and only double braces
            // interpolate.
            return $$"""
<!DOCTYPE html>
<html lang="{{language}}">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{"RttyStation"}} - {{WebUtility.HtmlEncode(title)}}</title>
<style>
  :root { --bg:#f6f8fb; --card:#ffffff; --text:#1d2330; --muted:#5f6879; --accent:#0a6ed1; --border:#d0d7e1; --code:#eef2f7; }
  @media (prefers-color-scheme: dark) {
    :root { --bg:#14161b; --card:#1d2028; --text:#e6e8ee; --muted:#98a0b1; --accent:#4fb8f0; --border:#313644; --code:#252933; }
  }
  body { margin:0; background:var(--bg); color:var(--text); font:16px/1.55 "Segoe UI", system-ui, sans-serif; }
  main { max-width:860px; margin:0 auto; padding:28px 22px 48px; }
  header { background:var(--card); border:1px solid var(--border); border-radius:12px; padding:20px 24px; margin-bottom:22px; }
  h1 { margin:0; font-size:30px; }
  .sub { color:var(--muted); margin:6px 0 0; }
  section { background:var(--card); border:1px solid var(--border); border-radius:12px; padding:6px 24px 14px; margin-bottom:16px; }
  h2 { color:var(--accent); font-size:20px; margin:16px 0 8px; }
  h3 { font-size:17px; margin:16px 0 6px; }
  li { margin:4px 0; }
  table { border-collapse:collapse; width:100%; margin:8px 0 6px; font-size:15px; }
  th, td { border:1px solid var(--border); padding:6px 9px; text-align:left; vertical-align:top; }
  th { background:var(--code); }
  code { background:var(--code); padding:1px 5px; border-radius:4px; font-family:"Cascadia Mono", Consolas, monospace; font-size:14px; }
  a { color:var(--accent); }
  @media print { body { background:#fff; } section, header { border:none; } }
</style>
</head>
<body>
<main>
<header>
  <h1>{{"RttyStation"}}</h1>
  <p class="sub">{{WebUtility.HtmlEncode(title)}} &middot; {{WebUtility.HtmlEncode(ver)}} {{WebUtility.HtmlEncode(version)}} &middot; {{"N0CALL"}} &middot; <a href="{{site}}">{{site}}</a></p>
</header>
{{body}}
</main>
</body>
</html>
""";
        }

        public static int SectionCount(string language)
        {
            // Unlike BuildHtml, there is no English fallback here, so an unknown language gives 0.
            if (!Bodies.TryGetValue(language, out string? body)) return 0;
            return CountOf(body, "<h2>");
        }

        static int CountOf(string text, string token)
        {
            int count = 0, i = 0;
            // The ordinal search skips past each match, so "<h2>a<h2>b" counts 2, and a tag
            // written with attributes or in capitals is not counted.
            while ((i = text.IndexOf(token, i, StringComparison.Ordinal)) >= 0) { count++; i += token.Length; }
            return count;
        }
    }
}
