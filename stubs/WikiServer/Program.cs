// Stand-in for the Valheim wiki (a MediaWiki site): its api.php, answering the three requests WikiClient makes,
// and its images, on 127.0.0.1. Every answer is computed from the sample articles in articles/, kept as the
// rendered HTML that action=parse returns; every image is the one blank placeholder.png.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace WikiServer
{
    /// <summary>
    /// Serves wiki answers over HTTP on the loopback address. Load reads the embedded HTML articles
    /// once into the shared articles list. Start's listener thread passes each request to Answer on
    /// the thread pool, and Answer turns /api.php queries into JSON through Api and Page, gives
    /// image paths one PNG, and gives anything else a 404.
    /// </summary>
    public static class Server
    {
        // The wiki answers with its own addresses.
        private const string Origin = "https://valheim.weirdgloop.org";

        private class Article
        {
            public int Id;
            public string Title, Html, Text, Image;
            public HashSet<string> Words;
        }

        private static readonly List<Article> articles = Load();
        private static readonly byte[] placeholder = Resource("placeholder.png");

        public static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("Wiki replacement on http://127.0.0.1:" + port + "/api.php");
            Thread.Sleep(Timeout.Infinite);
        }

        public static int Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
                }
            }) { IsBackground = true }.Start();
            return port;
        }

        private static byte[] Resource(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        // Page ids follow the file names' order.
        private static List<Article> Load()
        {
            var list = new List<Article>();
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.EndsWith(".html")).OrderBy(n => n))
            {
                var a = new Article { Id = list.Count + 1, Title = name.Replace(".html", "").Replace('_', ' ') };
                a.Html = Encoding.UTF8.GetString(Resource(name));
                a.Text = PlainText(a.Html);
                a.Words = Words(a.Title + " " + a.Text);
                Match img = Regex.Match(a.Html, "<img [^>]*src=\"([^\"]+)\"");
                string src = img.Groups[1].Value;
                if (img.Success) a.Image = src.StartsWith("//") ? "https:" + src : src.StartsWith("/") ? Origin + src : src;
                list.Add(a);
            }
            return list;
        }

        private static HashSet<string> Words(string text)
        {
            return new HashSet<string>(Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value));
        }

        // The plain-text extract, as the wiki's TextExtracts makes it: headings as "== X ==" lines, paragraphs and
        // list items as lines; tables, divs (infobox, tabber, navbox), figures and edit links are left out.
        private static string PlainText(string html)
        {
            var sb = new StringBuilder();
            var dropped = new Stack<bool>();        // for each open element, whether it is left out
            int inDropped = 0;
            foreach (Match m in Regex.Matches(html, @"<(/?)(\w+)([^>]*)>|[^<]+"))
            {
                string tag = m.Groups[2].Value;
                bool heading = Regex.IsMatch(tag, "^h[1-6]$");
                if (!m.Groups[2].Success) { if (inDropped == 0) sb.Append(Regex.Replace(WebUtility.HtmlDecode(m.Value), @"\s+", " ")); }
                else if (tag == "img" || tag == "br") continue;
                else if (m.Groups[1].Length == 0)
                {
                    bool drop = tag == "table" || tag == "figure" || tag == "sup" || m.Groups[3].Value.Contains("mw-editsection") ||
                                tag == "div" && !m.Groups[3].Value.Contains("mw-parser-output");
                    dropped.Push(drop);
                    if (drop) inDropped++;
                    if (inDropped == 0 && heading) sb.Append("\n" + new string('=', tag[1] - '0') + " ");
                }
                else
                {
                    if (dropped.Pop()) inDropped--;
                    if (inDropped == 0 && heading) sb.Append(" " + new string('=', tag[1] - '0') + "\n");
                    else if (inDropped == 0 && (tag == "p" || tag == "li")) sb.Append('\n');
                }
            }
            return string.Join("\n", sb.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
        }

        private static Article Find(string title)
        {
            title = (title ?? "").Replace('_', ' ').Trim();
            if (title.Length > 0) title = char.ToUpperInvariant(title[0]) + title.Substring(1);
            return articles.FirstOrDefault(a => a.Title == title);
        }

        // ---- the API ----

        private static void Answer(HttpListenerContext ctx)
        {
            Uri url = ctx.Request.Url;
            Console.WriteLine("GET " + WebUtility.UrlDecode(url.PathAndQuery));
            byte[] body = new byte[0];
            if (url.AbsolutePath.StartsWith("/images/"))
            {
                ctx.Response.ContentType = "image/png";
                body = placeholder;
            }
            else if (url.AbsolutePath == "/api.php")
            {
                ctx.Response.ContentType = "application/json";
                body = JsonSerializer.SerializeToUtf8Bytes(Api(HttpUtility.ParseQueryString(url.Query)));
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private static object Api(NameValueCollection q)
        {
            if (q["action"] == "parse")
            {
                Article a = Find(q["page"]);
                if (a == null) return new { error = new { code = "missingtitle", info = "The page you specified doesn't exist." } };
                return new { parse = new { title = a.Title, pageid = a.Id, text = new Dictionary<string, string> { ["*"] = a.Html } } };
            }

            var pages = new Dictionary<string, object>();
            if (q["generator"] == "search")
            {
                // Every word of the query in the title or the text; title matches first, each in page id order.
                HashSet<string> words = Words(q["gsrsearch"] ?? "");
                // Unlike MediaWiki's search, which ranks by relevance and matches word forms, a
                // page matches here only when every lowercased query word appears exactly among
                // its title and text words, and the only ordering is title matches first.
                var hits = articles.Where(a => words.Count > 0 && words.IsSubsetOf(a.Words))
                    .OrderBy(a => words.IsSubsetOf(Words(a.Title)) ? 0 : 1).Take(int.Parse(q["gsrlimit"] ?? "10")).ToList();
                foreach (Article a in hits.OrderBy(a => a.Id))
                    pages[a.Id.ToString()] = Page(a, q, hits.IndexOf(a) + 1);
            }
            else
            {
                Article a = Find(q["titles"]);
                if (a != null) pages[a.Id.ToString()] = Page(a, q, 0);
                else pages["-1"] = new { ns = 0, title = q["titles"], missing = "" };
            }
            if (pages.Count == 0) return new { batchcomplete = "" };
            return new { batchcomplete = "", query = new { pages } };
        }

        private static Dictionary<string, object> Page(Article a, NameValueCollection q, int index)
        {
            var p = new Dictionary<string, object> { ["pageid"] = a.Id, ["ns"] = 0, ["title"] = a.Title };
            string[] props = (q["prop"] ?? "").Split('|');
            if (index > 0) p["index"] = index;
            if (props.Contains("extracts"))
            {
                string text = a.Text;
                if (q["exintro"] != null && text.Contains("\n=")) text = text.Substring(0, text.IndexOf("\n="));
                int chars = int.Parse(q["exchars"] ?? "0");
                if (chars > 0 && text.Length > chars)
                {
                    int cut = text.LastIndexOf(' ', chars);
                    text = text.Substring(0, cut > 0 ? cut : chars) + "…";
                }
                p["extract"] = text;
            }
            if (props.Contains("pageimages") && a.Image != null)
            {
                int size = int.Parse(q["pithumbsize"] ?? "50");
                // Width and height both equal pithumbsize here, and source is the article's first
                // image address. MediaWiki's PageImages keeps the aspect ratio, so only the longer
                // side equals pithumbsize, and it gives a resized thumbnail URL.
                p["thumbnail"] = new { source = a.Image, width = size, height = size };
            }
            // Every colon-free link comes back at once, with no continuation. MediaWiki returns at
            // most pllimit links, ten by default.
            if (props.Contains("links"))
                p["links"] = Regex.Matches(a.Html, "<a href=\"/w/[^\"]*\" title=\"([^\":]*)\"")
                    .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).Distinct().OrderBy(t => t, StringComparer.Ordinal)
                    .Select(t => new { ns = 0, title = t }).ToList();
            return p;
        }
    }
}
