/*
 * Checks the plug-in's parsers on fixed text: MiniJson on a MediaWiki-style reply, and HtmlInfobox
 * on both infobox layouts and on a whole rendered article split into sections. Each test feeds a
 * raw string literal and asserts on the parsed values. It also checks what the parsers leave out,
 * and the null they give for input that does not fit.
 */
using System.Linq;
using ValheimIngameWiki;
using Xunit;

public class ParseTests
{
    [Fact]
    public void MiniJsonReadsAMediaWikiDocument()
    {
        object json = MiniJson.Parse("""
            { "query": { "pages": { "7": { "title": "Say \"hi\" \\ now\nnext \u00e9", "index": 2, "size": -1.5e1,
              "links": [ { "title": "Iron" }, {} ], "ok": true, "no": false, "none": null } } } }
            """);
        var page = MiniJson.Obj(MiniJson.Obj(MiniJson.Obj(json, "query"), "pages"), "7");
        Assert.Equal("Say \"hi\" \\ now\nnext é", MiniJson.Str(page, "title"));
        Assert.Equal(2, MiniJson.Num(page, "index"));
        // The exponent form -1.5e1 reads as -15.
        Assert.Equal(-15, MiniJson.Num(page, "size"));
        // The empty object still counts as an entry of the list.
        Assert.Equal(2, MiniJson.List(page, "links").Count);
        Assert.Equal("Iron", MiniJson.Str(MiniJson.List(page, "links")[0], "title"));
        // true, false and null come back as the two bools and a null.
        Assert.Equal(new object[] { true, false, null }, new[] { page["ok"], page["no"], page["none"] });
        // Str gives null when the value is not a string, here a number.
        Assert.Null(MiniJson.Str(page, "index"));
        // Truncated input, a list never closed, gives null rather than a partial tree.
        Assert.Null(MiniJson.Parse("{ \"query\": [1, 2"));
    }

    [Fact]
    public void InfoboxDivForm()
    {
        var info = HtmlInfobox.Parse("""
            <div class="infobox-root"><div class="infobox-header">Iron</div>
            <div class="infobox-row-container"><div class="infobox-row-label">Source</div>
              <div class="infobox-row-value"><a href="/w/Smelter" title="Smelter">Smelter</a></div></div>
            <div class="infobox-group horizontal">
              <div class="infobox-row-container"><div class="infobox-row-label">Weight</div><div class="infobox-row-value">1.0</div></div>
              <div class="infobox-row-container"><div class="infobox-row-label">Stack</div><div class="infobox-row-value">30</div></div></div></div>
            """, "Iron");
        // The header div becomes the first row.
        Assert.Equal("Iron", info.Rows[0].Header);
        var source = info.Rows[1];
        // A row container outside any group is a single label and value cell, not stacked.
        Assert.False(source.Stacked);
        Assert.Equal(("Source", "Smelter"), (source.Cells[0].Label, source.Cells[0].Value));
        // Links lists the linked page, here Smelter.
        Assert.Equal(new[] { "Smelter" }, source.Cells[0].Links);
        // The horizontal group gives one stacked row, with a cell for each container in order.
        Assert.True(info.Rows[2].Stacked);
        Assert.Equal(new[] { "Weight 1.0", "Stack 30" }, info.Rows[2].Cells.Select(c => c.Label + " " + c.Value));
    }

