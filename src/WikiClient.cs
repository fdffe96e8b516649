/*
 * Fetches search hits and articles from a MediaWiki API as Unity coroutines and turns the JSON
 * into WikiHit and WikiPage objects. Search and GetPage build query URLs and run them through Get,
 * which sends the request, parses the body with MiniJson and calls either the success or the error
 * callback. GetPage first builds sections from the plain-text extract by splitting on ==heading==
 * lines, then matches the API's link list against each section's text. It hands the page to the
 * caller at once, then runs a parse request whose HTML sets the infobox and can replace the
 * sections on that same object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimIngameWiki
{
    public class WikiHit
    {
        public string Title;
        public string Summary;   // plain-text extract (may be empty)
        public string ThumbUrl;
        public int Index;        // search order, used as a stable sort key
    }

    public class WikiSection
    {
        public string Heading;                                   // null for the intro
        public int Level;                                        // 1..6 from ==…==, 0 intro
        public string Text;                                      // cleaned plain text
        public List<string> Links = new List<string>();          // in-article wiki links
        public List<string> Images = new List<string>();          // image URLs displayed in this section
        // One table = rows → cells → lines.
        public List<List<List<string>>> Tables = new List<List<List<string>>>();
    }

    public class WikiPage
    {
        public string Title;
        public string ImageUrl;
        public Infobox Info;
        public List<WikiSection> Sections = new List<WikiSection>();
        public List<string> Links = new List<string>();          // all in-article links (API order)
    }

    public static class WikiClient
    {
        public const string BaseUrl = "https://valheim.weirdgloop.org";
        private const string Api = BaseUrl + "/api.php";
        /// <summary>
        /// Group 1 is the run of opening equals signs, and its length becomes the level. Group 2 is
        /// the trimmed heading text. So "== Crafting ==" gives level 2 and heading "Crafting". The
        /// closing run is not checked against the opening one.
        /// </summary>
        private static readonly Regex HeadingRx = new Regex(@"^(=+)\s*(.*?)\s*=+\s*$");

        public static string PageUrl(string title)
        {
            // Spaces become underscores before escaping, so "Bronze axe" yields BaseUrl +
            // "/w/Bronze_axe".
            return BaseUrl + "/w/" + UnityWebRequest.EscapeURL(title.Replace(' ', '_'));
        }

        // ---- networking ----

        private static IEnumerator Get(string url, Action<object> done, Action<string> error)
        {
            // The using block disposes the request only after the coroutine has resumed past the
            // send and reported its result.
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 15;
                req.SetRequestHeader("User-Agent", "ValheimIngameWiki/0.1 (BepInEx mod)");
                yield return req.SendWebRequest();

                // Any non-success result, such as a connection failure or an HTTP error status,
                // goes to error, and done is not called.
                if (req.result != UnityWebRequest.Result.Success) { error(req.error); yield break; }

                var json = MiniJson.Parse(req.downloadHandler.text);
                if (json == null) { error("Invalid response"); yield break; }
                done(json);
            }
        }

        // ---- public API ----

        public static IEnumerator Search(string query, Action<List<WikiHit>> done, Action<string> error)
        {
            // The search generator returns up to 12 main-namespace pages, each with a plain-text
            // intro extract cut to 140 characters and a 64-pixel thumbnail.
            var url = Api + "?action=query&format=json" +
                      "&generator=search&gsrlimit=12&gsrnamespace=0" +
                      "&prop=extracts|pageimages&exintro=1&explaintext=1&exlimit=max&exchars=140" +
                      "&piprop=thumbnail&pithumbsize=64&pilimit=max" +
                      "&gsrsearch=" + UnityWebRequest.EscapeURL(query);

            // The enumerator from Get is returned as it is, so the request only runs when the
            // caller starts it as a coroutine.
            return Get(url, json =>
            {
                var hits = new List<WikiHit>();
                // The pages object is keyed by page id, so the hits are ordered afterwards by the
                // index the search generator supplies.
                var pages = MiniJson.Obj(MiniJson.Obj(json, "query"), "pages");
                if (pages != null)
                {
                    foreach (var kv in pages)
                    {
                        hits.Add(new WikiHit
                        {
                            Title   = MiniJson.Str(kv.Value, "title"),
                            Summary = (MiniJson.Str(kv.Value, "extract") ?? "").Replace('\n', ' ').Trim(),
                            ThumbUrl = MiniJson.Str(MiniJson.Obj(kv.Value, "thumbnail"), "source"),
                            Index = (int)MiniJson.Num(kv.Value, "index"),
                        });
                    }
                }
                // Entries without a title are dropped before sorting, so done receives an empty
                // list when nothing usable came back.
                hits.RemoveAll(h => h.Title == null);
                hits.Sort((a, b) => a.Index.CompareTo(b.Index));
                done(hits);
            }, error);
        }

        public static IEnumerator GetPage(string title, Action<WikiPage> done, Action<string> error)
        {
            // With redirects=1, the title in the response can differ from the one requested, and
            // that returned title is used for the parse request.
            var url = Api + "?action=query&format=json&redirects=1" +
                      "&prop=extracts|pageimages|links&explaintext=1" + // plain-text extract only (infobox/sections come from the parse below)
                      "&piprop=thumbnail&pithumbsize=300&pllimit=max&plnamespace=0" +
                      "&titles=" + UnityWebRequest.EscapeURL(title);

            // The lambdas capture these two variables, because Get reports only through callbacks;
            // they are read once the nested yield has finished.
            WikiPage page = null;
            string err = null;

            yield return Get(url, json =>
            {
                var pages = MiniJson.Obj(MiniJson.Obj(json, "query"), "pages");
                if (pages != null)
                {
                    foreach (var kv in pages)
                    {
                        page = new WikiPage
                        {
                            Title    = MiniJson.Str(kv.Value, "title") ?? title,
                            ImageUrl = MiniJson.Str(MiniJson.Obj(kv.Value, "thumbnail"), "source"),
                        };
                        var text = MiniJson.Str(kv.Value, "extract") ?? "";
                        ParseSections(text, page);

                        var links = MiniJson.List(kv.Value, "links");
                        if (links != null)
                            foreach (var l in links) { var t = MiniJson.Str(l, "title"); if (t != null) page.Links.Add(t); }
                        AssignLinks(page);

                        if (page.Sections.Count == 0)
                            page.Sections.Add(new WikiSection { Text = "(This page has no text.)" });
                        // Only the first entry of the pages object is used.
                        break;
                    }
                }
                // A missing or empty pages object is reported as "Page not found".
                if (page == null) err = "Page not found";
            }, e => err = e);

            if (err != null) { error(err); yield break; }

            // The plain-text extract has no tables or infobox, so the rendered HTML is loaded afterwards and
            // the infobox and sections are taken from it. A failed request is ignored; the extract-based page stays.
            done(page);     // show the result immediately; the rendered page loads afterwards
            var rendUrl = Api + "?action=parse&format=json&redirects=1&prop=text" +
                          "&disablelimitreport=1&disableeditsection=1" +
                          "&page=" + UnityWebRequest.EscapeURL(page.Title);
            yield return Get(rendUrl, json =>
            {
                var html = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(json, "parse"), "text"), "*");
                // This writes into the object already passed to done, so the caller's reference
                // gains the infobox and sections later without any second callback.
                page.Info = HtmlInfobox.Parse(html, page.Title);
                var parsed = HtmlInfobox.ParseSections(html);
                // If parsing yields null or no sections, the sections built from the extract are
                // kept.
                if (parsed != null && parsed.Count > 0) page.Sections = parsed;
            }, e => { });
        }

        // ---- cross-linking ----

        // Record every in-article link mentioned (case-insensitively, on a word boundary) in a section's text —
        // keeping the canonical casing from the API's link list.
        private static void AssignLinks(WikiPage page)
        {
            foreach (var sec in page.Sections)
            {
                // A null heading concatenates as empty, so the intro section is matched on its
                // text alone.
                var txt = sec.Heading + " " + sec.Text;
                foreach (var link in page.Links)
                {
                    // Self-links and links already recorded for the section are skipped.
                    if (link == page.Title || sec.Links.Contains(link)) continue;
                    // Lookarounds are used instead of \b, so links that begin or end with a
                    // non-word character still match. For example, the link "Iron" matches "iron
                    // ore" but not "Ironwood".
                    if (Regex.IsMatch(txt, @"(?<![\w])" + Regex.Escape(link) + @"(?![\w])", RegexOptions.IgnoreCase))
                        sec.Links.Add(link);
                }
            }
        }

        // ---- parsing ----

        private static void ParseSections(string text, WikiPage page)
        {
            // The first section collects the intro, with a null heading and level 0.
            var cur = new WikiSection();
            var body = new System.Text.StringBuilder();
            Action flush = () =>
            {
                // Runs of three or more newlines collapse to a single blank line. An empty intro
                // is dropped, but a headed section is kept even when its body is empty.
                cur.Text = Regex.Replace(body.ToString().Trim(), "\n{3,}", "\n\n");
                if (cur.Heading != null || cur.Text.Length > 0) page.Sections.Add(cur);
                // The builder is cleared so the next section starts with an empty body.
                body.Length = 0;
            };

            foreach (var raw in text.Split('\n'))
            {
                var m = HeadingRx.Match(raw);
                if (m.Success)
                {
                    flush();
                    cur = new WikiSection { Heading = m.Groups[2].Value, Level = m.Groups[1].Length };
                }
                else body.AppendLine(raw);
            }
            // This final flush stores the last section, which no later heading would close.
            flush();
        }

        public static IEnumerator GetTexture(string url, Action<Texture2D> done)
        {
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // On failure done is never called, so the caller gets no signal and keeps whatever
                // it showed before.
                if (req.result == UnityWebRequest.Result.Success)
                    done(DownloadHandlerTexture.GetContent(req));
            }
        }
    }
}
