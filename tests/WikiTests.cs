/*
 * Runs the plug-in's wiki client against a local HTTP server, both directly and through the game
 * host. It checks searching, page loading, errors, links with history, the browser hand-off and
 * image fetching. Serve starts the server once for the class, and the constructor sets URL_REWRITE
 * to a pair of WikiClient.BaseUrl and the local origin. Client-only tests step coroutines with
 * Drive; the rest click and type through the host and count request lines in the printed log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Game;
using UnityEngine;
using ValheimIngameWiki;
using Xunit;

// Against the wiki replacement on a free loopback port, the wiki's origin sent to it.
public class WikiTests
{
    /// <summary>
    /// Static, so a single server serves every test in the class.
    /// </summary>
    private static readonly string Wiki = Serve();

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port. It is read back and released, then either
        // the server takes it or, in the error test, it is left with no listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string Serve()
    {
        return WikiClient.BaseUrl + "=http://127.0.0.1:" + WikiServer.Server.Start(FreePort());
    }

    public WikiTests()
    {
        // xUnit makes a new instance for each test, so this restores the rewrite after a test has
        // changed it.
        Environment.SetEnvironmentVariable("URL_REWRITE", Wiki);
    }

    // Steps the coroutine as the frame loop does, until it ends.
    private static void Drive(IEnumerator routine)
    {
        bool ended = false;
        // Then yields the routine as a nested enumerator, which Step pushes and runs to its end
        // before after() marks it ended.
        new MonoBehaviour().StartCoroutine(Then(routine, () => ended = true));
        // 500 rounds of 10 ms give about five seconds; the sleep lets requests running on other
        // threads finish between steps.
        for (int i = 0; i < 500 && !ended; i++)
        {
            Thread.Sleep(10);
            MonoBehaviour.RunCoroutines();
        }
        Assert.True(ended);
    }

    private static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    /// <summary>
    /// Escape makes the text match literally, so the dots and '=' in counted request strings match
    /// only themselves.
    /// </summary>
    private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    private static Host Searched(string query, string shows = "result(s).")
    {
        Host host = Play.Start();
        // Return searches at once; Until then waits for the result line, or for whatever shows
        // gives, such as an error.
        host.Do("key F7", "click TextField", "type " + query, "key Return");
        host.Until(shows);
        return host;
    }

    [Fact]
    public void SearchGivesTheHitsInTheWikisOrder()
    {
        List<WikiHit> hits = null;
        Drive(WikiClient.Search("smelter", r => hits = r, e => throw new Exception(e)));
        // Hits keep the server's order rather than being sorted by title.
        Assert.Equal(new[] { "Smelter", "Copper", "Iron" }, hits.Select(h => h.Title));
        Assert.StartsWith("The Smelter turns ore into metal bars.", hits[0].Summary);
        // A longer summary is cut to at most 141 characters, the ellipsis included.
        Assert.True(hits[1].Summary.Length <= 141 && hits[1].Summary.EndsWith("…"));
        Assert.Equal("https://valheim.weirdgloop.org/images/thumb/Smelter.png/150px-Smelter.png", hits[0].ThumbUrl);

        Drive(WikiClient.Search("mistlands", r => hits = r, e => throw new Exception(e)));
        // A query with no hits gives an empty list, not null and not the error callback.
        Assert.Empty(hits);
    }

    [Fact]
    public void GetPageGivesTheExtractThenTheRenderedPage()
    {
        WikiPage page = null;
        string first = null;
        Drive(WikiClient.GetPage("Iron", p =>
        {
            page = p;
            first = string.Join(" / ", p.Sections.Select(s => s.Heading + ": " + string.Join(",", s.Links))) + (p.Info == null ? "" : " +box");
        }, e => throw new Exception(e)));
        // first is built from the page as the callback got it: a lead with no heading, a links
        // list for each section and no infobox. The page kept afterwards carries the box and the
        // Usage table.
        Assert.Equal(": Copper,Swamp / Obtaining: Smelter,Swamp / Usage: ", first);
        Assert.Equal("Iron", page.Info.Rows[0].Header);
        Assert.Equal(new[] { "Item", "Iron", "Station" }, page.Sections.Single(s => s.Heading == "Usage").Tables[0][0]);

        Drive(WikiClient.GetPage("Mistlands", p => page = p, e => throw new Exception(e)));
        // A page without text still gives one section, holding a placeholder line.
        Assert.Equal("(This page has no text.)", page.Sections.Single().Text);
    }

    [Fact]
    public void AnUnreachableWikiShowsTheError()
    {
        Host host = Searched("smelter");
        // The rewrite now points at a free port nothing listens on, so the next request is
        // refused.
        Environment.SetEnvironmentVariable("URL_REWRITE", WikiClient.BaseUrl + "=http://127.0.0.1:" + FreePort());
        host.Do("click Smelter");
        // The error takes the result label's place, while the reading pane keeps its placeholder.
        Assert.Contains("\"Select a result to read it here.\"", host.Until("Label 96,142 \"Error: Connection refused"));
        // A new search through the same rewrite shows the same error.
        Searched("iron", "Label 96,142 \"Error: Connection refused");
    }

    [Fact]
    public void TypingSearchesAfterThePause()
    {
        Host host = Play.Start();
        // A lone letter sends no search, even 0.7 seconds later.
        Assert.DoesNotContain("gsrsearch", host.Do("key F7", "click TextField", "type i", "wait 0.7"));
        // 0.3 seconds after the last key the pause has not run out, so still no request goes out.
        Assert.DoesNotContain("gsrsearch", host.Do("type ron", "wait 0.3"));
        // Until's frames outlast the pause, and the search for iron goes out.
        Assert.Contains("gsrsearch=iron", host.Until("\"4 result(s).\""));
        // Return on the query already searched sends nothing new.
        Assert.DoesNotContain("gsrsearch", host.Do("key Return", "wait 0.2"));
        // Return on a changed query searches at once, without waiting out the pause.
        host.Do("type x", "key Return");
        host.Until("\"No results.\"");
    }

    [Fact]
    public void ReadingShowsLoadingThenTheArticle()
    {
        Host host = Searched("smelter");
        // The loading text shows in the same frame as the click.
        Assert.Contains("\"Loading Smelter...\"", host.Do("click Smelter", "screen"));
        string page = host.Until("Label 658,216 \"Fuel\"");
        Assert.Contains("Label 420,176 \"Smelter\"", page);
        Assert.Contains("\"Holds 10 ore and 20 coal, and makes one bar every 30 seconds.\"", page);
        Assert.DoesNotContain("A bellows", page);
    }

    [Fact]
    public void LinksAndHistory()
    {
        Host host = Searched("smelter");
        host.Do("click Smelter");
        host.Until("\"Fuel\"");
        string log = host.Do("click Iron");
        log += host.Until("\"Obtaining\"");
        log += host.Do("click <");
        log += host.Until("Label 420,176 \"Smelter\"");
        log += host.Do("click >");
        log += host.Until("\"Obtaining\"");
        // The log starts after Smelter's first load, so finding no titles=Smelter means going back
        // reused that page, and Iron is fetched once though shown twice.
        Assert.Equal(0, Count(log, "titles=Smelter"));
        Assert.Equal(1, Count(log, "titles=Iron"));

        // Back to Smelter, then opening Copper cuts off the forward entry Iron, so going back from
        // Copper leads to Smelter.
        host.Do("click <", "click Copper", "click <");      // opening Copper dropped Iron, ahead of Smelter
        host.Until("Label 420,176 \"Smelter\"");
    }

    [Fact]
    public void OpenInBrowserHandsThePageUrlOn()
    {
        Host host = Searched("copper");
        host.Do("click Copper");
        host.Until("Open in browser");
        // The address handed on is read from what OpenURL printed.
        Assert.Contains("OpenURL https://valheim.weirdgloop.org/w/Copper", host.Do("click Open in browser"));
    }

    [Fact]
    public void AnImageIsFetchedOnce()
    {
        Host host = Play.Start();
        string log = host.Do("key F7", "click TextField", "type smelter", "key Return");
        log += host.Until("result(s).");
        log += host.Do("click Smelter");
        log += host.Until("Image 420,210 \"https://valheim.weirdgloop.org/images/thumb/Smelter.png/150px-Smelter.png\"");
        log += host.Do("wait 0.2");
        // The thumbnail is requested once over all the frames it stays on screen, 0.2 seconds more
        // included.
        Assert.Equal(1, Count(log, "GET /images/thumb/Smelter.png/150px-Smelter.png"));
    }
}