    [Fact]
    public void InfoboxTableForm()
    {
        const string html = """
            <table class="infobox"><tr><th>Smelter</th></tr>
            <tr><th>Fuel</th><th>Input</th></tr><tr><td>Coal</td><td><a href="/w/Copper" title="Copper">Copper</a> ore</td></tr>
            <tr><th>Building</th></tr><tr><th>Built with</th><td>Stone</td></tr></table>
            """;
        var info = HtmlInfobox.Parse(html, "Smelter");
        // The first header matches the title "Smelter", so it is dropped. Row 0 is then the Fuel
        // and Input pair: a row of th cells followed by a row of td cells makes one stacked row,
        // with labels and values paired by column.
        Assert.True(info.Rows[0].Stacked);
        // Value keeps the text around the link, giving "Copper ore".
        Assert.Equal(new[] { "Fuel Coal", "Input Copper ore" }, info.Rows[0].Cells.Select(c => c.Label + " " + c.Value));
        Assert.Equal(new[] { "Copper" }, info.Rows[0].Cells[1].Links);
        // A row with a lone th becomes a header row.
        Assert.Equal("Building", info.Rows[1].Header);
        // A th and a td in one row give a single label and value cell.
        Assert.Equal(("Built with", "Stone"), (info.Rows[2].Cells[0].Label, info.Rows[2].Cells[0].Value));
        Assert.Equal("Smelter", HtmlInfobox.Parse(html, "Furnace").Rows[0].Header);   // kept when it is not the title
        // Without an infobox the result is null.
        Assert.Null(HtmlInfobox.Parse("<p>No box here.</p>", "Iron"));
    }

    [Fact]
    public void SectionsFromRenderedHtml()
    {
        var sections = HtmlInfobox.ParseSections("""
            <div class="mw-parser-output"><p>Lead about <a href="/w/Iron" title="Iron">Iron</a>.</p>
            <div class="infobox-root"><div class="infobox-header">Box</div></div>
            <div id="toc" class="toc"><p>Contents</p></div>
            <h2><span class="mw-headline">Iron</span><span class="mw-editsection">[<a href="/w/index.php?title=Iron&amp;action=edit" title="Edit section: Iron">edit</a>]</span></h2>
            <ul><li>First <a href="/w/Iron" title="Iron">Iron</a><ul><li>Sub</li></ul></li><li>Then <a href="/w/Swamp" title="Swamp">Swamp</a></li></ul>
            <div>Loose <b>bold</b> text<p>Para</p></div>
            <h3>Costs</h3>
            <table class="wikitable"><tr><th>Item</th><th>Cost</th></tr><tr><td>Sword</td><td>20</td></tr></table>
            <p><img src="/images/a.png" width="64"><img src="//cdn.example/b.png"><img src="/images/icon.svg"><img src="/images/dot.png" width="16"></p>
            <div class="tabber"><ul class="tabbernav"><li>One</li><li>Two</li></ul>
              <div class="tabbertab"><p>First panel</p></div><div class="tabbertab"><p>Second panel</p></div></div>
            <div class="navbox"><p>Navigation</p></div></div>
            """);
        // The lead before the first heading has a null heading and level 0; h2 and h3 give levels
        // 2 and 3.
        Assert.Equal(new[] { null, "Iron", "Costs" }, sections.Select(s => s.Heading));
        Assert.Equal(new[] { 0, 2, 3 }, sections.Select(s => s.Level));
        // The infobox, the contents box and the edit link add no text; list items, nested ones
        // too, become bullet lines, and loose text keeps its bold words inline.
        Assert.Equal(new[] { "Lead about Iron.", "• First Iron\n• Sub\n• Then Swamp\nLoose bold text\nPara" }, sections.Take(2).Select(s => s.Text));
        Assert.Equal(new[] { "Iron", "Swamp" }, sections.Take(2).Select(s => string.Join(",", s.Links)));
        // Tables are kept apart from the text, as rows of cell strings.
        Assert.Equal(new[] { "Item Cost", "Sword 20" }, sections[2].Tables.Single().Select(r => string.Join(" ", r)));
        // The relative source gets the wiki's origin and the protocol-relative one gets https; the
        // svg and the image 16 wide are left out.
        Assert.Equal(new[] { "https://valheim.weirdgloop.org/images/a.png", "https://cdn.example/b.png" }, sections[2].Images);
        // Of the tabber only the first panel's text is kept, with neither the tab names nor the
        // second panel, and the navbox adds nothing.
        Assert.Equal("First panel", sections[2].Text);
        // Empty HTML gives null, not an empty list.
        Assert.Null(HtmlInfobox.ParseSections(""));
    }
}
