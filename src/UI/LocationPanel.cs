/*
 * Draws a centred IMGUI panel for finding and pinning map locations and runs its input. A
 * configurable key opens and closes it. Update handles the key toggle and unlocks the cursor, and
 * it swallows game input while the panel is visible. OnGUI draws a fixed window whose DrawWindow
 * callback renders the header, three tabs (category checklist, free-text search, quick-find
 * toggles) and a footer for each tab. Actions go to WorldMapPinner, and categories are read from
 * LocationConfig. Update and the window callback can both see the same key press, so frame stamps
 * (_openedFrame, _searchedFrame) stop it acting twice.
 */
using LocationFinder.Core;
using UnityEngine;

namespace LocationFinder.UI
{
    public class LocationPanel : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it stays null until the component has awoken; a later instance
        /// replaces the reference.
        /// </summary>
        public static LocationPanel Instance { get; private set; }

        /// <summary>
        /// Recomputed by OnGUI after each window draw and cleared by Close, because OnGUI stops
        /// updating it once the panel is hidden.
        /// </summary>
        public bool IsMouseOverPanel { get; private set; } = false;

        private bool    _visible      = false;
        /// <summary>
        /// Starting at -10 keeps IsBlockingInput false at startup: Time.time begins near 0, and 0 -
        /// (-10) = 10 is far above CloseCooldown.
        /// </summary>
        private float   _closedAt     = -10f;   // Time.time when last closed
        /// <summary>
        /// Compared with Time.frameCount in DrawWindow, so the key press that opened the panel
        /// cannot close it in the same frame.
        /// </summary>
        private int     _openedFrame  = -1;     // Time.frameCount when last opened
        private int     _searchedFrame = -1;    // Time.frameCount of the last search
        /// <summary>
        /// Seconds that IsBlockingInput stays true after Close.
        /// </summary>
        private const  float CloseCooldown = 0.05f;
        /// <summary>
        /// Seconds a status message stays on screen; Update counts _statusTimer down toward it.
        /// </summary>
        private const  float StatusDuration = 4f;

        public  bool IsVisible        => _visible;
        /// <summary>
        /// Example: closed at Time.time 12.00, so at 12.03 the difference 0.03 is below 0.05 and
        /// input is still blocked; at 12.06 it is not.
        /// </summary>
        public  bool IsBlockingInput  => _visible || (Time.time - _closedAt) < CloseCooldown;

        // ── Tabs ─────────────────────────────────────────────────────────────
        private int    _tab         = 0;
        private string _searchInput = "";
        private string _searchStatus = "";
        /// <summary>
        /// A status message is drawn only while this is above zero, and only the search tab draws
        /// it.
        /// </summary>
        private float  _statusTimer  = 0f;
        /// <summary>
        /// One scroll position is shared by all three tabs, so Open and every tab switch reset it
        /// to the top.
        /// </summary>
        private Vector2 _scrollPos   = Vector2.zero;

        // ── Window ───────────────────────────────────────────────────────────
        private const float PanelW = 420f;
        /// <summary>
        /// Layout sizes in pixels; DrawWindow derives the content height from these values.
        /// </summary>
        private const float PanelH = 520f;
        private const float TabH   = 32f;
        private const float FootH  = 80f;
        private const float Pad    = 12f;

