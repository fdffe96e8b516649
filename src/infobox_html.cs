/*
 * Builds a small element tree from an HTML string with its own tokenizer (Build), then reads that
 * tree in two ways. Parse turns an infobox into Infobox rows of labelled cells. It tries the
 * nested div form with infobox-* classes first, then a table whose class contains "infobox".
 * ParseSections walks the article body into WikiSection items: heading, prose, link titles, image
 * URLs and table grids. Both readers go through Kids, which drops hidden markup and all tabber
 * panels after the first, and through Extract, which flattens a subtree to text and collects
 * internal link titles into a list the caller supplies. Both public entry points return null on
 * empty input or on any exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Parses weirdgloop's infobox markup into Infobox rows, and full article HTML into
// the narrative section tree. No external library.
namespace ValheimIngameWiki
{
    // One labelled row. A "row" is either `header` (title bar) or has one or more cells;
    // stacked is set when the cells are rendered as columns.
    public class InfoCell
    {
        /// <summary>
        /// Label is a single line of text. Value may span several lines, because Clean keeps line
        /// breaks and BuildRows joins several value cells with newlines.
        /// </summary>
        public string Label = "";
        public string Value = "";
        /// <summary>
        /// Each entry is the title attribute of an internal link. Titles containing ':' are left
        /// out, and the same title is never added twice to one list.
        /// </summary>
        public List<string> Links = new List<string>();       // raw wikilink targets inside the value
    }
    public class InfoRow
    {
        public string Header;                                 // non-null => this row is a section header
        public List<InfoCell> Cells = new List<InfoCell>();
        public bool Stacked;                                  // 2+ cells rendered as stacked columns (vs side by side)
    }
    public class Infobox
    {
        public List<InfoRow> Rows = new List<InfoRow>();
    }

    /// <summary>
    /// Stateless apart from the read-only lookup sets, so the same input always gives the same
    /// result.
    /// </summary>
    public static class HtmlInfobox
    {
        // ---------------- full article sections ----------------
        // The same rendered HTML flattened into a heading/text sequence, so the panel
        // can render the article itself (headers, prose, lists, inline images) instead
        // of just the infobox. Infoboxes, tables of contents, navboxes and edit chrome
        // are skipped.

        static readonly HashSet<string> BlockTags = new HashSet<string>(new[] {
            "p","div","ul","ol","dl","table","h1","h2","h3","h4","h5","h6","blockquote","figure"
        });
        /// <summary>
        /// Checked before every add in AddImages, so each section holds at most 12 images.
        /// </summary>
        const int MaxImages = 12;

        // Page chrome that is not part of the article text.
        static bool Ignored(HNode n)
        {
            // These are substring tests on the whole class string, so a class such as "tocnumber"
            // also counts as "toc".
            string c = n.Class;
            return c.Contains("toc") || c.Contains("navbox") || c.Contains("catlinks") || c.Contains("mw-editsection") ||
                   c.Contains("printfooter") || c.Contains("mw-empty-elt") || n.Tag == "noscript";
        }

        // Returns null when the markup is empty or cannot be read; an empty article is a real result.
        public static List<WikiSection> ParseSections(string html)
        {
            if (string.IsNullOrEmpty(html)) return null;
            try
            {
                var doc = Build(html);
                // FindContent returns null when no mw-parser-output element exists, and the whole
                // tree is walked instead.
                var body = FindContent(doc) ?? doc;           // .mw-parser-output when present
                var sections = new List<WikiSection>();
                // The lead section stays without a heading; text before the first usable heading
                // collects here.
                WikiSection cur = new WikiSection();          // lead section has no heading
                var text = new StringBuilder();
                // Finalises the current section. It is kept only if it has a heading, text, images
                // or tables, so an empty lead section disappears. Only the text buffer is reset,
                // so the caller must start a new cur after each flush.
                Action flush = delegate {
                    cur.Text = Regex.Replace(Clean(text.ToString()), "\n{3,}", "\n\n");
                    if (cur.Heading != null || cur.Text.Length > 0 || cur.Images.Count > 0 || cur.Tables.Count > 0)
                        sections.Add(cur);
                    text.Length = 0;
                };
                // Assigned null first so the anonymous delegate can refer to itself and recurse.
                Action<HNode> walk = null;
                walk = delegate (HNode n) {
                    foreach (var k in Kids(n))
                    {
                        // Chrome and infoboxes are skipped before any other test, so their
                        // headings and text never reach the sections.
                        if (Ignored(k) || IsInfobox(k)) continue;
                        // Matches h1 to h6 exactly; "h3" gives Level 3 through the digit minus
                        // '0'.
                        if (k.Tag.Length == 2 && k.Tag[0] == 'h' && k.Tag[1] >= '1' && k.Tag[1] <= '6')
                        {
                            var sb = new StringBuilder();
                            Extract(k, sb, new List<string>());
                            // If nothing is left after removing "[edit]", no new section starts
                            // and following content stays in the current one.
                            string h = Regex.Replace(sb.ToString(), @"\[edit\]", "").Trim();
                            if (h.Length > 0) { flush(); cur = new WikiSection { Heading = h, Level = k.Tag[1] - '0' }; }
                        }
                        else if (k.Tag == "table")
                        {
                            // Tables become grids only. Their links go to the current section, but
                            // their text is not added to the prose.
                            var rows = TableRows(k, cur.Links);
                            if (rows.Count > 0) cur.Tables.Add(rows);
                        }
                        else if (BlockTags.Contains(k.Tag) && HasBlockChild(k))
                        {
                            Newline(text);
                            walk(k);                          // wrappers expose their children
                        }
                        else                                  // list items, loose text and inline tags too
                        {
                            // Block tags are fenced by newlines, while inline tags and text nodes
                            // run on in the same line.
                            if (BlockTags.Contains(k.Tag)) Newline(text);
                            Extract(k, text, cur.Links);      // inline paragraph: prose + its <a>
                            if (BlockTags.Contains(k.Tag)) Newline(text);   // loose text and inline tags run on
                            AddImages(k, cur);
                        }
                    }
                };
                walk(body);
                flush();
                // Drops any link whose title equals the section's own heading.
                foreach (var s in sections) s.Links.RemoveAll(l => s.Heading == l);  // a section does not link to its own heading
                return sections;
            }
            catch
            {
                // A parse failure looks the same as empty input to the caller.
                return null;
            }
        }

        static HNode FindContent(HNode n)
        {
            // This is a substring match, and the tree is searched depth first, returning the first
            // hit.
            if (n.Class.Contains("mw-parser-output")) return n;
            foreach (var k in n.Kids) { var f = FindContent(k); if (f != null) return f; }
            return null;
        }

        // Whether a block holds further block-level elements (so walking it yields blocks).
        static bool HasBlockChild(HNode n)
        {
            // Text nodes never count. Recursion passes through containers other than a and span,
            // so div>b>p gives true while div>span>p gives false.
            foreach (var k in n.Kids)
                if (k.Tag != "#text" && (BlockTags.Contains(k.Tag) || (k.Tag != "a" && k.Tag != "span" && HasBlockChild(k))))
                    return true;
            return false;
        }

        // Every usable image under `n`, up to a cap, skipping icons and inline glyphs.
        static void AddImages(HNode n, WikiSection sec)
        {
            // Kids is used here, so images in hidden markup or in later tabber panels are not
            // collected.
            foreach (var k in Kids(n))
            {
                // A width of 0 means the attribute was missing or was not a plain integer, and
                // such images are kept. Declared widths of 1 to 23 are treated as icons.
                if (k.Tag == "img" && !string.IsNullOrEmpty(k.Src) && sec.Images.Count < MaxImages &&
                    (k.Width == 0 || k.Width >= 24))
                {
                    string src = k.Src;
                    // A protocol-relative source gets "https:". A root-relative source gets
                    // WikiClient.BaseUrl in front.
                    if (src.StartsWith("//")) src = "https:" + src;
                    else if (src.StartsWith("/")) src = WikiClient.BaseUrl + src;
                    // Any URL containing ".svg" anywhere is skipped, as is a URL already in the
                    // section.
                    if (src.IndexOf(".svg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        sec.Images.Contains(src)) continue;
                    sec.Images.Add(src);
                    continue;                                 // no nested art in a thumbnail
                }
                // The search keeps recursing after the cap is reached, but from then on it adds
                // nothing.
                AddImages(k, sec);
            }
        }

        // Rows of a `wikitable`, for rendering as a real grid.
        static List<List<string>> TableRows(HNode table, List<string> links)
        {
            var rows = new List<HNode>();
            // Rows are gathered in document order through thead and tbody wrappers, but not from
            // tables nested inside cells.
            CollectRows(table, rows);
            var outRows = new List<List<string>>();
            foreach (var tr in rows)
            {
                var cells = new List<string>();
                foreach (var k in Kids(tr))
                {
                    if (k.Tag != "th" && k.Tag != "td") continue;
                    var sb = new StringBuilder();
                    Extract(k, sb, links);
                    // Line breaks inside a cell become spaces, so each grid cell is one line.
                    cells.Add(Clean(sb.ToString()).Replace('\n', ' '));
                }
                // A row is kept if any cell has text. Its empty cells are kept as well, so column
                // positions stay aligned.
                if (cells.Exists(c => c.Length > 0)) outRows.Add(cells);
            }
            return outRows;
        }
        // ---------------- tiny HTML DOM ----------------
        internal class HNode
        {
            public string Tag;          // "#text" for leaves
            /// <summary>
            /// Defaults to "" so the class and style tests never meet null. Title, Href and Src
            /// stay null when the attribute is absent.
            /// </summary>
            public string Class = "";
            public string Style = "";
            public string Title;
            public string Href;
            public string Src;          // raw src attribute (image url, usually relative)
            /// <summary>
            /// 0 when the attribute is absent or is not a plain integer, for example "100px".
            /// </summary>
            public int Width;
            public int ColSpan = 1;
            public string Text;
            /// <summary>
            /// Null only on the root.
            /// </summary>
            public HNode Parent;
            public List<HNode> Kids = new List<HNode>();
        }

        /// <summary>
        /// These tags never become the open element, so text that follows them becomes their
        /// sibling, not their child.
        /// </summary>
        static readonly HashSet<string> Void = new HashSet<string>(new[] { "br", "img", "hr", "input", "meta", "link", "wbr", "col", "source" });
        /// <summary>
        /// Group 1 is the name, and groups 2, 3 and 4 hold a double-quoted, single-quoted or bare
        /// value. An attribute with no value yields "" from group 4.
        /// </summary>
        static readonly Regex AttrRx = new Regex("([a-zA-Z_:][-a-zA-Z0-9_:.]*)\\s*(?:=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s\"'>]+)))?", RegexOptions.Compiled);

        internal static HNode Build(string s)
        {
            // The root catches any text or tags that are outside all elements or that follow
            // unmatched closing tags.
            var root = new HNode { Tag = "#root" };
            var cur = root;
            int i = 0;
            while (i < s.Length)
            {
                int lt = s.IndexOf('<', i);
                if (lt < 0) { AddText(cur, s.Substring(i)); break; }
                if (lt > i) AddText(cur, s.Substring(i, lt - i));
                // Comments are dropped. An unterminated comment consumes the rest of the input.
                if (string.CompareOrdinal(s, lt, "<!--", 0, 4) == 0)
                {
                    int ce = s.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                    i = ce < 0 ? s.Length : ce + 3;
                    continue;
                }
                int gt = s.IndexOf('>', lt);
                // A '<' with no later '>' ends parsing, and everything after it is lost.
                if (gt < 0) break;
                string tagContent = s.Substring(lt + 1, gt - lt - 1);
                i = gt + 1;
                if (tagContent.Length == 0) continue;
                if (tagContent[0] == '/')  // closing
                {
                    // A closing tag climbs to the nearest open element with the same name and
                    // reopens its parent, which implicitly closes anything in between. In
                    // <p><b>x</p>, both b and p close. A closing tag with no match changes
                    // nothing.
                    string name = tagContent.Substring(1).Trim().ToLowerInvariant();
                    var p = cur;
                    while (p != null && p.Tag != "#root") { if (p.Tag == name) { cur = p.Parent; break; } p = p.Parent; }
                    continue;
                }
                if (tagContent[0] == '!' || tagContent[0] == '?') continue; // doctype/processing
                // Covers forms such as "br/" and "img src=x /".
                bool selfClose = tagContent.EndsWith("/");
                // tag name up to first whitespace
                int nameEnd = 0;
                while (nameEnd < tagContent.Length && !char.IsWhiteSpace(tagContent[nameEnd]) && tagContent[nameEnd] != '/') nameEnd++;
                string tag = tagContent.Substring(0, nameEnd).ToLowerInvariant();
                var node = new HNode { Tag = tag, Parent = cur };
                // Attributes are read from after the name. If a name repeats, the later value
                // wins. Title and src are entity-decoded here, and href is not.
                foreach (Match m in AttrRx.Matches(tagContent.Substring(nameEnd)))
                {
                    string av = m.Groups[2].Success ? m.Groups[2].Value : (m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        case "class": node.Class = av; break;
                        case "style": node.Style = av; break;
                        case "title": node.Title = WebUtility.HtmlDecode(av); break;
                        case "href": node.Href = av; break;
                        case "src": node.Src = WebUtility.HtmlDecode(av); break;
                        case "width": int.TryParse(av, out node.Width); break;
                        case "colspan": int.TryParse(av, out node.ColSpan); break;
                    }
                }
                // Script and style nodes are added but never get children. Skipped then drops them
                // during reading.
                cur.Kids.Add(node);
                if (tag == "script" || tag == "style")
                {
                    // skip raw content until closing tag
                    int ce = s.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase);
                    if (ce < 0) break;
                    int ec = s.IndexOf('>', ce);
                    i = ec < 0 ? s.Length : ec + 1;
                }
                else if (!selfClose && !Void.Contains(tag)) cur = node;
            }
            return root;
        }

        static void AddText(HNode parent, string t)
        {
            // Text is stored raw; entity decoding and whitespace collapsing happen later in
            // Extract and ExtractLabel.
            parent.Kids.Add(new HNode { Tag = "#text", Text = t, Parent = parent });
        }

        static bool HasRow(HNode n)
        {
            // Looks for a tr at any depth, not only among direct children.
            foreach (var k in n.Kids) { if (k.Tag == "tr" || HasRow(k)) return true; }
            return false;
        }

        /// <summary>
        /// Accepts the div form by class substring, or a table whose class contains "infobox" in
        /// any case and that actually holds rows.
        /// </summary>
        internal static bool IsInfobox(HNode n)
        {
            return n.Class.Contains("infobox-root")
                || (n.Tag == "table" && n.Class.IndexOf("infobox", StringComparison.OrdinalIgnoreCase) >= 0 && HasRow(n));
        }

        /// <summary>
        /// Whole-token match on the space-separated class list: "infobox-row" does not match an
        /// element whose only class is "infobox-row-label".
        /// </summary>
        static bool Has(HNode n, string cls) => (" " + n.Class + " ").Contains(" " + cls + " ");

        static HNode FindByClass(HNode n, string cls)
        {
            // Preorder depth-first search, returning the first hit, which may be n itself.
            if (Has(n,cls)) return n;
            foreach (var k in n.Kids) { var f=FindByClass(k,cls); if (f!=null) return f; }
            return null;
        }

        /// <summary>
        /// A one-line flattener: it adds no newlines or bullets. It walks raw children instead of
        /// Kids, so it skips only the cases tested below.
        /// </summary>
        static void ExtractLabel(HNode n, StringBuilder sb, List<string> links)
        {
            // Entities are decoded, non-breaking spaces become spaces, and each whitespace run
            // shrinks to one space.
            if (n.Tag=="#text") { sb.Append(Regex.Replace(WebUtility.HtmlDecode(n.Text).Replace('\u00A0',' '), @"\s+"," ")); return; }
            if (n.Tag=="script" || n.Tag=="style" || n.Tag=="sup" || Has(n,"mw-collapsible-content")) return;
            // Same link rule as Extract: the link needs a title and an href, a class not
            // containing "new", an internal /w/ or /wiki/ path, and a title without ':'.
            if (n.Tag=="a" && n.Title!=null && n.Href!=null && !n.Class.Contains("new"))
                if (n.Href.StartsWith("/w/") || n.Href.StartsWith("/wiki/")) if (n.Title.IndexOf(':') < 0 && !links.Contains(n.Title)) links.Add(n.Title);
            foreach (var k in n.Kids) ExtractLabel(k, sb, links);
        }

        static InfoCell DivCell(HNode row)
        {
            // Only direct children are read. If several label or value children exist, the last
            // one wins.
            var c = new InfoCell();
            foreach (var k in row.Kids)
            {
                // Labels are flattened to a single line. Their links go to a throwaway list and
                // are not kept.
                if (Has(k,"infobox-row-label")) { var sb=new StringBuilder(); ExtractLabel(k,sb,new List<string>()); c.Label=Clean(sb.ToString()).Replace('\n',' '); }
                else if (Has(k,"infobox-row-value")) { var sb=new StringBuilder(); Extract(k,sb,c.Links); c.Value=Clean(sb.ToString()); }
            }
            return c;
        }

        static void DivGroup(HNode group, Infobox info)
        {
            // Rows come out in document order. Children that match none of the classes below are
            // ignored along with their contents.
            foreach (var k in group.Kids)
            {
                if (Has(k,"infobox-header"))
                {
                    var sb=new StringBuilder(); Extract(k,sb,new List<string>()); var h=Clean(sb.ToString());
                    // A header with no text adds no row.
                    if (h.Length>0) info.Rows.Add(new InfoRow{ Header=h });
                }
                else if (Has(k,"infobox-row-container"))
                {
                    var c=DivCell(k);
                    // A row with both label and value empty is dropped.
                    if (c.Label.Length!=0 || c.Value.Length!=0) { var r=new InfoRow(); r.Cells.Add(c); info.Rows.Add(r); }
                }
                else if (Has(k,"infobox-group"))
                {
                    // A horizontal group becomes one stacked row, with one cell per container
                    // column that has text. Non-horizontal groups are flattened into the same row
                    // list by recursion.
                    if (Has(k,"horizontal"))
                    {
                        var r=new InfoRow{ Stacked=true };
                        foreach (var col in k.Kids)
                            if (Has(col,"infobox-row-container")) { var c=DivCell(col); if (c.Label.Length>0 || c.Value.Length>0) r.Cells.Add(c); }
                        if (r.Cells.Count>0) info.Rows.Add(r);
                    }
                    else DivGroup(k,info);
                }
            }
        }

        static Infobox BuildDivInfobox(HNode root, string pageTitle)
        {
            var info = new Infobox();
            // Reading starts at the direct children of the infobox-root node.
            DivGroup(root, info);
            return info;
        }

        static HNode FindInfobox(HNode n)
        {
            // Same table test as IsInfobox, but the infobox-root class is not considered. Returns
            // the first match in preorder.
            if (n.Tag == "table" && n.Class.IndexOf("infobox", StringComparison.OrdinalIgnoreCase) >= 0 && HasRow(n)) return n;
            foreach (var k in n.Kids) { var f = FindInfobox(k); if (f != null) return f; }
            return null;
        }

        // Markup a reader never sees: scripts, hidden elements, collapse toggles, and the
        // whole tab bar.
        internal static bool Skipped(HNode n)
        {
            // Footnote markers in sup are dropped along with script and style.
            if (n.Tag == "script" || n.Tag == "style" || n.Tag == "sup") return true;
            if (n.Class.Contains("tabbernav") || n.Class.Contains("tabber__tabs") ||
                n.Class.Contains("mw-collapsible-toggle")) return true;
            // Spaces are removed first so that "display: none" also matches.
            if (n.Style.Replace(" ", "").Contains("display:none")) return true;
            return false;
        }

        static bool IsPanel(HNode n)
        {
            return n.Class.Contains("tabbertab") || n.Class.Contains("tabber__panel");
        }

        // Children that should contribute content, in order. Only the first tabber
        // panel of a node is read.
        internal static IEnumerable<HNode> Kids(HNode n)
        {
            // seenPanel is local to one parent, so each separate tab group still shows its own
            // first panel. For children [panelA, panelB, p], this yields panelA and p.
            bool seenPanel = false;
            foreach (var k in n.Kids)
            {
                if (Skipped(k)) continue;
                if (IsPanel(k))
                {
                    if (seenPanel) continue;
                    seenPanel = true;
                }
                yield return k;
            }
        }

        static void CollectRows(HNode n, List<HNode> rows)
        {
            // Does not descend into cells. The text of a table nested in a cell reaches the output
            // through Extract of that cell instead.
            foreach (var k in Kids(n))
            {
                if (k.Tag == "tr") rows.Add(k);
                else if (k.Tag != "td" && k.Tag != "th") CollectRows(k, rows);
            }
        }

        // Render a node tree to text, converting block-level tags to newlines.
        internal static void Extract(HNode n, StringBuilder sb, List<string> links)
        {
            if (n.Tag == "#text")
            {
                // Entities are decoded, non-breaking spaces become spaces, and whitespace runs
                // collapse to one space, so source line breaks are not kept.
                string t = WebUtility.HtmlDecode(n.Text).Replace('\u00A0', ' ');
                sb.Append(Regex.Replace(t, @"\s+", " "));
                return;
            }
            // Every br adds a newline, even several in a row, unlike the block tags that go
            // through Newline.
            if (n.Tag == "br") { sb.Append('\n'); return; }
            if (n.Tag == "li") { Newline(sb); sb.Append("• "); }
            if (n.Tag == "tr") { Newline(sb); }
            // Puts ": " before every cell but the first in a row when the text does not already
            // end in a newline or space. Example: <tr><th>Weight</th><td>1.0</td></tr> gives
            // "Weight: 1.0" and then a newline.
            if (n.Tag == "td" || n.Tag == "th")
            {
                // separate table cells in a row
                if (n.Parent != null && n.Parent.Tag == "tr" && n.Parent.Kids.IndexOf(n) > 0 &&
                    sb.Length > 0 && sb[sb.Length - 1] != '\n' && sb[sb.Length - 1] != ' ') sb.Append(": ");
            }
            // Links are recorded in document order, and only once per list.
            if (n.Tag == "a" && n.Title != null && n.Href != null && !n.Class.Contains("new"))
            {
                if (n.Href.StartsWith("/w/") || n.Href.StartsWith("/wiki/"))
                    if (n.Title.IndexOf(':') < 0 && !links.Contains(n.Title)) links.Add(n.Title);
            }
            foreach (var k in Kids(n)) Extract(k, sb, links);
            // Only li, p, div and tr close with a newline here. Other blocks rely on their
            // contents or on the caller.
            if (n.Tag == "li" || n.Tag == "p" || n.Tag == "div" || n.Tag == "tr") Newline(sb);
        }

        internal static void Newline(StringBuilder sb)
        {
            // Never adds a leading newline or two in a row.
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');
        }

        internal static string Clean(string s)
        {
            // Every line is trimmed and blank lines are dropped. For example, "a \n\n  b " becomes
            // "a\nb".
            var lines = s.Split('\n');
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Th marks a header cell. Its links are the ones Extract found inside the cell.
        /// </summary>
        class Cell { public bool Th; public string Text; public List<string> Links = new List<string>(); }

        static List<Cell> Cells(HNode tr)
        {
            var list = new List<Cell>();
            foreach (var k in Kids(tr))
            {
                if (k.Tag != "th" && k.Tag != "td") continue;
                var sb = new StringBuilder();
                var c = new Cell { Th = k.Tag == "th" };
                Extract(k, sb, c.Links);
                c.Text = Clean(sb.ToString());
                // Empty cells are dropped, so the position of a cell in the list can differ from
                // its column in the table.
                if (c.Text.Length > 0) list.Add(c);
            }
            return list;
        }

        static Infobox BuildRows(List<HNode> trs, string pageTitle)
        {
            var info = new Infobox();
            var rows = new List<List<Cell>>();
            foreach (var tr in trs) { var c = Cells(tr); if (c.Count > 0) rows.Add(c); }

            // Each row is classified by whether all, none or some of its cells are headers.
            for (int i = 0; i < rows.Count; i++)
            {
                var cells = rows[i];
                bool allH = cells.TrueForAll(c => c.Th);
                bool allVals = cells.TrueForAll(c => !c.Th);
                var next = i + 1 < rows.Count ? rows[i + 1] : null;
                bool nextAllVals = next != null && next.TrueForAll(c => !c.Th);

                // A header row followed by a value row of equal width is paired column by column,
                // and the value row is consumed. Headers [Weight, Value] followed by [1, 5] give
                // one stacked row: Weight=1, Value=5.
                if (allH && next != null && nextAllVals && next.Count == cells.Count)
                {
                    // stacked columns: header row of N, then values row
                    var r = new InfoRow { Stacked = true };
                    for (int c2 = 0; c2 < cells.Count; c2++)
                        r.Cells.Add(new InfoCell { Label = cells[c2].Text, Value = next[c2].Text, Links = next[c2].Links });
                    info.Rows.Add(r);
                    i++;
                }
                else if (allH)
                {
                    // header-only row becomes a title bar
                    string cap = string.Join(" / ", cells.ConvertAll(c => c.Text).ToArray());
                    // a leading header that only repeats the page title is dropped
                    if (info.Rows.Count != 0 || !string.Equals(cap, pageTitle, StringComparison.OrdinalIgnoreCase))
                        info.Rows.Add(new InfoRow { Header = cap });
                }
                else if (allVals)
                {
                    // A row of values only gives stacked cells with empty labels.
                    var r = new InfoRow { Stacked = true };
                    foreach (var c in cells) r.Cells.Add(new InfoCell { Value = c.Text, Links = c.Links });
                    info.Rows.Add(r);
                }
                else
                {
                    // |label|value on a single row
                    var cell = new InfoCell();
                    var sb = new StringBuilder();
                    foreach (var c in cells)
                    {
                        // The first header becomes the label. Later headers and all values join
                        // the value, one per line. [th Damage][td 10][td 20] gives Label "Damage"
                        // and Value "10\n20".
                        if (c.Th && cell.Label.Length == 0) { cell.Label = c.Text; continue; }
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(c.Text);
                        cell.Links.AddRange(c.Links);
                    }
                    cell.Value = sb.ToString();
                    var r = new InfoRow(); r.Cells.Add(cell); info.Rows.Add(r);
                }
            }
            return info;
        }

        public static Infobox Parse(string html, string pageTitle)
        {
            if (string.IsNullOrEmpty(html)) return null;
            try
            {
                var root = Build(html);

                // the nested <div class="infobox-*"> form is tried first, then the
                // <table class="infobox"> form.
                var divRoot = FindByClass(root, "infobox-root");
                if (divRoot != null)
                {
                    var info = BuildDivInfobox(divRoot, pageTitle);
                    // A div infobox that yields no rows falls through to the table form.
                    if (info.Rows.Count > 0) return info;
                }

                var box = FindInfobox(root);
                if (box == null) return null;
                var trs = new List<HNode>();
                CollectRows(box, trs);
                var tableInfo = BuildRows(trs, pageTitle);
                // An infobox with no usable rows gives null, not an empty Infobox.
                return tableInfo.Rows.Count > 0 ? tableInfo : null;
            }
            catch
            {
                return null; // show nothing rather than break the page
            }
        }
    }
}
