/*
 * Drives the game host by text commands and checks the screen dumps it prints. The plug-in must
 * take its toggle key from the config file, and while its window is open it must stop the player,
 * the controller and chat from taking input, keep the mouse wheel, and free the cursor. Play.Start
 * gives each test a fresh folder and reset statics, Capture routes Console.Out into a string, and
 * Do and Until build on it. Parallel runs are off because the current directory, Console.Out and
 * these statics are shared by the whole process.
 */
using System;
using System.IO;
using Game;
using HarmonyLib;
using ValheimIngameWiki;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game as the host runs it, in a folder of its own, its output captured.
public static class Play
{
    public static Host Start(string cfg = null)
    {
        // Each call gets a new folder, so a config file written by one test never reaches another.
        string dir = Path.Combine(Path.GetTempPath(), "viw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // The file is written before the Host is made, so the plug-in reads it on load; with no
        // cfg it writes its own default, which the first test checks for F7.
        if (cfg != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        // Relative paths, such as the config path the tests read back, resolve against this
        // folder.
        Directory.SetCurrentDirectory(dir);
        // Statics outlive a test, so a window or escape menu left open by the last test would
        // otherwise carry over.
        Plugin.Visible = false;
        Menu.IsOpen = false;
        return new Host();
    }

    public static string Capture(Action action)
    {
        var output = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restored in finally, so a failing action does not leave later output captured.
            Console.SetOut(old);
        }
        return output.ToString();
    }

    public static string Do(this Host host, params string[] commands)
    {
        return Capture(() =>
        {
            foreach (string c in commands) host.Run(c);
        });
    }

    // Runs frames until the screen shows the text, for five seconds at most; returns all that was printed.
    public static string Until(this Host host, string text)
    {
        string log = "", screen = "";
        // 50 rounds of 0.1 seconds make the five seconds; the loop stops as soon as the last dump
        // holds the text.
        for (int i = 0; i < 50 && !screen.Contains(text); i++)
        {
            screen = host.Do("wait 0.1", "screen");
            log += screen;
        }
        // Fails the test with the last dump if the text never showed.
        Assert.Contains(text, screen);
        return log;
    }
}

public class HostTests
{
    [Fact]
    public void LoadsAndKeepsTheGameFromInputWhileOpen()
    {
        Host host = Play.Start();
        Assert.Contains("ToggleKey = F7", File.ReadAllText("BepInEx/config/" + Plugin.Guid + ".cfg"));
        Assert.Contains("game: player input yes, controller input yes, menu closed, cursor Locked hidden, chat updating, wheel 0",
            host.Do("screen"));

        string open = host.Do("key F7", "click Search", "wheel 3", "screen");
        Assert.Contains("Window 80,60", open);
        // With the window open the game's input methods report no, chat stops updating, and the
        // three wheel steps never reach the world, shown as "-".
        Assert.Contains("game: player input no, controller input no, menu closed, cursor None shown, chat paused, wheel 0, world got -", open);

        // Escape closes the window without opening the game menu, and only then does the wheel
        // reach the world.
        string closed = host.Do("key Escape", "wait 0.1", "wheel 3", "screen");
        Assert.DoesNotContain("Window", closed);
        Assert.Contains("game: player input yes, controller input yes, menu closed, cursor Locked hidden, chat updating, wheel 3, world got ScrollWheel", closed);
        // With the window closed, Escape goes to the game again and opens its menu.
        Assert.Contains("menu open", host.Do("key Escape", "screen"));
    }

    [Fact]
    public void TheKeyFromTheConfigFileToggles()
    {
        Host host = Play.Start("[General]\nToggleKey = F8 + LeftControl\n");
        // Under the key F8 with LeftControl, neither the default F7 nor F8 alone opens the window.
        Assert.DoesNotContain("Window", host.Do("key F7", "key F8", "screen"));
        Assert.Contains("Window", host.Do("key F8 LeftControl", "screen"));
        Assert.DoesNotContain("Window", host.Do("key F8 LeftControl", "screen"));
    }

    [Fact]
    public void TheXButtonCloses()
    {
        Host host = Play.Start();
        string screen = host.Do("key F7", "click X", "wait 0.1", "screen");
        Assert.Contains("player input yes", screen);
        Assert.DoesNotContain("Window", screen);
    }

    [Fact]
    public void DraggingTheTitleBarMovesTheWindow()
    {
        Host host = Play.Start();
        // Dragging the title bar by 100,50 moves the window from 80,60 to 180,110.
        Assert.Contains("Window 180,110", host.Do("key F7", "drag 100 50", "screen"));
    }

    [Fact]
    public void AMissingPatchTargetIsAWarning()
    {
        Host host = Play.Start();
        var plugin = host.Objects.Find(o => o is Plugin);
        // TryPatch is private, so it is reached by reflection on the plug-in object the host made.
        var tryPatch = typeof(Plugin).GetMethod("TryPatch", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        string log = Play.Capture(() =>
        {
            // A null type and a method name that Chat lacks each log a warning rather than
            // throwing.
            tryPatch.Invoke(plugin, new object[] { new Harmony("test"), null, "Update", "SkipWhenVisible", true });
            tryPatch.Invoke(plugin, new object[] { new Harmony("test"), typeof(Chat), "Missing", "SkipWhenVisible", true });
        });
        Assert.Contains("[Warning:Valheim Ingame Wiki] Type not found for patch Update", log);
        Assert.Contains("[Warning:Valheim Ingame Wiki] Method not found: Chat.Missing", log);
        // The plug-in's own patches still hold afterwards: opening the window still blocks the
        // game's input.
        Assert.Contains("player input no, controller input no, menu closed, cursor None shown, chat paused, wheel 0",
            host.Do("key F7", "screen"));
    }
}
