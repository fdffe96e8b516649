// Stand-in for Valheim started with BepInEx: it creates the game's objects and, as BepInEx does, the plug-in,
// then runs Unity's frames, taking the player's input as commands from standard input, one a line:
// key F7 [LeftControl], type TEXT, click TEXT, wheel N, drag DX DY, wait SECONDS, screen, quit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace Game
{
    public class Host
    {
        public readonly List<MonoBehaviour> Objects;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Player player = new Player();
        private readonly PlayerController controller = new PlayerController();
        private readonly Chat chat = new Chat();
        private Vector2 mouse = new Vector2(960, 540);
        private string world = "-";             // the last click or wheel that reached the game's world
        private string state;                   // the game's state after the last frame

        public Host()
        {
            var objects = new List<MonoBehaviour> { player, controller, new Menu(), new GameCamera(), chat };
            // BepInEx: each class marked [BepInPlugin] becomes a component, and its Awake runs.
            foreach (Type type in Assembly.Load("ValheimIngameWiki").GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                Console.WriteLine("Loading [" + info.Name + " " + info.Version + "]");
                var plugin = (MonoBehaviour)Activator.CreateInstance(type);
                // Only Awake is called here. Unity would also call OnEnable and, before the first
                // Update, Start, which nothing here calls.
                Call(plugin, "Awake");
                objects.Add(plugin);
            }
            // Unity: Update and the rest run in DefaultExecutionOrder's order.
            Objects = objects.OrderBy(o => o.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            Frame();
        }

        private static void Call(object o, string method)
        {
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(o, null);
        }

        // ---- one frame: Update, the coroutines, LateUpdate, then OnGUI once per event and for the Repaint ----

        private void Frame(params Event[] events)
        {
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            chat.Updated = false;
            foreach (var o in Objects) Call(o, "Update");
            MonoBehaviour.RunCoroutines();
            foreach (var o in Objects) Call(o, "LateUpdate");
            // No Layout event goes to OnGUI before each of these, while Unity sends one.
            foreach (Event e in events.Append(Mouse(EventType.Repaint)))
            {
                EventType type = e.type;
                if (type == EventType.Repaint) GUI.Drawn.Clear();
                Event.current = e;
                foreach (var o in Objects) Call(o, "OnGUI");
                if ((type == EventType.MouseDown || type == EventType.ScrollWheel) && e.type != EventType.Used)
                    world = type + " at " + (int)e.mousePosition.x + "," + (int)e.mousePosition.y;
            }
            state = "game: player input " + Yes(player.TookInput) + ", controller input " + Yes(controller.TookInput) +
                    ", menu " + (Menu.IsOpen ? "open" : "closed") + ", cursor " + Cursor.lockState +
                    (Cursor.visible ? " shown" : " hidden") + ", chat " + (chat.Updated ? "updating" : "paused") +
                    ", wheel " + ZInput.GetMouseScrollWheel() + ", world got " + world;
            // Keys are cleared after every frame, so GetKey reads a key as held for one frame
            // only, unlike Unity, which reports it for as long as it is held.
            Input.Down.Clear();
            Input.Held.Clear();
            ZInput.Wheel = 0;
        }

        private static string Yes(bool b) => b ? "yes" : "no";

        private Event Mouse(EventType type) => new Event { type = type, mousePosition = mouse };

        // ---- the player's commands ----

        public void Run(string line)
        {
            string[] parts = line.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "key":
                    var keys = arg.Split(' ').Select(k => Enum.Parse<KeyCode>(k, true)).ToList();
                    Input.Down.UnionWith(keys);
                    Input.Held.UnionWith(keys);
                    Frame(new Event { type = EventType.KeyDown, keyCode = keys[0], mousePosition = mouse });
                    break;
                case "type":
                    Frame(arg.Select(c => new Event { type = EventType.KeyDown, character = c, mousePosition = mouse }).ToArray());
                    break;
                case "click":
                    // The control showing that text, a button first; or the first control of that kind.
                    var c = GUI.Drawn.Find(d => d.Text == arg && d.Kind == "Button") ?? GUI.Drawn.Find(d => d.Text == arg) ??
                            GUI.Drawn.Find(d => d.Kind == arg);
                    if (c == null) { Console.WriteLine("Nothing on screen shows \"" + arg + "\"."); break; }
                    mouse = new Vector2(c.Rect.x + c.Rect.width / 2, c.Rect.y + c.Rect.height / 2);
                    Frame(Mouse(EventType.MouseDown), Mouse(EventType.MouseUp));
                    break;
                case "wheel":
                    ZInput.Wheel = float.Parse(arg, CultureInfo.InvariantCulture);
                    var wheel = Mouse(EventType.ScrollWheel);
                    wheel.delta = new Vector2(0, ZInput.Wheel);
                    Frame(wheel);
                    break;
                case "drag":
                    // Pressed on the title bar, just inside the window's top left corner.
                    var w = GUI.Drawn.Find(d => d.Kind == "Window");
                    if (w == null) { Console.WriteLine("No window is open."); break; }
                    float[] by = arg.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    mouse = new Vector2(w.Rect.x + 20, w.Rect.y + 20);
                    Event down = Mouse(EventType.MouseDown);
                    mouse = new Vector2(mouse.x + by[0], mouse.y + by[1]);
                    Event move = Mouse(EventType.MouseDrag);
                    move.delta = new Vector2(by[0], by[1]);
                    Frame(down, move, Mouse(EventType.MouseUp));
                    break;
                case "wait":
                    double end = clock.Elapsed.TotalSeconds + double.Parse(arg, CultureInfo.InvariantCulture);
                    while (clock.Elapsed.TotalSeconds < end)
                    {
                        Thread.Sleep(16);
                        Frame();
                    }
                    break;
                case "screen":
                    foreach (var d in GUI.Drawn)
                        if (d.Text.Length > 0 || d.Kind == "TextField" || d.Kind == "Window")
                            Console.WriteLine(d.Kind + " " + (int)d.Rect.x + "," + (int)d.Rect.y + " \"" + d.Text.Replace("\n", " | ") +
                                              "\"" + (d.Enabled ? "" : " (disabled)"));
                    Console.WriteLine(state);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                host.Run(line);
            }
        }
    }
}
