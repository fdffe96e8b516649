/*
 * Shows a searchable wiki reader window inside the game, opened and closed with a configurable
 * key. While the static Visible flag is set, Harmony patches stop the game from reading input: the
 * player and controller refuse input, the menu and chat skip their updates, the camera does not
 * lock the cursor, and the scroll wheel reads zero. Update handles toggling, a debounced search
 * and deferred link opens, and OnGUI draws the window. WikiClient coroutines fetch searches, pages
 * and images, and their callbacks write back into the fields here. Page layout runs the same
 * helpers twice: once with draw false to measure heights, then with draw true to paint.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimIngameWiki
{
    /// <summary>
    /// DefaultExecutionOrder(-32000) runs this component's Update and LateUpdate before scripts at
    /// the default order 0, so the input resets below happen before most game scripts read input in
    /// that frame.
    /// </summary>
    [BepInPlugin(Guid, "Valheim Ingame Wiki", "0.3.0")]
    [DefaultExecutionOrder(-32000)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string Guid = "cydario.valheim.ingamewiki";

        /// <summary>
        /// Bound in Awake with F7 as the default and read every Update.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> toggleKey;
        /// <summary>
        /// Static so the static Harmony patch methods can read it; this one flag switches all the
        /// input suppression on and off.
        /// </summary>
        public static bool Visible;

        /// <summary>
        /// Written back from GUI.Window every GUI event, so a dragged position persists.
        /// </summary>
        private Rect window = new Rect(80f, 60f, 860f, 600f);
        /// <summary>
        /// Current text of the search field, updated on every keystroke.
        /// </summary>
        private string query = "";
        /// <summary>
        /// The last trimmed query actually sent, so the same text is not searched twice in a row.
        /// </summary>
        private string lastQuery = "";
        /// <summary>
        /// Unscaled time of the last keystroke; -1 means no debounced search is pending.
        /// </summary>
        private float lastEdit = -1f;
        private string status = "Type to search the wiki.";
        /// <summary>
        /// Replaced as a whole by the search callback, never edited in place.
        /// </summary>
        private List<WikiHit> hits = new List<WikiHit>();

        /// <summary>
        /// Titles in visit order, used for back and forward navigation.
        /// </summary>
        private readonly List<string> history = new List<string>();
        /// <summary>
        /// Index of the current entry in history; -1 while history is empty.
        /// </summary>
        private int historyPos = -1;
        /// <summary>
        /// The page on screen; null before any page is chosen and while one is loading.
        /// </summary>
        private WikiPage page;
        /// <summary>
        /// Title of the page being fetched; callbacks compare against it so that a late response
        /// does not replace a newer choice.
        /// </summary>
        private string loadingTitle;

        /// <summary>
        /// Pages keyed by title, so revisits through history appear without a new request.
        /// </summary>
        private readonly Dictionary<string, WikiPage> pageCache = new Dictionary<string, WikiPage>();
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// A URL stays in this set once added, so a second download is never started for it.
        /// </summary>
        private readonly HashSet<string> texLoading = new HashSet<string>();

        private Vector2 hitsScroll, pageScroll;
        /// <summary>
        /// Link chips set this during OnGUI and Update opens it on the next frame. This keeps page
        /// and history from being swapped while DrawPage is still looping over page.Sections.
        /// </summary>
        private string pendingOpen;
        /// <summary>
        /// At most one search and one page fetch are tracked; starting a new one stops the previous
        /// coroutine.
        /// </summary>
        private Coroutine searchRoutine, pageRoutine;

        /// <summary>
        /// Created lazily inside OnGUI, because its constructor copies GUI.skin styles, which Unity
        /// only allows during GUI calls.
        /// </summary>
        private Styles st;

        /// <summary>
        /// CreateClassProcessor applies only the methods carrying HarmonyPatch attributes.
        /// SkipWhenVisible and NoScroll have none and are applied by name through TryPatch. A
        /// prefix that returns false makes Harmony skip the original method.
        /// </summary>
        [HarmonyPatch]
        private static class InputPatches
        {
            // While visible, the game must not take any input.
            [HarmonyPatch(typeof(Player), "TakeInput")]
            [HarmonyPostfix]
            private static void PlayerTakeInput(ref bool __result)
            {
                // The postfix overwrites whatever the game computed, so input is refused for the
                // whole time the window is open.
                if (Visible) __result = false;
            }

            [HarmonyPatch(typeof(PlayerController), "TakeInput")]
            [HarmonyPostfix]
            private static void ControllerTakeInput(ref bool __result)
            {
                if (Visible) __result = false;
            }

            // Pause/escape menu.
            [HarmonyPatch(typeof(Menu), "Update")]
            [HarmonyPrefix]
            private static bool MenuUpdate()
            {
                // Returning false skips Menu.Update, so keys pressed while reading do not open or
                // drive the menu.
                return !Visible;
            }

            // Stop the camera from capturing (locking) the cursor.
            [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
            [HarmonyPrefix]
            private static bool CameraCapture()
            {
                return !Visible;
            }

            /// <summary>
            /// Prefix for Chat.Update. Its target is looked up by name in Awake, so a missing type
            /// only logs a warning.
            /// </summary>
            internal static bool SkipWhenVisible()
            {
                return !Visible;
            }

            /// <summary>
            /// Postfix for ZInput.GetMouseScrollWheel: the game sees no scrolling while the window
            /// is open, but the GUI still receives ScrollWheel events.
            /// </summary>
            internal static void NoScroll(ref float __result)
            {
                if (Visible) __result = 0f;
            }
        }

        private void Awake()
        {
            // Reads the entry from the plugin's config file under section General, creating it
            // with the default if it is absent.
            toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Key to open/close the wiki window.");
            var harmony = new Harmony(Guid);
            // The attribute-driven patches are applied first. The next two go through TryPatch,
            // which catches failures, so a missing target leaves the rest of the plugin working.
            harmony.CreateClassProcessor(typeof(InputPatches)).Patch();
            TryPatch(harmony, AccessTools.TypeByName("Chat"), "Update", nameof(InputPatches.SkipWhenVisible));
            TryPatch(harmony, AccessTools.TypeByName("ZInput"), "GetMouseScrollWheel",
                nameof(InputPatches.NoScroll), false);
        }

        /// <summary>
        /// Resolves the target by type and method name, finds the patch method on InputPatches by
        /// name, and applies it as a prefix or postfix. Any missing piece or exception becomes a
        /// logged warning instead of stopping plugin load.
        /// </summary>
        private void TryPatch(Harmony harmony, Type type, string method, string patch, bool prefix = true)
        {
            try
            {
                if (type == null)
                {
                    Logger.LogWarning("Type not found for patch " + method);
                    return;
                }
                var original = AccessTools.Method(type, method);
                if (original == null)
                {
                    Logger.LogWarning("Method not found: " + type.Name + "." + method);
                    return;
                }
                // NonPublic must be included because SkipWhenVisible and NoScroll are internal.
                var h = new HarmonyMethod(typeof(InputPatches).GetMethod(patch,
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic));
                if (prefix) harmony.Patch(original, prefix: h);
                else harmony.Patch(original, postfix: h);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Patch failed " + type.Name + "." + method + ": " + ex.Message);
            }
        }

        private void Update()
        {
            // Cleared before the call, so an open that sets a new pendingOpen is not lost or run
            // twice.
            if (pendingOpen != null)
            {
                string t = pendingOpen;
                pendingOpen = null;
                OpenFromSearch(t);
            }

            // IsDown is true only on the frame the shortcut is pressed, so holding the key toggles
            // once.
            if (toggleKey.Value.IsDown())
                Visible = !Visible;
            if (Visible && Input.GetKeyDown(KeyCode.Escape))
            {
                Visible = false;
                Input.ResetInputAxes();     // the Escape that closes the window must not open the game's menu
            }

            // Debounce: the search fires once 0.5 s of unscaled time has passed since the last
            // keystroke. For example, keystrokes at 10.0 and 10.3 fire the search at about 10.8.
            // Unscaled time keeps this working when the game's timeScale is 0. Resetting lastEdit
            // makes it fire only once.
            if (Visible && lastEdit >= 0 && Time.unscaledTime - lastEdit > 0.5f)
            {
                lastEdit = -1f;
                RunSearch();
            }

            // Runs on every open frame, together with the LateUpdate reset, so game scripts later
            // in the frame see all axes and buttons at zero.
            if (Visible) Input.ResetInputAxes();
        }

        private void LateUpdate()
        {
            if (Visible) Input.ResetInputAxes();
        }

        private void OnGUI()
        {
            // Nothing is drawn and no cursor changes are made while closed.
            if (!Visible) return;
            if (st == null) st = new Styles();

            // The game can re-lock or hide the cursor, so it is unlocked on every GUI event while
            // the window is open.
            if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // A fixed window id keeps Unity's window state stable across frames; the returned rect
            // includes any drag.
            window = GUI.Window(0x77696B69, window, Draw, "", st.Window);

            // Keep clicks and scrolling off the world while the reader is in use.
            if (window.Contains(Event.current.mousePosition) &&
                (Event.current.type == EventType.MouseDown || Event.current.type == EventType.ScrollWheel))
                Event.current.Use();
        }

        // ---- UI ----------------------------------------------------------

        private void Draw(int id)
        {
            float w = window.width;
            float h = window.height;

            // Header row: the title, then a close button 38 px from the right edge.
            GUI.Label(new Rect(16, 8, w - 100, 30), "Valheim Wiki", st.Title);
            if (GUI.Button(new Rect(w - 38, 8, 28, 28), "X", st.Button))
                Visible = false;
            // Drag only where there are no buttons.
            GUI.DragWindow(new Rect(0, 0, w - 44, 40));

            float y = 46f;
            // GUI.enabled greys out the following button. Back needs an entry before the current
            // one; forward needs one after it.
            GUI.enabled = historyPos > 0;
            if (GUI.Button(new Rect(16, y, 32, 30), "<", st.Button)) Navigate(historyPos - 1);
            GUI.enabled = historyPos >= 0 && historyPos < history.Count - 1;
            if (GUI.Button(new Rect(52, y, 32, 30), ">", st.Button)) Navigate(historyPos + 1);
            GUI.enabled = true;

            // Naming the field lets the Enter check below confirm that the keystroke was meant for
            // it.
            GUI.SetNextControlName("q");
            // Field width is the window minus the 92 px left offset, the 16 px right margin and
            // the 90 px Search button; at 860 wide that is 662.
            string nq = GUI.TextField(new Rect(92, y, w - 92 - 16 - 90, 30), query, st.Input);
            if (nq != query)
            {
                query = nq;
                lastEdit = Time.unscaledTime;
            }
            bool enter = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return &&
                         GUI.GetNameOfFocusedControl() == "q";
            // Using the event here means the Return key is not handled a second time by other
            // controls.
            if (enter) Event.current.Use();
            if (GUI.Button(new Rect(w - 16 - 90, y, 90, 30), "Search", st.Button) || enter)
            {
                // An explicit search cancels the pending debounce. RunSearch still ignores a query
                // equal to lastQuery.
                lastEdit = -1f;
                RunSearch();
            }

            GUI.Label(new Rect(16, y + 36, w - 32, 22), status, st.Muted);

            // The body starts at 46 + 36 + 26 = 108. With the default height of 600, bodyH is 600
            // - 108 - 14 = 478.
            float bodyTop = y + 36 + 26;
            float bodyH = h - bodyTop - 14;
            DrawResults(new Rect(16, bodyTop, 300, bodyH));
            // Results take a 300 px column; the page column starts 10 px after it and ends 16 px
            // from the right, which is 518 px at the default width.
            DrawPage(new Rect(326, bodyTop, w - 326 - 16, bodyH));
        }

        private void DrawResults(Rect r)
        {
            GUI.Box(r, GUIContent.none, st.Panel);
            // Each result row takes 66 px (62 plus a 4 px gap). The view is at least as tall as
            // the panel, and 20 px narrower to leave room for the scrollbar; 10 hits give a 660 px
            // view.
            Rect view = new Rect(0, 0, r.width - 20, Mathf.Max(hits.Count * 66f, r.height));
            hitsScroll = GUI.BeginScrollView(r, hitsScroll, view);

            for (int i = 0; i < hits.Count; i++)
            {
                WikiHit hit = hits[i];
                Rect row = new Rect(4, i * 66f + 4, view.width - 8, 62);
                // A row is highlighted when its page is shown or is still loading.
                bool current = (page != null && page.Title == hit.Title) || loadingTitle == hit.Title;
                // An empty-content button is drawn first, then the thumbnail and labels are drawn
                // over it, so the whole row is clickable.
                if (GUI.Button(row, GUIContent.none, current ? st.RowSelected : st.Row))
                    OpenFromSearch(hit.Title);

                // Tex returns null until the download finishes, so thumbnails appear on a later
                // frame.
                Texture2D tex = Tex(hit.ThumbUrl);
                if (tex != null) GUI.DrawTexture(new Rect(row.x + 6, row.y + 6, 48, 48), tex, ScaleMode.ScaleToFit);
                float tl = row.x + 60;
                GUI.Label(new Rect(tl, row.y + 2, row.width - 64, 20), hit.Title, st.RowTitle);
                GUI.Label(new Rect(tl, row.y + 22, row.width - 64, 38), hit.Summary, st.RowSummary);
            }

            GUI.EndScrollView();
        }

        private void DrawPage(Rect r)
        {
            GUI.Box(r, GUIContent.none, st.Panel);
            // With no page, the panel shows either the loading title or a prompt.
            if (page == null)
            {
                GUI.Label(r, loadingTitle != null ? "Loading " + loadingTitle + "..." : "Select a result to read it here.", st.Centered);
                return;
            }

            // 36 px covers the scrollbar and margins. With an infobox the text column loses 250 +
            // 12 px: a 518 px panel gives avail 482 and textWidth 220.
            float avail = r.width - 36;
            bool hasBox = page.Info != null;
            float textWidth = hasBox ? avail - 250 - 12 : avail;
            // Measuring only: with draw false, DrawInfobox returns the box height and paints
            // nothing.
            float boxHeight = hasBox ? DrawInfobox(page.Info, 0, 0, 250, false) : 0;

            // This first pass sums heights using the same helpers as the drawing loop below, so
            // the scroll view is tall enough. Any change to the drawing needs a matching change
            // here.
            float contentH = 8;
            Texture2D mainImg = Tex(page.ImageUrl);
            float titleH = 34;
            contentH += titleH;
            // The main image is capped at 200 px of height.
            float imgH = mainImg != null ? Mathf.Min(mainImg.height, 200) : 0;

            var sectionHeights = new List<float>();
            foreach (WikiSection s in page.Sections)
            {
                float sh = 0;
                if (s.Heading != null)
                    sh += st.Heading(s.Level).CalcHeight(new GUIContent(s.Heading), textWidth) + 6;
                if (s.Text.Length > 0)
                    sh += st.Body.CalcHeight(new GUIContent(s.Text), textWidth) + 8;
                sh += Extras(s, textWidth, 0, 0, false);
                sh += Chips(s.Links, textWidth, 0, 0, false, true);
                sectionHeights.Add(sh);
                contentH += sh;
            }
            contentH += imgH + 50;
            // With an infobox, the content is made at least as tall as the title plus the box, so
            // a long box beside short text can still be scrolled to its end.
            if (hasBox) contentH = Mathf.Max(contentH, 8 + titleH + boxHeight + 20);

            Rect view = new Rect(0, 0, r.width - 20, contentH);
            pageScroll = GUI.BeginScrollView(r, pageScroll, view);

            float y = 8;
            GUI.Label(new Rect(14, y, avail - 150, titleH), page.Title, st.PageTitle);
            if (GUI.Button(new Rect(view.width - 150, y + 2, 140, 26), "Open in browser", st.Button))
                Application.OpenURL(WikiClient.PageUrl(page.Title));
            y += titleH;

            // The infobox is positioned to the right of the text column and starts under the
            // title, independent of y, so the sections flow beside it.
            if (hasBox) DrawInfobox(page.Info, 14 + textWidth + 12, y, 250, true);

            if (mainImg != null)
            {
                // The scale never exceeds 1, so images only shrink: a 400x300 image gives s =
                // 0.667 and is drawn at 267x200.
                float s = Mathf.Min(1f, 200f / mainImg.height);
                GUI.DrawTexture(new Rect(14, y, mainImg.width * s, mainImg.height * s), mainImg, ScaleMode.ScaleToFit);
                y += imgH + 8;
            }

            for (int i = 0; i < page.Sections.Count; i++)
            {
                WikiSection s = page.Sections[i];
                if (s.Heading != null)
                {
                    float hh = st.Heading(s.Level).CalcHeight(new GUIContent(s.Heading), textWidth);
                    GUI.Label(new Rect(14, y, textWidth, hh), s.Heading, st.Heading(s.Level));
                    y += hh;
                    GUI.DrawTexture(new Rect(14, y, textWidth, 1), Styles.Gold);
                    y += 5;
                }
                if (s.Text.Length > 0)
                {
                    float bh = st.Body.CalcHeight(new GUIContent(s.Text), textWidth);
                    GUI.Label(new Rect(14, y, textWidth, bh), s.Text, st.Body);
                    y += bh + 8;
                }
                y += Extras(s, textWidth, 14, y, true);
                y += Chips(s.Links, textWidth, 14, y, true, true);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Measures, and when draw is true paints, a section's image grid and tables below (x0,
        /// y0), returning the height used. Space for images is reserved even before their textures
        /// load, so the layout does not jump when they arrive.
        /// </summary>
        private float Extras(WikiSection s, float width, float x0, float y0, bool draw)
        {
            float used = 0;
            if (s.Images.Count > 0)
            {
                float xx = 0;
                foreach (string imgUrl in s.Images)
                {
                    Texture2D img = Tex(imgUrl);
                    // Images advance in 70 px steps and wrap when the next 64 px would overflow,
                    // unless the row is still empty. At width 220, images sit at 0, 70 and 140;
                    // the fourth would need 274 px, so it wraps and adds 70.
                    if (xx + 64 > width && xx > 0) { xx = 0; used += 70; }
                    if (draw && img != null)
                        GUI.DrawTexture(new Rect(x0 + xx, y0 + used, 64, 64), img, ScaleMode.ScaleToFit);
                    xx += 70;
                }
                // 72 px for the last image row, whether or not it is full.
                used += 72;
            }

            foreach (List<List<string>> table in s.Tables)
            {
                // The column count is the widest row's cell count, at least 1; every column gets
                // an equal share, and shorter rows leave their right columns blank.
                int cols = 1;
                foreach (List<string> row in table)
                    cols = Mathf.Max(cols, row.Count);
                float cw = width / cols;
                foreach (List<string> row in table)
                {
                    float rh = 0;
                    for (int c = 0; c < row.Count; c++)
                        rh = Mathf.Max(rh, st.Cell.CalcHeight(new GUIContent(row[c]), cw - 8));
                    // A row's height is its tallest wrapped cell plus 6, and a 1 px rule follows
                    // each row.
                    rh += 6;
                    if (draw)
                    {
                        for (int c = 0; c < row.Count; c++)
                            GUI.Label(new Rect(x0 + c * cw + 4, y0 + used + 3, cw - 8, rh - 3), row[c], st.Cell);
                        GUI.DrawTexture(new Rect(x0, y0 + used + rh, width, 1), Styles.Line);
                    }
                    used += rh + 1;
                }
                used += 10;
            }
            return used;
        }

        /// <summary>
        /// Lays out infobox rows from (x, y) at width w and returns the total height. In draw mode
        /// it first calls itself in measuring mode to size the background box, then paints the rows
        /// over it.
        /// </summary>
        private float DrawInfobox(Infobox info, float x, float y, float w, bool draw)
        {
            float top = y;
            if (draw) GUI.Box(new Rect(x, y, w, DrawInfobox(info, x, y, w, false)), GUIContent.none, st.Panel);
            foreach (InfoRow row in info.Rows)
            {
                // A header row is a full-width accent band with centred text.
                if (row.Header != null)
                {
                    float hh = st.InfoHead.CalcHeight(new GUIContent(row.Header), w - 8) + 8;
                    if (draw)
                    {
                        GUI.DrawTexture(new Rect(x, y, w, hh), Styles.Accent);
                        GUI.Label(new Rect(x + 4, y + 4, w - 8, hh - 4), row.Header, st.InfoHead);
                    }
                    y += hh;
                    continue;
                }

                float rowH = 0;
                int cols = row.Cells.Count;
                // Stacked rows put every cell side by side in equal columns, each with a centred
                // label over its value and chips beneath. The row height is the tallest column
                // plus a 6 px bottom pad.
                if (row.Stacked)
                {
                    float cw = w / cols;
                    for (int c = 0; c < cols; c++)
                    {
                        InfoCell cell = row.Cells[c];
                        float cx = x + c * cw;
                        float yy = y + 6;
                        if (cell.Label.Length > 0)
                        {
                            float lh = st.InfoLabel.CalcHeight(new GUIContent(cell.Label), cw - 12);
                            if (draw) GUI.Label(new Rect(cx + 6, yy, cw - 12, lh), cell.Label, st.InfoLabelC);
                            yy += lh;
                        }
                        float vh = st.InfoValue.CalcHeight(new GUIContent(cell.Value), cw - 12);
                        if (draw) GUI.Label(new Rect(cx + 6, yy, cw - 12, vh), cell.Value, st.InfoValueC);
                        yy += vh;
                        yy += Chips(cell.Links, cw - 12, cx + 6, yy, draw, false);
                        rowH = Mathf.Max(rowH, yy - y + 6);
                    }
                    if (draw)
                        for (int c = 1; c < cols; c++)
                            GUI.DrawTexture(new Rect(x + c * cw, y, 1, rowH), Styles.Line);
                }
                else
                {
                    // Otherwise only the first cell is laid out: the label in the left 36 % and
                    // the value to its right. At w = 250, labelW is 90 and valW is 142.
                    InfoCell cell = row.Cells[0];
                    float labelW = w * 0.36f;
                    float valW = w - labelW - 18;
                    float lh = st.InfoLabel.CalcHeight(new GUIContent(cell.Label), labelW - 6);
                    float vh = st.InfoValue.CalcHeight(new GUIContent(cell.Value), valW);
                    // Chips start just under the value text; their height is added to the value's
                    // height when sizing the row.
                    float extra = Chips(cell.Links, valW, x + labelW + 6, y + 6 + vh, draw, false);
                    if (draw)
                    {
                        GUI.Label(new Rect(x + 6, y + 6, labelW - 6, lh), cell.Label, st.InfoLabel);
                        GUI.Label(new Rect(x + labelW + 6, y + 6, valW, vh), cell.Value, st.InfoValue);
                    }
                    rowH = Mathf.Max(lh, vh + extra) + 12;
                }
                if (draw) GUI.DrawTexture(new Rect(x, y + rowH, w, 1), Styles.Line);
                y += rowH + 1;
            }
            return y - top;
        }

        private float Chips(List<string> links, float width, float x0, float y0, bool draw, bool label)
        {
            if (links.Count == 0) return 0;
            float xx = 0, yy = 0;
            string clicked = null;
            if (label && draw) GUI.Label(new Rect(x0, y0, width, 18), "Links:", st.Muted);
            yy = label ? 20 : 0;
            foreach (string link in links)
            {
                // Chip width is its text size plus 4, capped at the full width so a long link
                // never needs more than one line.
                float cw = Mathf.Min(st.Chip.CalcSize(new GUIContent(link)).x + 4, width);
                // With width 220 and two 100 px chips, the second ends at 206 and fits; the next
                // starts at 212 and wraps.
                if (xx + cw > width && xx > 0) { xx = 0; yy += 30; }
                if (draw && GUI.Button(new Rect(x0 + xx, y0 + yy, cw, 24), link, st.Chip))
                    clicked = link;
                xx += cw + 6;
            }
            // The click is only recorded here and opened by Update on the next frame.
            if (clicked != null) pendingOpen = clicked;
            return yy + 24 + 10;
        }

        // ---- actions -----------------------------------------------------

        private void RunSearch()
        {
            // Surrounding spaces are ignored: "  ax " is sent as "ax". Shorter queries and repeats
            // of the last one are skipped.
            string q = query.Trim();
            if (q.Length < 2 || q == lastQuery) return;
            lastQuery = q;
            status = "Searching...";
            // Stopping the previous search means only the latest query's callbacks can write to
            // hits and status.
            if (searchRoutine != null) StopCoroutine(searchRoutine);
            searchRoutine = StartCoroutine(WikiClient.Search(q,
                r =>
                {
                    hits = r;
                    hitsScroll = Vector2.zero;
                    status = r.Count == 0 ? "No results." : r.Count + " result(s).";
                },
                e =>
                {
                    status = "Error: " + e;
                    // Clearing lastQuery lets the same text be retried after a failure.
                    lastQuery = "";
                }));
        }

        /// <summary>
        /// Browser-style history: entries after the current one are dropped before appending. With
        /// [A, B, C] at position 0, opening D gives [A, D] at position 1.
        /// </summary>
        private void OpenFromSearch(string title)
        {
            if (historyPos < history.Count - 1)
                history.RemoveRange(historyPos + 1, history.Count - historyPos - 1);
            history.Add(title);
            historyPos = history.Count - 1;
            Load(title);
        }

        /// <summary>
        /// Moves within history without changing it; out-of-range positions are ignored.
        /// </summary>
        private void Navigate(int pos)
        {
            if (pos < 0 || pos >= history.Count) return;
            historyPos = pos;
            Load(history[pos]);
        }

        /// <summary>
        /// Shows a cached page at once. Otherwise it clears the view, records the title as loading
        /// and starts a fetch, stopping any earlier page fetch.
        /// </summary>
        private void Load(string title)
        {
            pageScroll = Vector2.zero;
            if (pageCache.TryGetValue(title, out WikiPage cached))
            {
                page = cached;
                loadingTitle = null;
                return;
            }
            loadingTitle = title;
            page = null;
            if (pageRoutine != null) StopCoroutine(pageRoutine);
            pageRoutine = StartCoroutine(WikiClient.GetPage(title,
                p =>
                {
                    // Stored in the cache even if the user has moved on, so a later visit to this
                    // title is instant.
                    pageCache[title] = p;
                    // Only shown if this title is still the one awaited. A newer Load changes
                    // loadingTitle, including a cache hit, which sets it to null.
                    if (loadingTitle == title)
                    {
                        page = p;
                        loadingTitle = null;
                    }
                },
                e =>
                {
                    if (loadingTitle == title)
                    {
                        loadingTitle = null;
                        status = "Error: " + e;
                    }
                }));
        }

        /// <summary>
        /// Returns the cached texture or null. The first call for a URL starts a download whose
        /// callback fills the dictionary, and callers simply ask again every frame until it
        /// arrives.
        /// </summary>
        private Texture2D Tex(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (textures.TryGetValue(url, out Texture2D t)) return t;
            if (texLoading.Add(url))
                StartCoroutine(WikiClient.GetTexture(url, tex => textures[url] = tex));
            return null;
        }

        // ---- styling -----------------------------------------------------

        private class Styles
        {
            public GUIStyle Window, Panel, Title, PageTitle, Button, Input, Muted, Centered;
            public GUIStyle Row, RowSelected, RowTitle, RowSummary;
            public GUIStyle Body, Cell, Chip, InfoHead, InfoLabel, InfoLabelC, InfoValue, InfoValueC;
            private readonly GUIStyle[] heads = new GUIStyle[4];
            public readonly static Color GoldC = new Color(0.83f, 0.62f, 0.25f);
            /// <summary>
            /// Solid 1x1 textures are stretched by GUI.DrawTexture to paint rules and bands of that
            /// colour.
            /// </summary>
            public readonly static Texture2D Gold = Solid(GoldC);
            public readonly static Texture2D Accent = Solid(new Color(0.85f, 0.40f, 0.15f));
            public readonly static Texture2D Line = Solid(new Color(0.30f, 0.22f, 0.10f));
            private readonly static Color Text = new Color(0.92f, 0.88f, 0.80f);

            /// <summary>
            /// Level 2 maps to heads[0] (22 pt, gold), 3 to 19 pt, 4 to 16 pt, and 5 or deeper to
            /// 13 pt; levels below 2 also use heads[0].
            /// </summary>
            public GUIStyle Heading(int level) { return heads[Mathf.Clamp(level - 2, 0, 3)]; }

            private static Texture2D Solid(Color c)
            {
                var t = new Texture2D(1, 1);
                t.SetPixel(0, 0, c);
                t.Apply();
                // HideAndDontSave keeps the generated texture hidden, out of scenes, and from
                // being unloaded as an unused asset.
                t.hideFlags = HideFlags.HideAndDontSave;
                return t;
            }

            /// <summary>
            /// An 8x8 fill with a 1 px outline. Paired with a style border of 2, it stretches to
            /// any size while keeping crisp edges.
            /// </summary>
            private static Texture2D Border(Color fill, Color border)
            {
                var t = new Texture2D(8, 8);
                for (int xx = 0; xx < 8; xx++)
                    for (int yy = 0; yy < 8; yy++)
                        t.SetPixel(xx, yy, xx == 0 || yy == 0 || xx == 7 || yy == 7 ? border : fill);
                t.Apply();
                t.hideFlags = HideFlags.HideAndDontSave;
                return t;
            }

            public Styles()
            {
                Font averia = null;
                // FindObjectsOfTypeAll also finds loaded fonts that no scene object uses; the
                // first name match wins.
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    if (f.name == "AveriaSerifLibre-Regular") { averia = f; break; }
                Font norse = null;
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    if (f.name == "Norse" || f.name == "Norsebold") { norse = f; break; }
                // If no matching heading font is found, the body font stands in. If that is
                // missing too, Label keeps the skin's own font.
                if (norse == null) norse = averia;

                var bg = new Color(0.07f, 0.05f, 0.035f, 0.96f);
                var panelC = new Color(0.12f, 0.09f, 0.06f, 0.90f);
                var goldDim = new Color(0.55f, 0.40f, 0.17f);
                Window = new GUIStyle(GUI.skin.window)
                {
                    padding = new RectOffset(0, 0, 0, 0),
                    border = new RectOffset(2, 2, 2, 2)
                };
                SetBg(Window, Border(bg, goldDim));
                Panel = new GUIStyle(GUI.skin.box) { border = new RectOffset(2, 2, 2, 2) };
                SetBg(Panel, Border(panelC, new Color(0.30f, 0.22f, 0.10f)));

                Title = Label(norse, 24, GoldC, FontStyle.Normal);
                PageTitle = Label(norse, 24, GoldC, FontStyle.Normal);
                Muted = Label(averia, 13, new Color(0.65f, 0.60f, 0.50f), FontStyle.Italic);
                Centered = Label(averia, 16, new Color(0.65f, 0.60f, 0.50f), FontStyle.Italic);
                Centered.alignment = TextAnchor.MiddleCenter;
                Body = Label(averia, 15, Text, FontStyle.Normal);
                Body.wordWrap = true;
                Cell = Label(averia, 13, Text, FontStyle.Normal);
                Cell.wordWrap = true;

                RowTitle = Label(norse, 16, GoldC, FontStyle.Normal);
                RowSummary = Label(averia, 12, new Color(0.78f, 0.74f, 0.66f), FontStyle.Normal);
                RowSummary.wordWrap = true;
                RowSummary.clipping = TextClipping.Clip;
                for (int i = 0; i < heads.Length; i++)
                {
                    // Heading sizes step down 3 pt per level from 22; only the top level is gold.
                    heads[i] = Label(norse, 22 - i * 3,
                        i == 0 ? GoldC : new Color(0.9f, 0.75f, 0.45f), FontStyle.Normal);
                    heads[i].wordWrap = true;
                }

                Button = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 14,
                    font = averia,
                    alignment = TextAnchor.MiddleCenter
                };
                SetBg(Button, Border(new Color(0.20f, 0.14f, 0.08f), goldDim),
                    Border(new Color(0.32f, 0.22f, 0.10f), GoldC),
                    Border(new Color(0.40f, 0.28f, 0.12f), GoldC));
                SetText(Button, Text);
                Button.border = new RectOffset(2, 2, 2, 2);

                InfoHead = Label(averia, 15, new Color(0.10f, 0.05f, 0.02f), FontStyle.Bold);
                InfoHead.alignment = TextAnchor.MiddleCenter;
                InfoHead.wordWrap = true;
                InfoLabel = Label(averia, 13, GoldC, FontStyle.Bold);
                InfoLabel.wordWrap = true;
                InfoLabelC = new GUIStyle(InfoLabel) { alignment = TextAnchor.UpperCenter };
                InfoValue = Label(averia, 13, Text, FontStyle.Normal);
                InfoValue.wordWrap = true;
                InfoValueC = new GUIStyle(InfoValue) { alignment = TextAnchor.UpperCenter };

                Chip = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 13,
                    font = averia,
                    padding = new RectOffset(8, 8, 2, 2)
                };
                SetBg(Chip, Border(new Color(0.10f, 0.12f, 0.20f), new Color(0.40f, 0.45f, 0.70f)),
                    Border(new Color(0.16f, 0.20f, 0.33f), GoldC),
                    Border(new Color(0.20f, 0.25f, 0.40f), GoldC));
                SetText(Chip, new Color(0.65f, 0.78f, 1f));
                Chip.border = new RectOffset(2, 2, 2, 2);

                Input = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = 15,
                    font = averia,
                    padding = new RectOffset(8, 8, 6, 6)
                };
                SetBg(Input, Border(new Color(0.04f, 0.03f, 0.02f), goldDim),
                    Border(new Color(0.04f, 0.03f, 0.02f), GoldC),
                    Border(new Color(0.04f, 0.03f, 0.02f), GoldC));
                SetText(Input, Text);
                Input.border = new RectOffset(2, 2, 2, 2);

                Row = new GUIStyle(GUI.skin.button) { border = new RectOffset(2, 2, 2, 2) };
                SetBg(Row, Border(new Color(0.16f, 0.12f, 0.08f), new Color(0.25f, 0.18f, 0.09f)),
                    Border(new Color(0.24f, 0.17f, 0.09f), GoldC),
                    Border(new Color(0.30f, 0.21f, 0.10f), GoldC));
                RowSelected = new GUIStyle(Row);
                Texture2D sel = Border(new Color(0.28f, 0.20f, 0.09f), GoldC);
                // The same texture is used for every state, so a selected row does not change on
                // hover or press.
                SetBg(RowSelected, sel, sel, sel);
            }

            private static GUIStyle Label(Font f, int size, Color c, FontStyle fs)
            {
                // richText is off, so angle brackets in wiki text are shown as typed rather than
                // read as markup.
                var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, richText = false };
                if (f != null) s.font = f;
                SetText(s, c);
                return s;
            }

            /// <summary>
            /// Fills all eight style states. Hover falls back to normal, and active to hover then
            /// normal; focus uses the hover texture, so a focused text field keeps its gold border.
            /// </summary>
            private static void SetBg(GUIStyle s, Texture2D normal, Texture2D hover = null, Texture2D active = null)
            {
                s.normal.background = normal;
                s.onNormal.background = normal;
                s.focused.background = hover ?? normal;
                s.onFocused.background = hover ?? normal;
                s.hover.background = hover ?? normal;
                s.onHover.background = hover ?? normal;
                s.active.background = active ?? hover ?? normal;
                s.onActive.background = active ?? hover ?? normal;
            }

            /// <summary>
            /// Text keeps one colour in every state, so only the background changes on hover or
            /// press.
            /// </summary>
            private static void SetText(GUIStyle s, Color c)
            {
                s.normal.textColor = s.hover.textColor = s.focused.textColor = s.active.textColor = c;
                s.onNormal.textColor = s.onHover.textColor = s.onFocused.textColor = s.onActive.textColor = c;
            }
        }
    }
}
