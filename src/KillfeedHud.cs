/*
 * Draws a Unity IMGUI overlay with two modes: a feed of recent eliminations, and a full-screen
 * match scoreboard shown while the configured key is held or ForceBoard is set. Kill events arrive
 * through the ledger's Feed event in OnKill. OnKill freezes portraits and the weapon or cause icon
 * into texture copies owned by a Notice, and inserts that Notice at the front of the list. Update
 * fades the board, takes and returns the cursor, expires old notices and eases their vertical
 * positions. OnGUI then draws either the board or the feed on a letterboxed 1920x1080 virtual
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace SolbeRel
{
    /// <summary>
    /// Active points at the last instance whose Awake ran, and OnDestroy clears it only while it
    /// still points at this one.
    /// </summary>
    internal sealed class KillfeedHud : MonoBehaviour
    {
        /// <summary>
        /// Cyan marks the local player's team and Red everyone else; Ink is the dark base that row
        /// fills are blended from, and Muted colours secondary text.
        /// </summary>
        static readonly Color Cyan = new Color(.24f, .81f, .96f);
        static readonly Color Red = new Color(1f, .34f, .43f);
        static readonly Color Ink = new Color(.035f, .055f, .085f);
        static readonly Color Muted = new Color(.48f, .59f, .71f);
        /// <summary>
        /// Newest notice sits at index 0; OnKill trims the list to 32 entries.
        /// </summary>
        readonly List<Notice> notices = new List<Notice>();
        /// <summary>
        /// Cached label styles keyed by "size:bold:anchor:italic", so each combination allocates
        /// one GUIStyle.
        /// </summary>
        readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();
        /// <summary>
        /// Board fade from 0 to 1; OnGUI treats anything at or below .005 as hidden.
        /// </summary>
        float boardAlpha;
        /// <summary>
        /// True while the board has taken the cursor; previousVisible and previousLock hold the
        /// state that RestoreCursor puts back.
        /// </summary>
        bool cursorCaptured;
        bool previousVisible;
        CursorLockMode previousLock;
        Vector2 listScroll;
        /// <summary>
        /// playerID of the player shown in the details panel, or -1 before any choice.
        /// </summary>
        int selected = -1;
        Texture2D circleMask;
        /// <summary>
        /// Progress ring textures keyed by whole percent 0..100, so the cache never holds more than
        /// 101 entries.
        /// </summary>
        readonly Dictionary<int, Texture2D> arcs = new Dictionary<int, Texture2D>();
        Font uiFont;
        /// <summary>
        /// Static, so a failed capture is warned about once across all instances.
        /// </summary>
        static bool snapshotWarning;
        internal static KillfeedHud Active;
        internal static bool IsOpen => Active != null && Active.WantsBoard;
        internal bool ForceBoard;
        /// <summary>
        /// ForceBoard bypasses the key and both menu checks, but the scoreboard setting must still
        /// be on and at least one player must exist.
        /// </summary>
        bool WantsBoard => Settings.ScoreboardEnabled.Value && (ForceBoard || Input.GetKey(Settings.ScoreboardKey.Value)) && PlayerManager.instance != null && PlayerManager.instance.players.Count > 0 && (ForceBoard || !EscapeMenuHandler.isEscMenu) && (ForceBoard || MainMenuHandler.instance == null || !MainMenuHandler.instance.isOpen);

        /// <summary>
        /// These subscriptions are paired with the removals in OnDestroy.
        /// </summary>
        void Awake() { Active = this; CombatTracker.Ledger.Feed += OnKill; CombatTracker.Ledger.MatchReset += ResetDisplay; }
        void OnDestroy()
        {
            // Unsubscribing stops the ledger from calling OnKill or ResetDisplay on a destroyed
            // component.
            CombatTracker.Ledger.Feed -= OnKill;
            CombatTracker.Ledger.MatchReset -= ResetDisplay;
            ClearNotices();
            if (circleMask) Destroy(circleMask);
            if (uiFont) Destroy(uiFont);
            foreach (var arc in arcs.Values) if (arc) Destroy(arc);
            arcs.Clear();
            // Hands the cursor back if the board was open when the component was destroyed.
            RestoreCursor();
            if (Active == this) Active = null;
        }

        /// <summary>
        /// Runs on MatchReset: drops all notices and their textures, clears the build classifier,
        /// and closes the board state so the next match starts blank.
        /// </summary>
        internal void ResetDisplay()
        {
            ClearNotices();
            BuildClassifier.Clear();
            selected = -1;
            listScroll = Vector2.zero;
            boardAlpha = 0f;
            RestoreCursor();
        }

        /// <summary>
        /// Returns a new texture that the caller owns (DisposeNotice destroys it), so the notice
        /// keeps the image as it was at the moment of the kill. Null input gives null.
        /// </summary>
        static Texture Snapshot(Texture source)
        {
            if (source == null) return null;
            // CPU readable textures are copied directly, without a GPU blit.
            if (source is Texture2D readable && readable.isReadable)
            {
                // RGBA32 with no mipmaps, filled from the source pixels and uploaded once by
                // Apply.
                var copy = new Texture2D(readable.width, readable.height, TextureFormat.RGBA32, false);
                copy.name = "Zip frozen notice"; copy.filterMode = FilterMode.Bilinear; copy.wrapMode = TextureWrapMode.Clamp;
                copy.SetPixels32(readable.GetPixels32()); copy.Apply(false, false); return copy;
            }
            // Graphics.Blit changes RenderTexture.active, so the previous value is saved here and
            // restored in finally.
            var previous = RenderTexture.active; var result = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            result.name = "Zip killfeed / frozen notification visual"; result.hideFlags = HideFlags.HideAndDontSave; result.filterMode = FilterMode.Bilinear;
            // On failure the half-made render texture is released and destroyed and null is
            // returned; DrawTexture skips null, so the slot is left empty.
            try { result.Create(); Graphics.Blit(source, result); return result; }
            catch (Exception ex) { result.Release(); Destroy(result); if (!snapshotWarning) { snapshotWarning = true; Plugin.Warn("Could not capture a killfeed visual: " + ex.Message); } return null; }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Render textures are released before Destroy to free GPU memory; Texture2D copies and
        /// null slots only go through the truthiness check.
        /// </summary>
        static void DisposeNotice(Notice n)
        {
            foreach (var texture in new[] { n.KillerPortrait, n.VictimPortrait, n.Weapon })
            {
                if (texture is RenderTexture rt) rt.Release();
                if (texture) Destroy(texture);
            }
        }
        void ClearNotices()
        {
            foreach (var d in notices) DisposeNotice(d);
            notices.Clear();
        }

        /// <summary>
        /// Icon choice: the ultimate icon for ultimate kills, else the cause icon for void or
        /// special causes, else the killer's bullet. A missing killer shows "ENVIRONMENT" and gets
        /// team -999; a missing victim shows a 1-based label, e.g. VictimId 2 becomes "PLAYER 3".
        /// </summary>
        void OnKill(KillEvent e)
        {
            if (!Settings.KillfeedEnabled.Value) return;
            var killer = Find(e.KillerId); var victim = Find(e.VictimId); Texture frozenWeapon = null;
            // A void death uses the Void icon whatever Cause holds.
            if (e.IsUltimate) frozenWeapon = UltimateBridge.Icon(e.UltimateId);
            else if (e.IsVoid || DeathIcons.IsSpecial(e.Cause)) frozenWeapon = DeathIcons.For(e.IsVoid ? DeathCause.Void : e.Cause);
            // Also reached when an earlier lookup returned null.
            if (frozenWeapon == null && killer != null) frozenWeapon = PresentationAssets.Bullet(killer);
            notices.Insert(0, new Notice { Event = e, Killer = killer == null ? "ENVIRONMENT" : PlayerName(killer), Victim = victim != null ? PlayerName(victim) : "PLAYER " + (e.VictimId + 1), KillerTeam = killer != null ? killer.teamID : -999,
                KillerPortrait = Snapshot(killer == null ? null : PresentationAssets.Portrait(killer)), VictimPortrait = Snapshot(victim == null ? null : PresentationAssets.Portrait(victim)), Weapon = Snapshot(frozenWeapon), Born = Time.unscaledTime, Y = 0f });
            // Removes from the tail, which holds the oldest notices, disposing their textures
            // before dropping them.
            while (notices.Count > 32) { DisposeNotice(notices[notices.Count - 1]); notices.RemoveAt(notices.Count - 1); }
        }

        void Update()
        {
            bool open = WantsBoard;
            float dt = Time.unscaledDeltaTime;
            // Fades in at 9 per second and out at 12, so a full open takes about .11 s and a full
            // close about .08 s.
            boardAlpha = Mathf.MoveTowards(boardAlpha, open ? 1 : 0, dt * (open ? 9 : 12));
            if (open)
            {
                // The previous state is recorded only on the first open frame, so the values saved
                // are the game's and not the ones set below. The local player is selected each
                // time the board opens.
                if (!cursorCaptured)
                {
                    previousVisible = Cursor.visible;
                    previousLock = Cursor.lockState;
                    cursorCaptured = true;
                    var me = LocalPlayer();
                    selected = me != null ? me.playerID : -1;
                }
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else
            {
                RestoreCursor();
            }

            // Notices are removed .38 s after Duration, past the .35 s outro in DrawFeed, so each
            // one is fully transparent before disposal. With Duration 5 a notice has faded by 5.35
            // s and is removed after 5.38 s.
            float life = Settings.Duration.Value;
            // Iterates backwards so RemoveAt does not shift unvisited items.
            for (int i = notices.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - notices[i].Born > life + .38f)
                {
                    DisposeNotice(notices[i]);
                    notices.RemoveAt(i);
                }
            // Exponential smoothing toward slot i*64 that does not depend on frame rate. At 60 fps
            // the step is 1-exp(-.25), about 22 percent of the gap. New notices start at Y 0 and
            // older ones slide down.
            for (int i = 0; i < notices.Count; i++)
                notices[i].Y = Mathf.Lerp(notices[i].Y, i * 64f, 1f - Mathf.Exp(-dt * 15f));
        }

        void RestoreCursor()
        {
            // Without a capture there is nothing to restore, so repeated calls leave the cursor
            // alone.
            if (!cursorCaptured) return;
            Cursor.visible = previousVisible;
            Cursor.lockState = previousLock;
            cursorCaptured = false;
        }

        void OnGUI()
        {
            if (Event.current == null) return;
            // Drawing uses absolute Rects only, so Layout events can be skipped.
            if (Event.current.type == EventType.Layout) return;
            // A hidden board leaves only the feed, which needs Repaint alone. The board also
            // handles mouse and scroll events, so it is drawn for every non-layout event.
            if (boardAlpha <= .005f) { if (!Settings.KillfeedEnabled.Value || notices.Count == 0 || Event.current.type != EventType.Repaint) return; }
            // GUI state is saved here and restored in finally, so other OnGUI code is unaffected.
            var matrix = GUI.matrix; var color = GUI.color; int depth = GUI.depth;
            EnsureUi();
            // Lower depth draws on top. The scale fits 1920x1080 inside the screen: at 2560x1080
            // it is 1, and the canvas is centred with a 320 px offset.
            GUI.depth = -5000; float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.TRS(new Vector2((Screen.width - 1920 * scale) * .5f, (Screen.height - 1080 * scale) * .5f), Quaternion.identity, Vector3.one * scale);
            try
            {
                // The return still runs finally.
                if (boardAlpha > .005f) { DrawBoard(boardAlpha); return; }
                // The killfeed is hidden while the board owns the screen.
                if (Settings.KillfeedEnabled.Value) DrawFeed();
            }
            finally { GUI.matrix = matrix; GUI.color = color; GUI.depth = depth; }
        }

        void DrawFeed()
        {
            float scale = Settings.FeedScale.Value;
            var oldMatrix = GUI.matrix;
            // Adds a 32,30 margin and the FeedScale setting on top of the virtual-canvas matrix.
            GUI.matrix = oldMatrix * Matrix4x4.TRS(new Vector3(32f, 30f), Quaternion.identity, new Vector3(scale, scale, 1));
            var local = LocalPlayer();
            // Only the first MaxEntries are drawn; the rest stay listed until they expire.
            for (int i = 0; i < Mathf.Min(notices.Count, Settings.MaxEntries.Value); i++)
            {
                var n = notices[i]; float age = Time.unscaledTime - n.Born;
                // Cubic ease-out over .26 s; at age .13 intro is 1-.5^3 = .875.
                float intro = 1f - Mathf.Pow(1f - Mathf.Clamp01(age / .26f), 3f);
                // Rises linearly from 0 to 1 over the .35 s after Duration.
                float outro = Mathf.Clamp01((age - Settings.Duration.Value) / .35f);
                float alpha = intro * (1f - outro); if (alpha <= 0) continue;
                // Cyan when the killer is on the local player's team, which includes the local
                // player's own kills.
                var tint = local != null && n.Event.KillerId >= 0 && n.KillerTeam == local.teamID ? Cyan : Red;
                // Each name column is clamped to 60..220 px, and 236 covers the portraits, icon
                // box and padding. Names measuring 100 and 300 give columns of 100 and 220, so the
                // width is 556.
                float kmax = Mathf.Clamp(TextStyle(21, true).CalcSize(new GUIContent(n.Killer)).x, 60, 220);
                float vmax = Mathf.Clamp(TextStyle(21, true).CalcSize(new GUIContent(n.Victim)).x, 60, 220);
                float width = 236f + kmax + vmax;
                // Slides in from 65 px left and drifts 40 px left while fading out.
                float x = -65f * (1 - intro) - outro * 40f, y = n.Y;
                GUI.color = new Color(1, 1, 1, alpha);
                Round(new Rect(x + 3, y + 4, width, 56), new Color(0, 0, 0, .30f), 5);
                // Background is the tint at 21 percent brightness, with alpha taken from the
                // Opacity setting.
                Round(new Rect(x, y, width, 56), new Color(tint.r * .21f, tint.g * .21f, tint.b * .21f, Settings.Opacity.Value), 5);
                Fill(new Rect(x, y, 4, 56), tint); Fill(new Rect(x + width - 4, y, 4, 56), tint);
                DrawTexture(new Rect(x + 8, y + 3, 50, 50), n.KillerPortrait);
                Text(new Rect(x + 68, y, kmax, 56), n.Killer, 21, Color.white, true);
                // Icon box starts just after the killer name column.
                float icon = x + 76f + kmax;
                Round(new Rect(icon + 4, y + 7, 72, 42), new Color(.015f, .025f, .04f, .40f), 5);
                DrawTexture(new Rect(icon + 13, y + 10, 54, 32), n.Weapon);
                // Special causes of death get a small label under the icon.
                string reason = n.Event.IsVoid ? "VOID" : n.Event.Cause == DeathCause.Hazard ? "HAZARD" : n.Event.Cause == DeathCause.PhysicsObject ? "PHYSICS" : n.Event.Cause == DeathCause.ChainReaction ? "CHAIN" : "";
                if (reason.Length > 0) Text(new Rect(icon + 3, y + 39, 74, 13), reason, 9, new Color(.8f, .9f, 1, .85f), true, TextAnchor.MiddleCenter);
                Text(new Rect(icon + 90, y, vmax, 56), n.Victim, 21, Color.white, true);
                DrawTexture(new Rect(x + width - 61, y + 3, 50, 50), n.VictimPortrait);
                // Bottom bar shrinks from full width to zero over Duration.
                float drain = Mathf.Clamp01(1f - age / Settings.Duration.Value);
                Fill(new Rect(x, y + 55, width * drain, 1), new Color(tint.r, tint.g, tint.b, .55f));
            }
            GUI.color = Color.white; GUI.matrix = oldMatrix;
        }

        void DrawBoard(float alpha)
        {
            GUI.color = new Color(1, 1, 1, alpha);
            Fill(new Rect(0, 0, 1920, 1080), new Color(.012f, .022f, .038f, .9f));
            // Players that are null or have no data are left out.
            var players = PlayerManager.instance != null ? PlayerManager.instance.players.Where(p => p && p.data != null).ToList() : new List<Player>();
            if (players.Count == 0) return;
            // The inspected player falls back from the selection to the local player, then to the
            // first listed player.
            var local = LocalPlayer(); var focused = players.FirstOrDefault(p => p.playerID == selected) ?? local ?? players[0];
            var teams = players.GroupBy(p => p.teamID).ToList();
            // Free-for-all needs more than two teams, each with one player, so a 1v1 still reads
            // as a team match.
            bool ffa = teams.Count > 2 && teams.All(g => g.Count() == 1);
            Text(new Rect(44, 26, 650, 27), "ZIP'S KILLFEED  /  " + (ffa ? "FREE FOR ALL" : "TEAM MATCH"), 14, Cyan, true);
            Text(new Rect(42, 55, 1000, 62), "MATCH OVERVIEW", 43, Color.white, true);
            bool ult = UltimateBridge.Available; DrawColumnHeader(ult);
            // Row height is 650 split among players, clamped to 48..78: 4 players give 78, 16 give
            // 48.
            float rowH = Mathf.Clamp(650f / Mathf.Max(1, players.Count), 48, 78);
            // Each team label adds 48 and each VS gap 28. Two teams of two at 78 give 312+96+28 =
            // 436.
            float contentH = players.Count * rowH + (ffa ? 48 : teams.Count * 48 + Mathf.Max(0, teams.Count - 1) * 28);
            // The view is capped at 770 px, and the vertical scrollbar is forced only when the
            // content is taller.
            float viewH = Mathf.Min(770f, contentH);
            Round(new Rect(40, 191, 1240, viewH + 8), new Color(.025f, .043f, .069f, .75f), 9);
            listScroll = GUI.BeginScrollView(new Rect(40, 191, 1240, viewH + 8), listScroll, new Rect(0, 0, 1220, contentH), false, contentH > 770f);
            float y = 0;
            if (ffa)
            {
                TeamLabel(y, "FREE FOR ALL", Cyan, players.Count); y += 48;
                foreach (var p in Ordered(players)) { DrawRow(p, y, rowH, p == local ? Cyan : Red, p == focused, ult); y += rowH; }
            }
            else
            {
                // The local team comes first, then the rest by team id.
                var ordered = teams.OrderBy(g => local && g.Key == local.teamID ? 0 : 1).ThenBy(g => g.Key).ToList();
                for (int ti = 0; ti < ordered.Count; ti++)
                {
                    var team = ordered[ti]; var teamColor = local && team.Key == local.teamID ? Cyan : Red;
                    TeamLabel(y, local && team.Key == local.teamID ? "YOUR TEAM" : teams.Count == 2 ? "OPPOSITION" : "TEAM " + (team.Key + 1), teamColor, team.Count()); y += 48;
                    foreach (var p in Ordered(team)) { DrawRow(p, y, rowH, teamColor, p == focused, ult); y += rowH; }
                    // Separators only go between teams, not after the last one.
                    if (ti < ordered.Count - 1)
                    {
                        Fill(new Rect(22, y + 13, 534, 1), new Color(.3f, .4f, .5f, .2f));
                        Fill(new Rect(665, y + 13, 534, 1), new Color(.3f, .4f, .5f, .2f));
                        Text(new Rect(566, y, 90, 28), "VS", 12, Muted, true, TextAnchor.MiddleCenter); y += 28;
                    }
                }
            }
            GUI.EndScrollView();
            // Drawn after EndScrollView, so the panel sits in canvas coordinates and does not
            // scroll.
            DrawDetails(focused);
            Round(new Rect(40, 1017, 45, 25), new Color(.14f, .2f, .28f, .9f), 4);
            Text(new Rect(40, 1017, 45, 25), Settings.ScoreboardKey.Value.ToString().ToUpperInvariant(), 12, Color.white, true, TextAnchor.MiddleCenter);
            Text(new Rect(99, 1017, 1100, 25), "HOLD TO VIEW    /    CLICK A PLAYER TO INSPECT    /    K = ELIMINATIONS    FB = FINAL BLOWS", 12, Muted);
            Text(new Rect(1330, 1017, 550, 25), "MATCH TOTALS  ·  CURRENT BUILD", 12, Muted, true, TextAnchor.MiddleRight);
        }
        /// <summary>
        /// Sorts by kills, then final blows, both descending, then by playerID so ties keep a fixed
        /// order.
        /// </summary>
        static IEnumerable<Player> Ordered(IEnumerable<Player> players) => players.OrderByDescending(p => CombatTracker.Ledger.Get(p.playerID).Kills).ThenByDescending(p => CombatTracker.Ledger.Get(p.playerID).FinalBlows).ThenBy(p => p.playerID);
        /// <summary>
        /// Offsets match DrawRow's column starts plus 40, because rows live inside a scroll view
        /// placed at x 40.
        /// </summary>
        void DrawColumnHeader(bool ult)
        {
            Round(new Rect(40, 154, 1240, 37), new Color(.064f, .093f, .134f, .98f), 7);
            Text(new Rect(61, 154, 380, 37), "ROSTER", 12, Muted, true);
            if (ult) Text(new Rect(485, 154, 90, 37), "ULTIMATE", 11, Muted, true, TextAnchor.MiddleCenter);
            string[] headers = new[] { "K / FB", "DEATHS", "CARDS", "DAMAGE", "HEALING", "RECEIVED" };
            float[] offs = new[] { 555f, 665f, 755f, 855f, 984f, 1113f };
            float[] widths = new[] { 100f, 70f, 90f, 119f, 119f, 119f };
            for (int i = 0; i < headers.Length; i++) Text(new Rect(40 + offs[i], 154, widths[i], 37), headers[i], 11, Muted, true, TextAnchor.MiddleCenter);
        }
        void TeamLabel(float y, string title, Color color, int count)
        {
            Fill(new Rect(0, y + 44, 1220, 1), new Color(color.r, color.g, color.b, .25f));
            Round(new Rect(16, y + 14, 5, 18), color, 2);
            Text(new Rect(34, y, 850, 45), title, 15, color, true);
        }
        void DrawRow(Player p, float y, float h, Color tint, bool inspected, bool ult)
        {
            // Hover and click react only while WantsBoard holds, so rows ignore the mouse during
            // the fade-out.
            var area = new Rect(4, y + 3, 1214, h - 7); bool hover = WantsBoard && area.Contains(Event.current.mousePosition);
            // Tint strength is .19 for the inspected row, .12 under the mouse and .065 otherwise.
            var fill = Color.Lerp(Ink, tint, inspected ? .19f : hover ? .12f : .065f); fill.a = inspected ? .98f : .88f;
            Round(area, fill, 6);
            if (inspected) { Round(new Rect(4, y + 10, 3, h - 21), tint, 1); Fill(new Rect(12, y + h - 5, 1198, 1), new Color(tint.r, tint.g, tint.b, .20f)); }
            // Icon and portrait shrink with the row: at h 48 the icon is min(26, 31) = 26 and the
            // portrait min(62, 38) = 38.
            var build = BuildClassifier.For(p); float icon = Mathf.Min(26f, h - 17f), portrait = Mathf.Min(62f, h - 10f);
            Circle(new Rect(14, y + (h - 36) / 2, 36, 36), new Color(tint.r, tint.g, tint.b, .08f));
            DrawTexture(new Rect(19, y + (h - icon) / 2, icon, icon), PresentationAssets.Icon(build.Kind));
            Circle(new Rect(63, y + (h - portrait) / 2, portrait, portrait), new Color(.16f, .22f, .29f, .65f));
            DrawTexture(new Rect(63, y + (h - portrait) / 2, portrait, portrait), PresentationAssets.Portrait(p));
            Text(new Rect(144, y + 5, 286, h * .54f), PlayerName(p), Mathf.RoundToInt(Mathf.Min(25f, h * .4f)), Color.white, true);
            Text(new Rect(146, y + h * .52f, 280, h * .31f), build.Name.ToUpperInvariant() + (p.data.dead ? "  /  ELIMINATED" : ""), Mathf.RoundToInt(Mathf.Min(11f, h * .2f)), p.data.dead ? new Color(.85f, .51f, .56f) : Muted, true);
            if (ult)
            {
                var u = UltimateBridge.Get(p);
                if (u.HasUltimate)
                {
                    float max = Mathf.Min(43f, h - 13f); var ring = new Rect(453, y + (h - max) / 2, max, max);
                    // The ring turns gold once charge reaches 99.99.
                    var charge = u.Charge >= 99.99f ? new Color(1f, .82f, .35f) : tint;
                    Circle(ring, new Color(charge.r, charge.g, charge.b, .085f)); DrawArc(ring, u.Charge, charge);
                    DrawTexture(new Rect(ring.x + 8, ring.y + 8, ring.width - 16, ring.height - 16), u.Icon);
                    // Floored, so a charge of 99.6 reads 99%.
                    Text(new Rect(500, y, 48, h), Mathf.FloorToInt(u.Charge) + "%", 14, charge, true, TextAnchor.MiddleCenter);
                }
                else Text(new Rect(453, y, 90, h), "—", 16, new Color(.3f, .4f, .5f), false, TextAnchor.MiddleCenter);
            }
            var stats = CombatTracker.Ledger.Get(p.playerID);
            string[] values = new[] { stats.Kills + " / " + stats.FinalBlows, stats.Deaths.ToString(), p.data.currentCards != null ? p.data.currentCards.Count.ToString() : "0", Number(stats.DamageDealt), Number(stats.Healing), Number(stats.DamageReceived) };
            float[] starts = new[] { 555f, 665f, 755f, 855f, 984f, 1113f };
            float[] spans = new[] { 100f, 70f, 90f, 119f, 119f, 107f };
            // A thin divider goes before the damage column, zero values are dimmed, and only the
            // first three columns are bold.
            for (int i = 0; i < values.Length; i++) { if (i == 3) Fill(new Rect(starts[i] - 5, y + 18, 1, h - 36), new Color(.3f, .4f, .5f, .16f)); Text(new Rect(starts[i], y, spans[i], h), values[i], Mathf.RoundToInt(Mathf.Min(22f, h * .35f)), values[i] == "0" ? new Color(.46f, .55f, .66f) : Color.white, i < 3, TextAnchor.MiddleCenter); }
            // Use() consumes the click so later GUI code does not see it.
            if (WantsBoard && Event.current.type == EventType.MouseDown && Event.current.button == 0 && area.Contains(Event.current.mousePosition)) { selected = p.playerID; Event.current.Use(); }
        }
        void DrawDetails(Player p)
        {
            var build = BuildClassifier.For(p); var stats = CombatTracker.Ledger.Get(p.playerID); var t = LocalPlayer() != null && p.teamID == LocalPlayer().teamID ? Cyan : Red;
            Round(new Rect(1328, 154, 552, 841), new Color(.033f, .052f, .082f, .98f), 10);
            Round(new Rect(1328, 154, 552, 213), new Color(.06f, .09f, .135f, .99f), 10);
            Fill(new Rect(1353, 154, 502, 2), new Color(t.r, t.g, t.b, .7f));
            Circle(new Rect(1360, 177, 172, 172), new Color(t.r, t.g, t.b, .06f));
            DrawTexture(new Rect(1353, 170, 186, 186), PresentationAssets.Portrait(p));
            DetailMetric(new Rect(1570, 177, 283, 77), stats.FinalBlows.ToString(), "FINAL BLOWS");
            DetailMetric(new Rect(1570, 268, 283, 77), stats.SoloKills.ToString(), "SOLO KILLS");
            Text(new Rect(1357, 389, 460, 22), "PLAYER PROFILE", 11, Muted, true);
            Text(new Rect(1354, 414, 445, 49), PlayerName(p), 33, Color.white, true);
            Circle(new Rect(1802, 408, 49, 49), new Color(t.r, t.g, t.b, .10f)); DrawTexture(new Rect(1813, 419, 27, 27), PresentationAssets.Icon(build.Kind));
            Text(new Rect(1358, 466, 470, 25), build.Name.ToUpperInvariant(), 14, t, true);
            Text(new Rect(1357, 516, 450, 23), "CURRENT MODIFIERS", 11, Muted, true);
            // Up to 10 modifiers in two columns of five rows: i 3 gives column 1, row 1, at x
            // 1608, y 627.
            for (int i = 0; i < Mathf.Min(10, build.Stats.Count); i++) { int col = i % 2, row = i / 2; float x = 1354 + col * 254, yy = 550 + row * 77; Round(new Rect(x, yy, 241, 66), new Color(.073f, .102f, .146f, .68f), 5); Text(new Rect(x + 13, yy + 8, 218, 18), build.Stats[i].Label.ToUpperInvariant(), 10, Muted, true); Text(new Rect(x + 12, yy + 29, 218, 29), build.Stats[i].Value, 22, Color.white, true); }
            int cards = p.data.currentCards != null ? p.data.currentCards.Count : 0;
            Fill(new Rect(1356, 952, 495, 1), new Color(.3f, .4f, .5f, .16f)); Text(new Rect(1357, 964, 400, 21), cards + " CARDS IN BUILD", 11, Muted, true);
            Text(new Rect(1640, 964, 210, 21), p.data.dead ? "ELIMINATED" : "ACTIVE", 11, p.data.dead ? Red : Cyan, true, TextAnchor.MiddleRight);
        }
        void DetailMetric(Rect r, string value, string label) { Round(r, new Color(.027f, .044f, .072f, .76f), 6); Text(new Rect(r.x + 19, r.y + 12, 88, 51), value, 39, Color.white, true); Text(new Rect(r.x + 112, r.y + 23, r.width - 125, 30), label, 12, Muted, true); }

        void EnsureUi()
        {
            // Created lazily on the first OnGUI, from the first available name in a list of OS
            // font names at size 24.
            if (!uiFont) uiFont = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Segoe UI", "Arial" }, 24);
            if (circleMask) return;
            // A 96 px white disc whose quadrants serve as both circles and rounded corners.
            var mask = new GlyphCanvas(96); mask.Disc(.5f, .5f, .5f, Color.white); circleMask = mask.Texture("Zip UI antialiased corner mask");
        }
        /// <summary>
        /// Multiplying by GUI.color lets the board and feed fades apply to circles too.
        /// </summary>
        void Circle(Rect rect, Color color) { var c = GUI.color; GUI.color = new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a); GUI.DrawTexture(rect, circleMask); GUI.color = c; }
        /// <summary>
        /// Draws a cross of three fills plus four quarter-disc corners. The radius is clamped to
        /// half the shorter side so the fills never get a negative size.
        /// </summary>
        void Round(Rect rect, Color color, float radius)
        {
            radius = Mathf.Min(radius, Mathf.Min(rect.width, rect.height) * .5f);
            Fill(new Rect(rect.x + radius, rect.y, rect.width - 2 * radius, rect.height), color); Fill(new Rect(rect.x, rect.y + radius, radius, rect.height - 2 * radius), color); Fill(new Rect(rect.xMax - radius, rect.y + radius, radius, rect.height - 2 * radius), color);
            var c = GUI.color; GUI.color = new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a);
            // GUI texture coordinates start at the bottom, so the top-left corner uses the region
            // at v .5.
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, radius, radius), circleMask, new Rect(0, .5f, .5f, .5f)); GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - radius, rect.y, radius, radius), circleMask, new Rect(.5f, .5f, .5f, .5f)); GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.yMax - radius, radius, radius), circleMask, new Rect(0, 0, .5f, .5f)); GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - radius, rect.yMax - radius, radius, radius), circleMask, new Rect(.5f, 0, .5f, .5f));
            GUI.color = c;
        }
        /// <summary>
        /// Builds a white ring of 100 segments of 3.6 degrees each, starting at 90 degrees.
        /// Segments below the percent are opaque and the rest sit at .14 alpha; the colour is
        /// applied at draw time.
        /// </summary>
        void DrawArc(Rect rect, float percent, Color color)
        {
            int value = Mathf.Clamp(Mathf.RoundToInt(percent), 0, 100); // rounded so the arc cache holds at most one texture per whole percent
            if (!arcs.TryGetValue(value, out var tex))
            {
                var canvas = new GlyphCanvas(96);
                for (int i = 0; i < 100; i++)
                {
                    float a = 90 * Mathf.Deg2Rad - i * Mathf.PI * 2f * .01f, b = 90 * Mathf.Deg2Rad - (i + 1) * Mathf.PI * 2f * .01f;
                    canvas.Line(.5f + Mathf.Cos(a) * .455f, .5f + Mathf.Sin(a) * .455f, .5f + Mathf.Cos(b) * .455f, .5f + Mathf.Sin(b) * .455f, .025f, new Color(1, 1, 1, i < value ? 1 : .14f));
                }
                tex = canvas.Texture("Zip ultimate progress " + value); arcs[value] = tex;
            }
            // Only the colour's RGB is used; alpha comes from GUI.color so the ring follows the
            // board fade.
            var c = GUI.color; GUI.color = new Color(color.r, color.g, color.b, c.a); GUI.DrawTexture(rect, tex); GUI.color = c;
        }
        GUIStyle TextStyle(int size, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft, bool italic = false)
        {
            string key = size + ":" + bold + ":" + anchor + ":" + italic;
            if (!styles.TryGetValue(key, out var style))
            {
                // Zero padding and clipping keep text inside the given Rect without wrapping.
                style = new GUIStyle(GUI.skin.label) { font = uiFont, fontSize = size, fontStyle = bold && italic ? FontStyle.BoldAndItalic : bold ? FontStyle.Bold : italic ? FontStyle.Italic : FontStyle.Normal, alignment = anchor, clipping = TextClipping.Clip, wordWrap = false, padding = new RectOffset(0, 0, 0, 0) };
                styles[key] = style;
            }
            return style;
        }
        void Text(Rect rect, string value, int size, Color color, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft, bool italic = false)
        {
            var style = TextStyle(size, bold, anchor, italic);
            // Colour is not part of the cache key, so it is set on the shared style before every
            // label.
            style.normal.textColor = color;
            GUI.Label(rect, new GUIContent(value), style);
        }
        static void Fill(Rect rect, Color color) { var c = GUI.color; GUI.color = new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a); GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = c; }
        /// <summary>
        /// Null textures are skipped; ScaleToFit keeps aspect ratio inside the Rect.
        /// </summary>
        static void DrawTexture(Rect rect, Texture texture) { if (texture != null) GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true); }
        /// <summary>
        /// Negative values show as 0, and N0 with the invariant culture turns 12345.6 into
        /// "12,346".
        /// </summary>
        static string Number(double value) { return Math.Max(0, value).ToString("N0", CultureInfo.InvariantCulture); }
        internal static Player Find(int id) { if (PlayerManager.instance == null) return null; return PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == id); }
        internal static Player LocalPlayer()
        {
            if (PlayerManager.instance == null) return null;
            var players = PlayerManager.instance.players;
            // Prefers an owned player whose playerActions has no Device, then any owned player,
            // then the first non-null player.
            return players.FirstOrDefault(p => p != null && p.data != null && p.data.view != null && p.data.view.IsMine && p.data.playerActions != null && p.data.playerActions.Device == null) ??
            players.FirstOrDefault(p => p != null && p.data != null && p.data.view != null && p.data.view.IsMine) ?? players.FirstOrDefault(p => p != null);
        }
        internal static string PlayerName(Player p)
        {
            string raw = null;
            // The network nickname is used only online and when the view has an owner.
            if (p != null && p.data != null && p.data.view != null && !PhotonNetwork.OfflineMode && p.data.view.Owner != null) raw = p.data.view.Owner.NickName;
            if (string.IsNullOrWhiteSpace(raw)) raw = "PLAYER " + (p.playerID + 1);
            // Angle brackets are swapped for look-alike glyphs so names cannot form rich-text
            // tags, and line breaks become spaces to keep labels on one line.
            return raw.Replace("<", "‹").Replace(">", "›").Replace("\n", " ").Replace("\r", " ");
        }
        /// <summary>
        /// KillerTeam is -999 when there is no killer, and Y is the eased vertical offset that
        /// Update moves toward the notice's slot.
        /// </summary>
        sealed class Notice { public KillEvent Event; public string Killer, Victim; public Texture KillerPortrait, VictimPortrait, Weapon; public int KillerTeam; public float Born, Y; }
    }
}