        // ── Colors ───────────────────────────────────────────────────────────
        private static readonly Color C_Yellow   = new Color(1f,    0.85f, 0.35f, 1f);
        private static readonly Color C_YellowDim= new Color(0.78f, 0.62f, 0.2f,  1f);
        private static readonly Color C_White    = new Color(1f,    1f,    1f,    1f);
        private static readonly Color C_SubText  = new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color C_Shadow   = new Color(0f,    0f,    0f,    0.85f);
        private static readonly Color C_DarkBox  = new Color(0.05f, 0.03f, 0.01f, 0.94f);
        private static readonly Color C_TabOn    = new Color(0.20f, 0.14f, 0.03f, 1f);
        private static readonly Color C_TabOff   = new Color(0.10f, 0.07f, 0.01f, 0.90f);
        /// <summary>
        /// Low-alpha overlay filled under the row the mouse is over.
        /// </summary>
        private static readonly Color C_RowHover = new Color(1f,    0.75f, 0.2f, 0.10f);
        private static readonly Color C_Green    = new Color(0.4f,  0.9f,  0.4f,  1f);
        private static readonly Color C_Red      = new Color(0.9f,  0.4f,  0.4f,  1f);
        private static readonly Color C_Border   = new Color(0.55f, 0.42f, 0.12f, 1f);

        // ── Styles ───────────────────────────────────────────────────────────
        private GUIStyle _titleStyle, _tabOnStyle, _tabOffStyle;
        /// <summary>
        /// Built lazily by BuildStyles from OnGUI, because GUI.skin may only be used during OnGUI.
        /// </summary>
        private GUIStyle _labelStyle, _subStyle, _btnStyle;
        private GUIStyle _inputStyle, _statusOkStyle, _statusErrStyle, _checkStyle;
        private bool     _stylesBuilt = false;

        /// <summary>
        /// Window identifier passed to GUI.Window; IMGUI uses it to tell this window apart from
        /// others.
        /// </summary>
        private const int WindowId = 1280262977;

        /// <summary>
        /// Gates the user32 calls so they run only on Windows.
        /// </summary>
        private static readonly bool _isWindows =
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        /// <summary>
        /// Reads the OS cursor position and sets it to the same point, so the cursor does not move.
        /// Exceptions are logged as warnings and not rethrown.
        /// </summary>
        private static void WarpCursor()
        {
            if (!_isWindows) return;
            try { if (GetCursorPos(out POINT c)) SetCursorPos(c.X, c.Y); }
            catch (System.Exception ex) { LocationFinderPlugin.Log.LogWarning($"[LocationFinder] WarpCursor failed: {ex.Message}"); }
        }

        /// <summary>
        /// Two sequential ints, matching the layout GetCursorPos writes into.
        /// </summary>
        private struct POINT { public int X; public int Y; }

        void Awake() => Instance = this;

        /// <summary>
        /// The status timer runs down in both states. While the panel is visible, the cursor is
        /// forced free every frame, and Escape or the panel key closes it. Enter on the search tab
        /// searches. While hidden, the panel opens only if a local player exists and no chat,
        /// console, inventory, menu or text input is up.
        /// </summary>
        void Update()
        {
            if (_statusTimer > 0f) _statusTimer -= Time.deltaTime;

            if (_visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible   = true;
                // Close on Escape / configurable key.
                if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(LocationFinderPlugin.PanelKey.Value))
                    Close();
                if (_tab == 1 && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                    DoSearch();
                // Clears input for the rest of this frame, so game movement and button checks do
                // not react while the panel is open.
                Input.ResetInputAxes();
            }
            else
            {
                // When Chat.instance is null the comparison is null == false, which is false, so
                // the panel does not open.
                if (Player.m_localPlayer != null
                    && Input.GetKeyDown(LocationFinderPlugin.PanelKey.Value)
                    && Chat.instance?.HasFocus() == false
                    && !Console.IsVisible()
                    && !InventoryGui.IsVisible()
                    && !Menu.IsVisible()
                    && !TextInput.IsVisible())
                    Open();
            }
        }

        /// <summary>
        /// Stamps the opening frame for DrawWindow's same-frame check, and frees the cursor at once
        /// instead of waiting for the next Update.
        /// </summary>
        public void Open()
        {
            _visible      = true;
            _openedFrame  = Time.frameCount;
            _scrollPos    = Vector2.zero;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible   = true;
            WarpCursor();
        }

        public void Close()
        {
            _visible = false;
            // Starts the CloseCooldown window read by IsBlockingInput.
            _closedAt = Time.time;
            IsMouseOverPanel = false;
            // Warp mouse to current position to flush pending click events
            // before the game's ESC handler checks Input.GetMouseButton(0)
            WarpCursor();
            // Locks and hides the cursor again for the game once the panel is hidden.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible   = false;
        }

        // ── Styles ───────────────────────────────────────────────────────────
        private void BuildStyles()
        {
            // Runs once; the styles are then reused on every GUI event.
            if (_stylesBuilt) return;
            _stylesBuilt = true;

            _titleStyle    = new GUIStyle { fontSize = 15, fontStyle = FontStyle.Bold,   alignment = TextAnchor.MiddleCenter,
                                           normal = { background = null, textColor = C_Yellow } };
            _tabOnStyle    = new GUIStyle { fontSize = 12, fontStyle = FontStyle.Bold,   alignment = TextAnchor.MiddleCenter,
                                           normal = { background = MakeTex(C_TabOn),  textColor = C_Yellow },
                                           hover  = { background = MakeTex(C_TabOn),  textColor = C_White  },
                                           padding = new RectOffset(4,4,4,4) };
            // Copies the font, alignment and padding of the selected-tab style, and changes only
            // the normal and hover colours.
            _tabOffStyle   = new GUIStyle(_tabOnStyle) { normal = { background = MakeTex(C_TabOff), textColor = C_SubText },
                                                           hover  = { background = MakeTex(C_TabOn),  textColor = C_Yellow  } };
            _labelStyle    = new GUIStyle { fontSize = 12, fontStyle = FontStyle.Bold,   alignment = TextAnchor.MiddleLeft,
                                           normal = { background = null, textColor = C_White } };
            _subStyle      = new GUIStyle { fontSize = 11, alignment = TextAnchor.MiddleCenter,
                                           normal = { background = null, textColor = C_SubText } };
            // Built from the skin's button so it keeps the skin's background and only recolours
            // the text.
            _btnStyle      = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold,
                                           normal = { textColor = C_Yellow }, hover = { textColor = C_White } };
            _inputStyle    = new GUIStyle(GUI.skin.textField) { fontSize = 13,
                                           normal = { textColor = C_White } };
            _statusOkStyle = new GUIStyle { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true,
                                           normal = { background = null, textColor = C_Green } };
            // Same layout as the OK style, with red text.
            _statusErrStyle= new GUIStyle(_statusOkStyle) { normal = { background = null, textColor = C_Red   } };
            // onNormal colours a ticked toggle's label yellow.
            _checkStyle    = new GUIStyle(GUI.skin.toggle) { fontSize = 12,
                                           normal = { textColor = C_White }, hover = { textColor = C_Yellow },
                                           onNormal = { textColor = C_Yellow } };
        }

        void OnGUI()
        {
            // While hidden nothing is drawn, and IsMouseOverPanel keeps the false value Close gave
            // it.
            if (!_visible) return;
            BuildStyles();

            // Example: on a 1920x1080 screen x0 = 960 - 210 = 750 and y0 = 540 - 260 = 280.
            float x0 = Screen.width  * 0.5f - PanelW * 0.5f;
            float y0 = Screen.height * 0.5f - PanelH * 0.5f;

            // A new style on each call, but its background comes from MakeTex's cache.
            GUIStyle boxBg = new GUIStyle { normal = { background = MakeTex(C_DarkBox) } };
            GUI.Window(WindowId, new Rect(x0, y0, PanelW, PanelH), DrawWindow, "", boxBg);
            // Checked in screen space after drawing. The window is fixed and centred, so this rect
            // matches it. A button or key in the window may have closed the panel while drawing.
            IsMouseOverPanel = _visible && new Rect(x0, y0, PanelW, PanelH).Contains(Event.current.mousePosition);
        }

        private void DrawWindow(int id)
        {
            // Inside GUI.Window, coordinates are relative to the window, so drawing starts at 0,0.
            float px = 0f;
            float py = 0f;

            // Handle keyboard in IMGUI context (more reliable for single-letter keys)
            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                // This runs before the text field is drawn, and e.Use() consumes the key. Escape
                // and the panel key therefore close the panel instead of being typed into the
                // search box, except for the key that opened it in Update this frame. Returning
                // skips drawing a closed window.
                if (e.keyCode == KeyCode.Escape || e.keyCode == LocationFinderPlugin.PanelKey.Value) { if (Time.frameCount != _openedFrame) Close(); e.Use(); return; }
                // Update may also see this Enter in the same frame; DoSearch's frame check keeps
                // it to one search.
                if (_tab == 1 && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)) { DoSearch(); e.Use(); }
            }

            // A 2px frame drawn just inside the window edges.
            DrawBorder(px, py, PanelW, PanelH, C_Border, 2f);

            // Title
            float hy = py + Pad;
            ShadowLabel(new Rect(px, hy, PanelW, 22f), "⚑  LOCATION FINDER", _titleStyle);
            hy += 26f;

            // There are three cases. Before the map is ready it shows a loading text. When
            // locations are known it shows the pin count. When the location count is zero it shows
            // a server-search line. A radius of 499.6 prints as "500m of you" through
            // ToString("0"), and a radius of 0 or below prints "the loaded area".
            string statusLine = WorldMapPinner.IsReady
                ? WorldMapPinner.LocationCount > 0
                    ? $"{WorldMapPinner.PinCount} mod pin(s) on map"
                    : $"Server — searching within {(LocationFinderPlugin.ServerSearchRadius.Value > 0f ? LocationFinderPlugin.ServerSearchRadius.Value.ToString("0") + "m of you" : "the loaded area")}"
                : "Loading world data...";
            GUI.Label(new Rect(px, hy, PanelW, 16f), statusLine, _subStyle);
            hy += 20f;

            // Close X
            if (GUI.Button(new Rect(px + PanelW - 30f, py + 8f, 22f, 22f), "✕", _btnStyle))
                Close();

            // Tabs
            float tabW = (PanelW - Pad * 2f) / 3f;
            // Tab indexes are 0 Locations, 1 Custom Search, 2 Quick Find. Each tab is (420 - 24) /
            // 3 = 132px wide.
            if (GUI.Button(new Rect(px + Pad,           hy, tabW, TabH), "Locations",      _tab == 0 ? _tabOnStyle : _tabOffStyle)) { _tab = 0; _scrollPos = Vector2.zero; }
            if (GUI.Button(new Rect(px + Pad + tabW,   hy, tabW, TabH), "Custom Search",   _tab == 1 ? _tabOnStyle : _tabOffStyle)) { _tab = 1; _scrollPos = Vector2.zero; }
            if (GUI.Button(new Rect(px + Pad + tabW*2, hy, tabW, TabH), "Quick Find",      _tab == 2 ? _tabOnStyle : _tabOffStyle)) { _tab = 2; _scrollPos = Vector2.zero; }
            hy += TabH + 4f;

            // Content area
            float contentH = PanelH - (hy - py) - FootH - Pad;
            // Header rows end at 12 + 26 + 20 + 32 + 4 = 94, so contentH = 520 - 94 - 80 - 12 =
            // 334.
            Rect  contentR = new Rect(px + Pad, hy, PanelW - Pad * 2f, contentH);
            Fill(contentR.x, contentR.y, contentR.width, contentR.height, new Color(0,0,0,0.3f));

            // Any tab value other than 0 or 1 draws Quick Find.
            if      (_tab == 0) DrawChecklistTab(contentR);
            else if (_tab == 1) DrawSearchTab(contentR);
            else               DrawQuickFindTab(contentR);

            // Footer separator
            hy += contentH + Pad;
            // With height and thickness both 2, all four strips land on the same 2px line across
            // the full width at the footer's top. hy is now 94 + 334 + 12 = 440, leaving exactly
            // FootH to the bottom.
            DrawBorder(px, hy - 2f, PanelW, 2f, C_Border, 2f);

            if (_tab == 0)
            {
                // Checklist footer buttons (two rows)
                float bw  = FootH;
                float bg  = 6f;
                // FootH doubles as the button width. Four 80px buttons with three 6px gaps give
                // bx0 = (420 - 320 - 18) / 2 = 41, so the row spans 41 to 379.
                float bx0 = px + (PanelW - bw * 4 - bg * 3f) * 0.5f;

                if (GUI.Button(new Rect(bx0,            hy + 8f, bw, 28f), "APPLY", _btnStyle))
                    WorldMapPinner.ApplyCheckedCategories();

                if (GUI.Button(new Rect(bx0 + (bw+bg)*1, hy + 8f, bw, 28f), "SEL ALL", _btnStyle)) SetAllChecked(true);
                if (GUI.Button(new Rect(bx0 + (bw+bg)*2, hy + 8f, bw, 28f), "DESEL ALL", _btnStyle)) SetAllChecked(false);
                if (GUI.Button(new Rect(bx0 + (bw+bg)*3, hy + 8f, bw, 28f), "CLR LAST", _btnStyle)) WorldMapPinner.ClearLastPin();

                // The second row centres two buttons: (420 - 160 - 6) / 2 = 127, at half the
                // footer height.
                float bx1 = px + (PanelW - bw * 2f - bg) * 0.5f;
                if (GUI.Button(new Rect(bx1,       hy + FootH / 2f, bw, 24f), "CLR ALL", _btnStyle)) WorldMapPinner.ClearAllPins();
                if (GUI.Button(new Rect(bx1+bw+bg, hy + FootH / 2f, bw, 24f), "CLOSE",   _btnStyle)) Close();
            }
            else
            {
                float bw  = 95f;
                float bg  = 8f;
                // Three 95px buttons with two 8px gaps: (420 - 285 - 16) / 2 = 59.5.
                float bx0 = px + (PanelW - bw * 3f - bg * 2f) * 0.5f;

                if (GUI.Button(new Rect(bx0,             hy + 8f, bw, 28f), "CLR LAST",   _btnStyle)) WorldMapPinner.ClearLastPin();
                if (GUI.Button(new Rect(bx0 + (bw+bg)*1, hy + 8f, bw, 28f), "CLEAR PINS", _btnStyle)) WorldMapPinner.ClearAllPins();
                if (GUI.Button(new Rect(bx0 + (bw+bg)*2, hy + 8f, bw, 28f), "CLOSE",      _btnStyle)) Close();
            }
        }

        /// <summary>
        /// Sets the Checked flag of every built-in and user category; it calls nothing in
        /// WorldMapPinner, so the map changes only when APPLY is pressed.
        /// </summary>
        private static void SetAllChecked(bool value)
        {
            foreach (LocationCategory c in LocationConfig.Categories)   c.Checked = value;
            foreach (LocationCategory c in LocationConfig.UserCategories) c.Checked = value;
        }

        /// <summary>
        /// Built-in categories come first, then user categories, each as a 26px row. With 20 rows
        /// totalH = 20 * 26 + 12 = 532, which exceeds the 334px area, so the view scrolls. The view
        /// is 16px narrower than the area to make room for the vertical scrollbar.
        /// </summary>
        private void DrawChecklistTab(Rect area)
        {
            // Build unified flat list of category rows only
            var allRows = new System.Collections.Generic.List<LocationCategory>();
            allRows.AddRange(LocationConfig.Categories);
            allRows.AddRange(LocationConfig.UserCategories);

            float rowH   = 26f;
            float totalH = allRows.Count * rowH + Pad;
            Rect  view   = new Rect(0, 0, area.width - 16f, totalH);

            _scrollPos = GUI.BeginScrollView(area, _scrollPos, view);
            float y = 6f;

            foreach (LocationCategory cat in allRows)
            {
                Rect r = new Rect(Pad, y, area.width - 16f - 24f, rowH);
                // Inside the scroll view, mousePosition is in the same scrolled space as r, so the
                // hover test follows the scrolled rows.
                if (r.Contains(Event.current.mousePosition)) Fill(r.x, r.y, r.width, r.height, C_RowHover);

                // The toggle writes straight back into the category, so a click takes effect
                // without any separate save step.
                cat.Checked = GUI.Toggle(new Rect(r.x, r.y + 4f, r.width, 20f),
                                         cat.Checked, "  " + cat.Name, _checkStyle);
                y += rowH;
            }
            GUI.EndScrollView();
        }

        // ── Quick Find ───────────────────────────────────────────────────────
        /// <summary>Draws the sprite's region of its texture into the given rect.</summary>
        private static void DrawSprite(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            // Only the rect covering this sprite, UV-mapped to the atlas.
            Texture2D t = s.texture;
            // Example: a 32x32 sprite at (64,128) in a 512x512 texture gives normalised coords
            // (0.125, 0.25, 0.0625, 0.0625).
            Rect tc = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, t, new Rect(tc.x / t.width, tc.y / t.height, tc.width / t.width, tc.height / t.height));
        }

        private void DrawQuickFindTab(Rect area)
        {
            var entries = QuickFindData.Entries;
            int headerCount = 0; string lastCat = null;
            // Counts header rows by category changes between neighbouring entries, so entries are
            // expected to be grouped by category. A category that appears in two separate runs
            // gets two headers.
            foreach (QuickEntry e0 in entries) if (e0.Category != lastCat) { headerCount++; lastCat = e0.Category; }
            // Example: 10 entries in 3 categories give 260 + 72 + 24 + 22 = 378px; the 22 is the
            // hint line.
            float totalH = entries.Count * 26f + headerCount * 24f + 24f + 22f;
            Rect view = new Rect(0, 0, area.width - 16f, totalH);

            _scrollPos = GUI.BeginScrollView(area, _scrollPos, view);
            float y = 6f;

            // One-line hint.
            GUI.Label(new Rect(Pad, y, area.width - 16f - 24f, 18f), "Tick what you want and it's pinned with its own icon as it loads near you.", _subStyle);
            y += 22f;

            GUIStyle headerStyle = new GUIStyle(_subStyle) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = C_Yellow } };
            bool changed = false;
            // Rebuilt on every GUI event from all toggles currently on, so SetQuickFind receives
            // the whole selection, not just the change.
            var chosen = new System.Collections.Generic.List<QuickEntry>();

            lastCat = null;
            foreach (QuickEntry e in entries)
            {
                if (e.Category != lastCat)
                {
                    lastCat = e.Category;
                    GUI.Label(new Rect(Pad, y, area.width - 16f - 24f, 24f), lastCat.ToUpperInvariant(), headerStyle);
                    Fill(Pad, y + 24f - 3f, area.width - 16f - 24f, 1f, new Color(C_Border.r, C_Border.g, C_Border.b, 0.5f));
                    y += 24f;
                }

                Rect r = new Rect(Pad, y, area.width - 16f - 24f, 26f);
                if (r.Contains(Event.current.mousePosition)) Fill(r.x, r.y, r.width, r.height, C_RowHover);

                // The on/off state is read from WorldMapPinner each time; the panel keeps no copy
                // of it.
                bool wasOn = WorldMapPinner.IsQuickActive(e.Id);
                bool isOn = GUI.Toggle(new Rect(r.x, r.y + 4f, r.width - 30f, 20f), wasOn, "  " + e.Name, _checkStyle);
                // The icon takes the 26px at the row's right end, which is why the toggle is 30px
                // narrower.
                DrawSprite(new Rect(r.xMax - 26f, r.y + 1f, 24f, 24f), WorldMapPinner.GetEntryIcon(e));

                if (isOn != wasOn) changed = true;
                if (isOn) chosen.Add(e);

                y += 26f;
            }
            GUI.EndScrollView();

            // Fires only when some toggle flipped during this event. Deselecting everything sets
            // an empty message, so nothing is shown.
            if (changed)
            {
                WorldMapPinner.SetQuickFind(chosen);
                _searchStatus = chosen.Count == 0 ? "" : $"Watching {chosen.Count} thing(s).";
                _statusTimer  = StatusDuration;
            }
        }

        /// <summary>
        /// Not a scroll view, so every rect adds area.x and area.y itself.
        /// </summary>
        private void DrawSearchTab(Rect area)
        {
            float y = area.y + Pad;

            GUI.Label(new Rect(area.x + Pad, y, area.width - 24f, 18f),
                      "Search locations or creatures (e.g. WoodHouse, Crypt, Abomination)",
                      _subStyle);
            y += 22f;

            GUI.SetNextControlName("LocationSearch");
            _searchInput = GUI.TextField(new Rect(area.x + Pad, y, area.width - 24f - 90f, 26f),
                                          _searchInput, _inputStyle);
            // Focus is forced on every GUI event, so typed keys keep going to the search box.
            GUI.FocusControl("LocationSearch");

            // The box is 396 - 24 - 90 = 282px wide, leaving room for this 84px button at the
            // right edge.
            if (GUI.Button(new Rect(area.x + area.width - Pad - 84f, y, 84f, 26f), "SEARCH", _btnStyle))
                DoSearch();
            y += 34f;

            if (_statusTimer > 0f && !string.IsNullOrEmpty(_searchStatus))
            {
                // Green only for messages containing "Pinned", which among this class's messages
                // is the successful search result; every other message, including Quick Find's
                // "Watching", uses the red style.
                bool isOk = _searchStatus.Contains("Pinned");
                GUI.Label(new Rect(area.x + Pad, y, area.width - 24f, 40f),
                          _searchStatus, isOk ? _statusOkStyle : _statusErrStyle);
                y += 44f;
            }

            // Quick list
            float qy = y + 8f;
            // (396 - 24) / 2 = 186px per column.
            float colW = (area.width - 24f) * 0.5f;  // half width
            float lx = area.x + Pad;                  // left column x
            float rx = area.x + Pad + colW;           // right column x

            // Headers
            GUIStyle qh = new GUIStyle(_subStyle) { fontStyle = FontStyle.Bold,
                                                     normal = { textColor = C_Yellow } };
            GUI.Label(new Rect(lx, qy, colW, 18f), "Seeds & Loot",   qh);
            GUI.Label(new Rect(rx, qy, colW, 18f), "Rare Items",   qh);
            qy += 20f;  // below headers

            // Separator — full width aligned with headers
            Fill(lx, qy, area.width - 24f, 1f, new Color(C_Border.r, C_Border.g, C_Border.b, 0.5f));
            qy += 4f;   // tiny gap, content below the separator

            // Clicking one of these names only fills the search box; the search still needs Enter
            // or SEARCH.
            string[] left  = {
                "OnionSeeds","Pickable_SeedCarrot","Pickable_SeedTurnip","Pickable_Barley","Pickable_Flax",
                "Pickable_Mushroom","Pickable_Thistle","BlueberryBush","RaspberryBush",
                "Pickable_Flint","Pickable_Obsidian","Pickable_Meteorite" };
            string[] right = {
                "DragonEgg","AncientSeed","WitheredBone","GoblinTotem","BellFragment","DvergrKeyFragment",
                "Obsidian","Coins","Ruby","Amber","AxeHead1","AxeHead2" };
            GUIStyle qs  = new GUIStyle(_subStyle) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.85f,0.85f,0.85f,1f) } };

            // Both columns start right at qy (after the 4px gap above), 18px lines
            for (int i = 0; i < left.Length; i++)
            {
                // Rows are 18px apart, so the 12 rows take 216px.
                float ly = qy        + i * 18f;

                if (GUI.Button(new Rect(lx, ly, colW - 4f, 17f), left[i],  qs))
                    _searchInput = left[i];

                // The loop runs over left, so right is drawn only up to left's length.
                if (i < right.Length)
                    if (GUI.Button(new Rect(rx, ly, colW - 4f, 17f), right[i], qs))
                        _searchInput = right[i];
            }

            // Footer hint — anchored to bottom of area
            float hintY = area.y + area.height - 18f;
            // Shows the tracked term once WorldMapPinner has one, and otherwise a tip about
            // comma-separated terms.
            string hint = !string.IsNullOrEmpty(WorldMapPinner.LastSearchTerm)
                          ? $"Tracking: {WorldMapPinner.LastSearchTerm}"
                          : "Tip: comma-separate terms  e.g. AxeHead1, AxeHead2";
            GUI.Label(new Rect(lx, hintY, area.width - 24f, 16f), hint, _subStyle);
        }

        private void DoSearch()
        {
            // Update and the window's KeyDown both see Enter in the same frame; it searches once.
            if (Time.frameCount == _searchedFrame) return;
            _searchedFrame = Time.frameCount;
            // Trimming makes an input of only spaces count as empty.
            string term = _searchInput.Trim();
            if (string.IsNullOrEmpty(term)) { _searchStatus = "Enter a location name."; _statusTimer = StatusDuration; return; }
            if (!WorldMapPinner.IsReady)    { _searchStatus = "Still loading world data..."; _statusTimer = StatusDuration; return; }

            // A negative count means the pinner was not ready, zero means no match, and a positive
            // count is the number of pins made. Every branch restarts the status timer.
            int count = WorldMapPinner.SearchAndPin(term);
            if (count < 0)   _searchStatus = "Not ready yet.";
            else if (count == 0) _searchStatus = $"Nothing found for '{term}'.";
            else _searchStatus = $"Pinned {count} result(s) for '{term}'.";
            _statusTimer = StatusDuration;
        }

        // ── Drawing helpers ───────────────────────────────────────────────────
        private static void ShadowLabel(Rect r, string text, GUIStyle style)
        {
            // Draws a dark copy 1px down and right first, so the real text sits on top of its
            // shadow.
            GUIStyle shadow = new GUIStyle(style);
            shadow.normal.textColor = C_Shadow;
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, shadow);
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Stretches the cached 1x1 texture of colour c over the rect.
        /// </summary>
        private static void Fill(float x, float y, float w, float h, Color c)
            => GUI.DrawTexture(new Rect(x, y, w, h), MakeTex(c));

        /// <summary>
        /// Four strips of thickness t, all inside the given rect.
        /// </summary>
        private static void DrawBorder(float x, float y, float w, float h, Color c, float t)
        {
            Fill(x, y, w, t, c);
            Fill(x, y + h - t, w, t, c);
            Fill(x, y, t, h, c);
            Fill(x + w - t, y, t, h, c);
        }

        /// <summary>
        /// Static and keyed by exact colour. Entries are only ever added, so each distinct colour
        /// keeps one texture for all instances.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Color, Texture2D> _texCache =
            new System.Collections.Generic.Dictionary<Color, Texture2D>();

        /// <summary>
        /// A 1x1 texture that GUI.DrawTexture stretches to any rect, made once per colour and
        /// reused by every later GUI event.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            // Repeated colours, such as each new Color(0,0,0,0.3f), hit the cache instead of
            // creating a new texture on every GUI event.
            if (_texCache.TryGetValue(c, out Texture2D cached)) return cached;
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            _texCache[c] = t;
            return t;
        }
    }
}
