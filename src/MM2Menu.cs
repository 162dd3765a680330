/*
 * Runs the game's whole front end through Unity's immediate-mode GUI. It covers a main page with
 * three play modes, crew picking, an online lobby, settings and a layout comparison page, plus
 * arena, terrain and paired team pages. Update handles keys and touch or remote input each frame,
 * and OnGUI redraws the page named by Current inside a scaled virtual frame, so both share the
 * same page, cursor and error state. Match starts go through StartPair, StartCrewMatch or
 * StartOnlineMatch; the first two validate the choices, push them into the scene and duel
 * components, and roll the scene back if the start throws. Until Initialize stores the duel,
 * Update and OnGUI do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Moonmail2
{
    // Full-screen game menu with two independent carrier selections.
    // No UnityEngine.UI or EventSystem is required.
    [DefaultExecutionOrder(-200)]
    public sealed class MM2Menu : MonoBehaviour
    {
        /// <summary>
        /// Current holds one of these values. Every value except Playing counts as the menu being
        /// open (IsOpen), and Update and OnGUI dispatch their input handling and drawing on it.
        /// </summary>
        public enum Page { Main, Selector, Playing, Arenas, TerrainTrials, Crew, Online }
        /// <summary>
        /// Mode37 holds one of these values. None is its starting value, and LeaveOnline sets it
        /// back to None when it drops the online mode.
        /// </summary>
        public enum PlayMode37 { None, Solo, Local, Online }
        /// <summary>
        /// Palette for the arena, terrain and paired team pages drawn inline in OnGUI; the crew,
        /// lobby and settings pages draw with MM2Menu37Art's colours instead.
        /// </summary>
        static readonly Color Ink = new Color(.025f, .13f, .15f);
        static readonly Color Cream = new Color(.98f, .93f, .82f);
        static readonly Color Orange = new Color(1f, .43f, .18f);
        static readonly Color Aqua = new Color(.43f, .88f, .81f);
        /// <summary>
        /// Indexed by ModeCursor: 0 opens single player, 1 pass and play and 2 online, the same
        /// order OpenMode uses.
        /// </summary>
        public static readonly string[] ModeLabels56 = { "Single Player", "Pass and Play", "Online" };
        /// <summary>
        /// This array and the one below are indexed by (int)CarrierKind, so every CarrierKind value
        /// must be below 12. Initialize fills both once from MM2Roster, and all later availability
        /// checks in this class read only these cached values.
        /// </summary>
        readonly Texture2D[] previews = new Texture2D[12];
        readonly bool[] available = new bool[12];
        /// <summary>
        /// Set only by Initialize. Update and OnGUI return early while it is null, and Block would
        /// fail without it.
        /// </summary>
        MM2Duel duel;
        Texture2D hero, selectorBackdrop, scrim;
        GUIStyle heading, body, quiet, action, nameStyle;
        /// <summary>
        /// The single message line shared by every page. Most page changes and successful actions
        /// reset it to empty, and the drawing code decides what to show by testing error.Length.
        /// </summary>
        string error = "";
        Vector2 scroll, terrainScroll;
        /// <summary>
        /// cursor is the focused carrier on the paired selector, stored as an int CarrierKind.
        /// unlockFrame is the last frame on which Resume keeps gameplay input blocked.
        /// </summary>
        int cursor, unlockFrame;
        /// <summary>
        /// releaseKeys stays true after Resume until no action key, mouse button or touch is held.
        /// hasPlayed gates Resume so it cannot switch to Playing before any match has been started.
        /// </summary>
        bool releaseKeys, hasPlayed;
        /// <summary>
        /// Holds the default arena id only until Initialize copies the scene's selection.
        /// SelectArena then changes it, and SaveTerrainSelection stores it.
        /// </summary>
        string arenaId = "classic";
        /// <summary>
        /// Parallel to MM2ArenaCatalog.PublicIds, index for index. OpenArenas refreshes this array
        /// and the reasons array together, and the arena page reads them with the same index.
        /// </summary>
        readonly bool[] arenaAvailable = new bool[MM2ArenaCatalog.PublicIds.Length];
        readonly string[] arenaReasons = new string[MM2ArenaCatalog.PublicIds.Length];
        int arenaCursor;
        Vector2 arenaScroll;
        /// <summary>
        /// The full drawable area in virtual units, written by MenuMatrix on each GUI pass. On
        /// touch it can differ from the page frame, which is why backdrops and washes fill bleed
        /// rather than (0, 0, w, h).
        /// </summary>
        Rect bleed;

        public Page Current { get; private set; }
        public bool SoloMode { get; private set; }
        public MM2TerrainKind SelectedTerrain { get; private set; }
        /// <summary>
        /// Both of these are derived from SelectedTerrain on each read, so changing the terrain
        /// changes the layout and the layered preset together.
        /// </summary>
        public MM2LayeredPreset SelectedTrial => MM2TerrainSelection.LayeredFor(SelectedTerrain);
        public MM2LayoutKind Layout => MM2TerrainSelection.LayoutFor(SelectedTerrain);
        public void OpenTerrainTrials() { Current = Page.TerrainTrials; error = ""; Block(); }
        /// <summary>
        /// Throws for a kind outside the public set. A public kind that the current arena does not
        /// offer only sets error and leaves the selection unchanged. A successful choice is saved
        /// at once together with the arena id.
        /// </summary>
        public void SelectTerrain(MM2TerrainKind kind)
        {
            if (!MM2TerrainSelection.Public(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            if (!MM2TerrainSelection.Offered(arenaId, kind)) {
                error = MM2TerrainSelection.Unavailable(arenaId, kind);
                return;
            }
            SelectedTerrain = kind; SaveTerrainSelection(); error = "";
        }
        /// <summary>
        /// Stores the terrain as its int enum value along with the current arena id, then calls
        /// PlayerPrefs.Save so both are written out immediately instead of waiting for a normal
        /// exit.
        /// </summary>
        private void SaveTerrainSelection()
        {
            PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)SelectedTerrain);
            PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaId);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Both helpers turn a layout or a layered preset into a terrain kind and pass it to
        /// SelectTerrain, so they share its checks, error text and saving.
        /// </summary>
        public void SelectLayout(MM2LayoutKind kind)
            => SelectTerrain(MM2TerrainSelection.From(kind, MM2LayeredPreset.None, false));
        public void SelectTrial(MM2LayeredPreset preset)
            => SelectTerrain(MM2TerrainSelection.From(MM2LayoutKind.Default, preset, false));
        /// <summary>
        /// Paired flow entry point: one person for solo and two otherwise, then opens the selector
        /// with Team A choosing first.
        /// </summary>
        public void SelectMode(bool solo)
        {
            SoloMode = solo;
            People = solo ? 1 : 2;
            OpenSelector(0);
        }
        // Matches are always two-a-side; only the number of people varies.
        public void ConfigureMatch(int size, int people)
        {
            TeamSize = 2;
            People = MM2PublicMatch.Humans(people);
            SoloMode = People == 1;
        }
        /// <summary>
        /// People % 4 + 1 steps 1→2→3→4→1 before Humans() is applied; for example 4 % 4 + 1 = 1.
        /// </summary>
        void CyclePeople() => ConfigureMatch(2, People % 4 + 1);
        /// <summary>
        /// For example, TeamSize 2 and People 1 give "2v2 / 1 person + CPU", and People 3 gives
        /// "2v2 / 3 people".
        /// </summary>
        string MatchLabel => TeamSize + "v" + TeamSize + " / " + People
            + (People == 1 ? " person + CPU" : " people");
        string OwnershipHelp
        {
            get
            {
                // Any People value other than 1, 2 or 3 falls through to the four-person text.
                if (People == 1) return "P1 owns Team A; CPU owns Team B. Alternate sides, cycle living Carriers.";
                if (People == 2) return "P1 owns Team A; P2 owns Team B. Shared keyboard / mouse, pass at each turn.";
                if (People == 3) return "P1 owns Team A; P2 and P3 split Team B. Pass controls to the named player.";
                return "P1 + P2 share Team A; P3 + P4 share Team B. Pass controls to the named player.";
            }
        }
        /// <summary>
        /// Only ConfigureMatch writes TeamSize, and it always writes 2.
        /// </summary>
        public int TeamSize { get; private set; } = 2;
        public int People { get; private set; } = 2;
        public int ChoosingPlayer { get; private set; }
        /// <summary>
        /// Leaders of Team A and Team B. P1 starts as the first CarrierKind value and P2 as Cargo;
        /// crew and online starts overwrite both with the first carrier of each crew.
        /// </summary>
        public CarrierKind P1 { get; private set; }
        public CarrierKind P2 { get; private set; } = CarrierKind.Cargo;
        public bool IsOpen => Current != Page.Playing;
        public string SelectedArenaId => arenaId;
        /// <summary>
        /// Rebuilds the availability of every public arena. An arena counts as available when it
        /// loads and also offers the currently selected terrain. A world that fails only the
        /// terrain test gets the terrain explanation with its final full stop trimmed, because the
        /// arena page appends its own sentence.
        /// </summary>
        public void OpenArenas()
        {
            for (int i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++) {
                arenaAvailable[i] = MM2ArenaCatalog.TryLoad(MM2ArenaCatalog.PublicIds[i], out _, out arenaReasons[i]);
                if (arenaAvailable[i] && !MM2TerrainSelection.Offered(MM2ArenaCatalog.PublicIds[i], SelectedTerrain)) {
                    arenaAvailable[i] = false;
                    arenaReasons[i] = MM2TerrainSelection.Unavailable(
                        MM2ArenaCatalog.PublicIds[i], SelectedTerrain).TrimEnd('.');
                }
            }
            // IndexOf returns -1 when the current arena is not public, and Max clamps that to the
            // first row.
            arenaCursor = Mathf.Max(0, Array.IndexOf(MM2ArenaCatalog.PublicIds, arenaId));
            Current = Page.Arenas;
            error = ""; Block();
        }
        /// <summary>
        /// Returns true only when the arena has become current and has been saved; every refusal
        /// sets error and returns false.
        /// </summary>
        public bool SelectArena(string id)
        {
            if (!MM2ArenaCatalog.Public(id)) {
                error = "Choose one of the six approved lunar worlds."; return false;
            }
            if (!MM2ArenaCatalog.TryLoad(id, out _, out var reason)) {
                error = "Arena unavailable. " + reason; return false;
            }
            // If the selected terrain is not offered here but counts as a retired roster for this
            // world, it is replaced by the arena's first offered terrain, provided that one is
            // itself offered. Otherwise the terrain is kept, and the next check rejects the arena.
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain)
                && MM2TerrainSelection.RosterRetired(id, SelectedTerrain)
                && MM2TerrainSelection.Offered(id, MM2TerrainSelection.FirstOffered(id)))
                SelectedTerrain = MM2TerrainSelection.FirstOffered(id);
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain)) {
                error = MM2TerrainSelection.Unavailable(id, SelectedTerrain)
                    + " Choose Standard first, or another world.";
                return false;
            }
            arenaId = id; SaveTerrainSelection(); error = "";
            return true;
        }

        /// <summary>
        /// Must run before any other call into the menu, and the order matters. ConfigureMatch
        /// settles People and SoloMode, the scene's arena and terrain become the starting
        /// selection, the carrier caches are filled, Initialize37 builds crew picking over those
        /// caches, and OpenMain runs last because Block needs the duel.
        /// </summary>
        public void Initialize(MM2Duel value)
        {
            duel = value;
            // When the first texture name is missing, the second one is tried. If both are
            // missing, hero stays null and Backdrop fills a flat colour instead.
            hero = Resources.Load<Texture2D>("MM2/MenuHero37")
                ?? Resources.Load<Texture2D>("MM2/MenuHero");
            // Crew selection and the lobby use their own backdrop art.
            selectorBackdrop = Resources.Load<Texture2D>("MM2/MenuSelector40");
            ConfigureMatch(TeamSize, People);
            var scene = GetComponent<MM2Scene>();
            arenaId = scene.SelectedArenaId;
            SelectedTerrain = scene.SelectedTerrain;
            foreach (var kind in MM2Roster.All)
            {
                previews[(int)kind] = MM2Roster.Preview(kind);
                available[(int)kind] = MM2Roster.Available(kind);
            }
            Initialize37();
            OpenMain();
        }

        /// <summary>
        /// Marks the duel as being under the menu and freezes its input. Only Resume and the
        /// per-frame unlock in Update let gameplay input through again.
        /// </summary>
        void Block() { duel.MenuOpen = IsOpen; duel.InputBlocked = true; }

        public void OpenMain()
        {
            // Leaving an online session abandons its room on either side.
            if (Current == Page.Online || (Current == Page.Crew
                && Mode37 == PlayMode37.Online)
                || (Current == Page.Playing && onlineMatch)) LeaveOnline();
            SettingsOpen = false;
            LayoutTestOpen = false;
            MM2LayoutLab.Exit();
            // Coming back from a live match copies the scene's ArenaId into its SelectedArenaId.
            // It then calls StartDuel again with the duel's own LeftKind and RightKind.
            if (Current == Page.Playing) {
                GetComponent<MM2Scene>().SelectedArenaId = GetComponent<MM2Scene>().ArenaId;
                duel.StartDuel(duel.LeftKind, duel.RightKind);
            }
            Current = Page.Main; error = ""; Block();
        }
        /// <summary>
        /// Clamps the player to 0 or 1 and puts the cursor on that player's current carrier.
        /// </summary>
        public void OpenSelector(int player = 0)
        {
            ChoosingPlayer = Mathf.Clamp(player, 0, 1);
            cursor = (int)(ChoosingPlayer == 0 ? P1 : P2);
            Current = Page.Selector; error = ""; Block();
        }
        public void Select(CarrierKind kind)
        {
            // Throws for an undefined enum value. An unavailable carrier only sets error, and the
            // current pick is kept.
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            if (!available[(int)kind])
            {
                error = kind + " is unavailable. Choose another Carrier.";
                return;
            }
            if (ChoosingPlayer == 0) P1 = kind; else P2 = kind;
            cursor = (int)kind;
            error = "";
        }
        /// <summary>
        /// Paired start. It first clears crew and online flags so the duel uses single leaders,
        /// then checks the carriers, the arena and the terrain. A failed check returns false with
        /// error set before the scene is changed.
        /// </summary>
        public bool StartPair()
        {
            duel.ClearSelectedCrews();
            CrewMatchActive = false;
            onlineMatch = false;
            ConfigureMatch(TeamSize, People);
            if (!available[(int)P1] || !available[(int)P2])
            {
                error = "Choose an available Carrier for each player.";
                return false;
            }
            if (!MM2ArenaCatalog.TryLoad(arenaId, out _, out var arenaError))
            {
                error = "Arena unavailable. " + arenaError + " Choose another arena.";
                return false;
            }
            if (!MM2TerrainSelection.Offered(arenaId, SelectedTerrain))
            {
                error = MM2TerrainSelection.Unavailable(arenaId, SelectedTerrain)
                    + " Choose Standard or another world.";
                return false;
            }
            // Snapshots every scene and duel setting that is about to change, so a StartDuel that
            // throws can be undone.
            var scene = GetComponent<MM2Scene>();
            var previousArena = scene.SelectedArenaId;
            var previousLayout = scene.SelectedLayout;
            var previousTrial = scene.SelectedLayeredPreset;
            var previousBoulder = scene.SelectedBoulder;
            var previousTerrain = MM2TerrainKind.Standard;
            // If the SelectedTerrain getter throws, Standard stays as the fallback value instead
            // of the start being aborted.
            try {
                previousTerrain = scene.SelectedTerrain;
            } catch (Exception) { }
            scene.SelectedArenaId = arenaId;
            scene.SelectedTerrain = SelectedTerrain;
            var oldSolo = duel.Solo;
            var oldTeamSize = duel.TeamSize;
            var oldHumans = duel.HumanCount;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            try
            {
                duel.StartDuel(P1, P2);
            }
            catch (Exception exception)
            {
                scene.SelectedArenaId = previousArena;
                scene.SelectedLayout = previousLayout;
                scene.SelectedLayeredPreset = previousTrial;
                scene.SelectedBoulder = previousBoulder;
                // The terrain is restored only when SuiteOnly accepts the previous kind; otherwise
                // the scene keeps the terrain set above.
                if (MM2TerrainSelection.SuiteOnly(previousTerrain))
                    scene.SelectedTerrain = previousTerrain;
                duel.SetSolo(oldSolo);
                duel.ConfigureTeams(oldTeamSize, oldHumans);
                error = "Could not load arena: " + exception.Message;
                return false;
            }
            // Marks that a match exists, so Resume will switch to Playing and start the input
            // hold-back.
            hasPlayed = true;
            Resume();
            return true;
        }
        // Play again with the unchanged roster.
        public void Rematch()
        {
            // Online rematches are refused here; crew matches replay their stored crews, and
            // anything else runs the paired start again.
            if (onlineMatch) {
                error = "An online rematch needs both players. Return to the menu and connect again.";
                return;
            }
            if (CrewMatchActive) { RematchCrew(); return; }
            StartPair();
        }
        /// <summary>
        /// Does nothing before the first started match. Otherwise it re-applies the team setup, and
        /// restarts the duel only if the duel's team size or human count differs from the menu's.
        /// It then hands the screen to gameplay while input stays blocked.
        /// </summary>
        public void Resume()
        {
            if (!hasPlayed) return;
            ConfigureMatch(TeamSize, People);
            if (duel.TeamSize != 2 || duel.HumanCount != People) {
                duel.ConfigureTeams(TeamSize, People);
                duel.StartDuel(P1, P2);
            }
            Current = Page.Playing;
            duel.MenuOpen = false;
            duel.InputBlocked = true;
            // For example, when called on frame 100, unlockFrame is 101. Input stays blocked
            // through frame 101 and is freed on the first later frame where HeldActionKey is
            // false, so the key that confirmed the menu cannot also act in the match.
            unlockFrame = Time.frameCount + 1;
            releaseKeys = true;
        }
        /// <summary>
        /// Tick37 runs first on every frame, even during play, so the timed crew advance, the
        /// previews and the online match start keep working. Next an open touch keyboard takes the
        /// whole frame, Escape goes to RemoteBack unless a remote driver owns input, and only then
        /// is the current page's keyboard handled.
        /// </summary>
        void Update()
        {
            if (duel == null) return;
            Tick37();
            if (MM2TouchProfile.Active && PollTouchKeyboard()) return;
            if (!RemoteOwnsInput && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                RemoteBack();
                return;
            }
            // During play only the unlock logic runs: releaseKeys clears once nothing is held
            // after unlockFrame, and input stays blocked while either condition holds.
            if (!IsOpen)
            {
                if (releaseKeys && !HeldActionKey() && Time.frameCount > unlockFrame)
                    releaseKeys = false;
                duel.InputBlocked = releaseKeys || Time.frameCount <= unlockFrame;
                return;
            }
            // When a remote driver owns input, it drives the pages through RemoteStep instead of
            // these keyboard handlers.
            if (RemoteOwnsInput)
                return;
            if (Current == Page.Main) { Keys37(); return; }
            if (Current == Page.Crew || Current == Page.Online) { Keys37(); return; }
            // Keys 1 to 5 pick the first five PublicKinds entries in order, and Enter moves on to
            // team selection.
            if (Current == Page.TerrainTrials)
            {
                var keys = new[]{ KeyCode.Alpha1, KeyCode.Alpha2,
                    KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
                for (var i = 0; i < keys.Length; i++)
                    if (UnityEngine.Input.GetKeyDown(keys[i]))
                        SelectTerrain(MM2TerrainSelection.PublicKinds[i]);
                if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
                    OpenSelector(0);
                return;
            }
            if (Current == Page.Arenas)
            {
                // Down is +1 and Up is -1. Adding Length before % keeps the index non-negative;
                // for example, with six arenas, cursor 0 and Up gives (0 - 1 + 6) % 6 = 5.
                var move = UnityEngine.Input.GetKeyDown(KeyCode.DownArrow)
                    ? 1 : UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                arenaCursor = (arenaCursor + move + MM2ArenaCatalog.PublicIds.Length) % MM2ArenaCatalog.PublicIds.Length;
                // Keeps the focused 72-unit row in view with about two rows above it; cursor 4
                // scrolls to 4 * 72 - 144 = 144, and the first rows clamp to 0.
                if (move != 0) arenaScroll.y = Mathf.Max(0, arenaCursor * 72 - 144);
                if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
                    if (SelectArena(MM2ArenaCatalog.PublicIds[arenaCursor])) OpenMain();
                return;
            }
            // Tab hands the choice to the other team, and H cycles the number of people.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Tab)) OpenSelector(1 - ChoosingPlayer);
            if (UnityEngine.Input.GetKeyDown(KeyCode.H)) CyclePeople();
            // ±1 moves within a row and ±4 moves by one row, matching the four-column carrier grid
            // drawn in OnGUI. MoveFocus decides how the focus wraps.
            var step = UnityEngine.Input.GetKeyDown(KeyCode.RightArrow)
                ? 1 : UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                : UnityEngine.Input.GetKeyDown(KeyCode.DownArrow) ? 4
                : UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -4 : 0;
            if (step != 0)
            {
                cursor = (int)MM2Roster.MoveFocus((CarrierKind)cursor, step);
                // Integer division gives the grid row. For example, index 9 is row 2, so the
                // scroll is 2 * 190 - 190 = 190 and the row above the focus stays visible.
                scroll.y = Mathf.Max(0, Array.IndexOf(MM2Roster.Selectable, (CarrierKind)cursor) / 4 * 190 - 190);
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Space)) Select((CarrierKind)cursor);
            // Enter confirms the focused carrier, then either passes from Team A to Team B or,
            // when Team B is choosing, starts the match.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Select((CarrierKind)cursor);
                if (ChoosingPlayer == 0) OpenSelector(1); else StartPair();
            }
        }
        // The whole interface is built in one *virtual* rect (h = 900,
        // w = 900 * aspect), letterboxed onto whatever the screen actually
        // is. Touch defines one oriented menu frame so nothing authored for
        // landscape becomes clipped after a portrait rotation.
        void MenuMatrix(out float w, out float h)
        {
            if (MM2TouchProfile.Active)
            {
                // On touch, the scale, the offset, the frame size and bleed all come from
                // MM2TouchProfile, and the matrix applies the offset in screen pixels.
                MM2TouchProfile.MenuFrame(out var touchScale, out var touchOffset,
                    out w, out h, out bleed);
                GUI.matrix = Matrix4x4.TRS(new Vector3(touchOffset.x, touchOffset.y, 0f),
                    Quaternion.identity, new Vector3(touchScale, touchScale, 1f));
                return;
            }
            var scale = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
            w = Screen.width / scale;
            h = Screen.height / scale;
            bleed = new Rect(0, 0, w, h);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        }
        // Anything that should keep the match frozen until released.
        static bool HeldActionKey()
        {
            // Checks touches, both mouse buttons through the Input System, and a fixed list of
            // confirm and movement keys through the legacy Input API. Any one of them held returns
            // true.
            if (UnityEngine.Input.touchCount > 0) return true;
            if (Mouse.current != null && (Mouse.current.leftButton.isPressed
                || Mouse.current.rightButton.isPressed)) return true;
            var keys = new[]{KeyCode.Space,KeyCode.Return,KeyCode.KeypadEnter,KeyCode.R,
                KeyCode.A,KeyCode.D,KeyCode.W,KeyCode.S,KeyCode.RightArrow,
                KeyCode.LeftArrow,KeyCode.UpArrow,KeyCode.DownArrow};
            foreach (var k in keys) if (UnityEngine.Input.GetKey(k)) return true;
            return false;
        }
        void Styles()
        {
            // Builds the textures and styles on the first OnGUI call, since GUI.skin is only
            // usable inside OnGUI. body doubles as the built flag, and it is assigned after the
            // scrim is finished.
            if (body != null) return;
            // A 256×1 horizontal gradient in Ink. Its alpha is .9 across the left half and eases
            // to 0 at the right edge; for example, pixel 191 (u ≈ .75) gives .9 × (1 -
            // SmoothStep(.5)) = .45.
            scrim = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            scrim.wrapMode = TextureWrapMode.Clamp;
            for (var i = 0; i < 256; i++)
            {
                var u = i / 255f;
                var colour = Ink;
                colour.a = .9f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.5f, 1f, u)));
                scrim.SetPixel(i, 0, colour);
            }
            scrim.Apply();
            body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
            body.normal.textColor = Cream;
            heading = new GUIStyle(body) { fontSize = 62, fontStyle = FontStyle.Bold };
            quiet = new GUIStyle(body) { fontSize = 16 };
            quiet.normal.textColor = new Color(.73f, .85f, .81f);
            nameStyle = new GUIStyle(body) { fontStyle = FontStyle.Bold, fontSize = 22 };
            action = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            // A white background in every state lets GUI.backgroundColor in Button set the whole
            // fill colour of the button.
            action.normal.background = action.hover.background = action.active.background = action.focused.background
                = Texture2D.whiteTexture;
            action.normal.textColor = action.hover.textColor = action.active.textColor = action.focused.textColor = Ink;
        }
        /// <summary>
        /// Draws a solid rectangle by tinting the white texture, then restores GUI.color so later
        /// drawing is unaffected.
        /// </summary>
        public static void Fill(Rect rect, Color color)
        {
            var previous = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous;
        }
        /// <summary>
        /// Names the control so keyboard focus can be detected, then draws a 3-unit cream frame
        /// around a focused button. The tint is grey when GUI is disabled, 12% toward white under
        /// the mouse, and the given colour otherwise.
        /// </summary>
        bool Button(Rect rect, string label, Color tint, string id)
        {
            GUI.SetNextControlName(id);
            // A white frame, not the default's yellow one: it has to read
            // against both the cream art and the orange fill.
            if (GUI.GetNameOfFocusedControl() == id)
                Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), Cream);
            var oldTint = GUI.backgroundColor;
            GUI.backgroundColor = !GUI.enabled ? new Color(.53f, .64f, .61f)
                : rect.Contains(Event.current.mousePosition) ? Color.Lerp(tint, Color.white, .12f) : tint;
            var hit = GUI.Button(rect, label, action);
            GUI.backgroundColor = oldTint;
            return hit;
        }
        void OnGUI()
        {
            // An online match that ended shows only the connection card, even though IsOpen is
            // false during play.
            if (duel != null && Current == Page.Playing && onlineMatch
                && !string.IsNullOrEmpty(duel.NetworkEndReason)) { DrawConnectionEnded37(); return; }
            if (duel == null || !IsOpen) return;
            // Saves the GUI state and applies the virtual matrix. The finally block restores the
            // matrix, the colours and the enabled flag after whichever page returns early.
            Styles(); var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldBackground = GUI.backgroundColor; var oldContent = GUI.contentColor; var oldEnabled = GUI.enabled; MenuMatrix(out var w, out var h);
            // Overlay art must render untinted — Unity derives label text
            // color from the GUI tint, and any cream tint turned every
            // menu's body copy invisible against the cream art.
            GUI.contentColor = GUI.color = Color.white;
            GUI.enabled = true;
            try
            {
                // Main, Crew and Online have their own drawing methods. Arenas and TerrainTrials
                // are drawn inline below, and every other open page falls through to the paired
                // team selector.
                if (Current == Page.Main) { DrawMain37(w, h); return; }
                if (Current == Page.Crew) { DrawCrew37(w, h); return; }
                if (Current == Page.Online) { DrawOnline37(w, h); return; }
                if (Current == Page.Arenas)
                {
                    Fill(new Rect(0, 0, w, h), Ink);
                    GUI.Label(new Rect(42, 22, w - 84, 75), "Choose your arena", new GUIStyle(heading) { fontSize = 44 });
                    // The scroll content is exactly one 72-unit row per public arena.
                    arenaScroll = GUI.BeginScrollView(new Rect(30, 115, w - 60, h - 245), arenaScroll, new Rect(0, 0, w - 85, MM2ArenaCatalog.PublicIds.Length * 72));
                    for (var i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++)
                    {
                        var id = MM2ArenaCatalog.PublicIds[i];
                        var old = GUI.enabled;
                        // A disabled GUI makes an unavailable arena's button ignore clicks, while
                        // Button still draws it greyed.
                        GUI.enabled = arenaAvailable[i];
                        var label = MM2ArenaCatalog.Label(id) + (id == arenaId ? " / Selected" : "")
                            + (arenaAvailable[i] ? "" : " / Unavailable for " + MM2TerrainSelection.Label(SelectedTerrain));
                        if (Button(new Rect(12, i * 72, w - 120, 58), label, i == arenaCursor ? Aqua : Cream, "arena" + i)
                            && SelectArena(id)) OpenMain();
                        GUI.enabled = old;
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "arena-back")) OpenMain();
                    // The footer shows error first, then the focused arena's reason when that
                    // arena is unavailable, and otherwise the key help.
                    GUI.Label(new Rect(230, h - 110, w - 280, 84),
                        error.Length > 0 ? error : (!arenaAvailable[arenaCursor]
                        ? "Unavailable: " + arenaReasons[arenaCursor] + ". Choose an available arena."
                        : "Six approved worlds  ·  Up / Down browse  ·  Enter selects  ·  Esc returns"), quiet);
                    return;
                }
                if (Current == Page.TerrainTrials)
                {
                    Fill(new Rect(0, 0, w, h), Ink);
                    GUI.Label(new Rect(42, 22, w - 84, 75), "Terrain",
                        new GUIStyle(heading) { fontSize = 44 });
                    var trials = MM2TerrainSelection.PublicKinds;
                    // Only terrains that PairAllowed accepts for this arena are listed, and the
                    // numbering follows that filtered list. A listed terrain is still disabled
                    // when Offered is false.
                    var visible = Array.FindAll(trials, k => MM2TerrainSelection.PairAllowed(arenaId, k));
                    var intro = new Rect(42, 108, w - 84, 66);
                    GUI.Label(intro, visible.Length + " approved layouts for "
                        + MM2ArenaCatalog.Label(arenaId) + ".\nChoose terrain, then teams.", body);
                    trials = visible;
                    terrainScroll = GUI.BeginScrollView(new Rect(30, 192, w - 60, h - 310), terrainScroll,
                        new Rect(0, 0, w - 85, trials.Length * 112));
                    for (var i = 0; i < trials.Length; i++)
                    {
                        var trial = trials[i];
                        var y = i * 112;
                        var offered = MM2TerrainSelection.Offered(arenaId, trial);
                        var old = GUI.enabled;
                        GUI.enabled = offered;
                        if (Button(new Rect(12, y, w - 120, 50), (i + 1) + " / "
                            + MM2TerrainSelection.Label(trial)
                            + (SelectedTerrain == trial ? " / Selected" : "")
                            + (offered ? "" : " / Not installed"), SelectedTerrain == trial ? Aqua : Cream, "trial" + i))
                            SelectTerrain(trial);
                        GUI.enabled = old;
                        // Standard on a world without its suite gets the art label added in
                        // brackets; a terrain that is not offered shows the unavailability text
                        // instead of its description.
                        GUI.Label(new Rect(12, y + 58, w - 120, 44),
                            offered ? MM2TerrainSelection.Description(trial)
                            + (trial == MM2TerrainKind.Standard && !MM2TerrainSelection.SuiteAvailable(arenaId, trial)
                                ? " (" + MM2TerrainSelection.ArtLabel(arenaId, trial) + ")" : "")
                            : MM2TerrainSelection.Unavailable(arenaId, trial), quiet);
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "trials-back")) OpenMain();
                    if (Button(new Rect(w - 330, h - 94, 288, 50), "Choose teams", Orange, "trials-teams")) OpenSelector(0);
                    GUI.Label(new Rect(230, h - 94, w - 590, 64), error.Length > 0 ? error
                        : "1–5 choose terrain  ·  Enter chooses teams  ·  Esc returns", quiet);
                    return;
                }
                // The page that remains is the paired team selector, with the Team A and Team B
                // buttons, the people toggle and the carrier grid.
                Fill(new Rect(0, 0, w, h), Ink);
                GUI.Label(new Rect(42, 22, w - 84, 75), "Choose your teams", new GUIStyle(heading) { fontSize = 44 });
                // (w - 108) / 2 leaves 42-unit outer margins and a 24-unit gap: the buttons start
                // at x 42 and at 66 + halfWidth, and the right one ends at w - 42.
                var halfWidth = (w - 108) / 2f;
                if (Button(new Rect(42, 110, halfWidth, 58), "Team A leader / " + P1 + (ChoosingPlayer == 0 ? "  -  choosing" : ""), ChoosingPlayer == 0 ? Aqua : Cream, "p1")) OpenSelector(0);
                if (Button(new Rect(66 + halfWidth, 110, halfWidth, 58), "Team B leader / " + P2 + (ChoosingPlayer == 1 ? "  -  choosing" : ""), ChoosingPlayer == 1 ? Orange : Cream, "p2")) OpenSelector(1);
                GUI.Label(new Rect(42, 178, 235, 34), "2v2 / four Carriers", body);
                if (Button(new Rect(290, 178, 235, 34), "People / " + People + " · H", Cream, "team-people")) CyclePeople();
                GUI.Label(new Rect(545, 178, w - 587, 34), "Terrain / " + MM2TerrainSelection.Label(SelectedTerrain), quiet);
                GUI.Label(new Rect(42, 216, w - 84, 32), OwnershipHelp, quiet);
                var columns = 4;
                const float rowHeight = 190;
                var listHeight = h - 370;
                // The scroll content is three 190-unit rows of four cards each.
                scroll = GUI.BeginScrollView(new Rect(30, 252, w - 60, listHeight), scroll, new Rect(0, 0, w - 85, rowHeight * 3));
                var shown = 0;
                foreach (var kind in MM2Roster.Selectable)
                {
                    var number = (int)kind;
                    var slot = shown++;
                    // Slot index maps to column slot % 4 and row slot / 4. For example, slot 5 on
                    // a 1600-wide frame sits in column 1 at x = 12 + 373 = 385 and row 1 at y =
                    // 190, with width 373 - 20 = 353.
                    var rect = new Rect(12 + slot % columns * ((w - 108) / columns), slot / columns * rowHeight, (w - 108) / columns - 20, rowHeight - 14);
                    var selected = (ChoosingPlayer == 0 ? P1 : P2) == kind;
                    Fill(rect, selected ? new Color(.12f, .34f, .34f) : new Color(.05f, .22f, .24f));
                    // A cream line at the top and the bottom marks either the keyboard cursor or
                    // the card that holds GUI focus.
                    if (cursor == number || GUI.GetNameOfFocusedControl() == "carrier" + number)
                    {
                        Fill(new Rect(rect.x, rect.y, rect.width, 2), Cream);
                        Fill(new Rect(rect.x, rect.yMax - 2, rect.width, 2), Cream);
                    }
                    if (rect.Contains(Event.current.mousePosition)) Fill(rect, new Color(.43f, .88f, .81f, .12f));
                    GUI.SetNextControlName("carrier" + number);
                    var old = GUI.enabled;
                    GUI.enabled = available[number];
                    // An invisible button covering the card takes the click. The art and labels
                    // are drawn after it, so they stay visible on top of it.
                    if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) { Select(kind); GUI.FocusControl("carrier" + number); }
                    GUI.enabled = old;
                    var preview = previews[number];
                    if (preview) GUI.DrawTexture(new Rect(rect.x + 8, rect.y + 6, 118, 154), preview, ScaleMode.ScaleToFit);
                    GUI.Label(new Rect(rect.x + 132, rect.y + 35, rect.width - 160, 34), kind.ToString(), nameStyle);
                    // Names who leads with this carrier: both teams, one of them, or nobody,
                    // worded for solo or two-player play.
                    var owner = P1 == kind && P2 == kind ? SoloMode ? "You + Computer" : "Both players"
                        : P1 == kind ? SoloMode ? "You" : "Player 1"
                        : P2 == kind ? SoloMode ? "Computer" : "Player 2" : "";
                    GUI.Label(new Rect(rect.x + 132, rect.y + 73, rect.width - 160, 30), owner, body);
                    GUI.Label(new Rect(rect.x + 132, rect.y + 112, rect.width - 160, 48), available[number] ? (selected ? "Selected" : "Choose Carrier") : "Unavailable", quiet);
                }
                GUI.EndScrollView();
                if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "back")) OpenMain();
                if (Button(new Rect(w - 330, h - 94, 288, 50), ChoosingPlayer == 0 ? "Choose Team B" : "Start " + MatchLabel, Orange, "start"))
                {
                    if (ChoosingPlayer == 0) OpenSelector(1); else StartPair();
                }
                GUI.Label(new Rect(230, h - 94, w - 590, 52), error.Length > 0 ? error : "Arrows browse  ·  Space selects  ·  Tab switches player\nEnter confirms  ·  Esc returns", quiet);
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.backgroundColor = oldBackground; GUI.contentColor = oldContent; GUI.enabled = oldEnabled; }
        }

        /// <summary>
        /// Releases what the menu created or borrowed: the scrim texture, the carrier preview and
        /// the art caches of both art helpers.
        /// </summary>
        void OnDestroy()
        {
            if (scrim) Destroy(scrim);
            if (carrierPreview != null) carrierPreview.Dispose();
            MM2Menu37Art.ReleaseTextures();
            MM2Menu56Art.ReleaseTextures();
        }

        // --- Menu 3.7 flow state ---------------------------------------
        public const string SoundPreferenceKey = "MoonMail.Sound";
        /// <summary>
        /// Pause between completing a crew and its automatic confirmation, measured in unscaled
        /// time so a zero time scale does not stall it.
        /// </summary>
        public const float CrewAdvanceSeconds = 0.9f;
        MM2MenuCarrierPreview carrierPreview;
        bool previewShowing;
        bool onlineMatch;
        int crewCursor;
        /// <summary>
        /// Snapshot of the last started crew match (copies of both crews, the arena and the
        /// terrain), used by RematchCrew and RematchNewArena.
        /// </summary>
        CarrierKind[] lastCrewA;
        CarrierKind[] lastCrewB;
        string lastCrewArena;
        MM2TerrainKind lastCrewTerrain;
        float crewAdvanceAt;
        int crewAdvanceSide;
        /// <summary>
        /// One shared generator for the computer crews, the random arena cells and the rematch
        /// picks.
        /// </summary>
        readonly System.Random menuRandom = new System.Random();
        public PlayMode37 Mode37 { get; private set; } = PlayMode37.None;
        /// <summary>
        /// Picks for side 0 and side 1, created in Initialize37 with a filter that reads the cached
        /// availability array.
        /// </summary>
        public MM2CrewSelection CrewPicks { get; private set; }
        /// <summary>
        /// The side picking now: 0, or 1 after a pass-and-play handoff has been accepted.
        /// </summary>
        public int CrewSide { get; private set; }
        public bool AwaitingHandoff { get; private set; }
        // True once an online crew is locked in and waiting on the host.
        // The choice itself lives in MM2OnlineSession.
        public bool CrewSubmitted { get; private set; }
        public bool SettingsOpen { get; private set; }
        public int ModeCursor { get; private set; }
        public CarrierKind CrewCursor => (CarrierKind)crewCursor;
        public MM2TerrainKind LastRandomTerrain { get; private set; } = MM2TerrainKind.Standard;
        public string LastRandomArena { get; private set; } = "";
        public bool CrewMatchActive { get; private set; }
        public bool SoundOn { get; private set; } = true;
        public MM2OnlineSession Online => online;

        /// <summary>
        /// Creates the crew picks, makes sure a carrier preview component exists, turns the sound
        /// preference (on by default) into the listener volume, copies the handedness into the
        /// duel, and attaches a remote driver where the platform supports one.
        /// </summary>
        void Initialize37()
        {
            CrewPicks = new MM2CrewSelection(k => available[(int)k]);
            carrierPreview = GetComponent<MM2MenuCarrierPreview>();
            if (carrierPreview == null) carrierPreview = gameObject.AddComponent<MM2MenuCarrierPreview>();
            SoundOn = PlayerPrefs.GetInt(SoundPreferenceKey, 1) != 0;
            AudioListener.volume = SoundOn ? 1f : 0f;
            if (duel != null) duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            InitializeRemote();
        }
        public void OpenOnePlayer() => BeginCrew(PlayMode37.Solo, 0);
        public void OpenLocal() => BeginCrew(PlayMode37.Local, 0);
        public void OpenMode(int index)
        {
            // Any index is clamped to 0 to 2, so out-of-range values open either the first mode or
            // online.
            ModeCursor = Mathf.Clamp(index, 0, 2);
            if (ModeCursor == 0) OpenOnePlayer();
            else if (ModeCursor == 1) OpenLocal();
            else OpenOnline();
        }
        /// <summary>
        /// Resets every piece of crew-picking state, so nothing carries over from an earlier
        /// attempt or mode; both OpenOnePlayer and OpenLocal pass side 0.
        /// </summary>
        void BeginCrew(PlayMode37 mode, int side)
        {
            MM2LayoutLab.Exit();
            LayoutTestOpen = false;
            Mode37 = mode;
            SoloMode = mode == PlayMode37.Solo;
            People = SoloMode ? 1 : 2;
            CrewPicks.Clear();
            CrewSide = side;
            AwaitingHandoff = false;
            CrewSubmitted = false;
            SettingsOpen = false;
            CrewAdvancePending = false;
            crewCursor = FirstAvailable();
            error = "";
            Current = Page.Crew;
            Block();
        }
        /// <summary>
        /// Returns the lowest available CarrierKind index, or 0 when none is available, so callers
        /// always get an index inside the arrays.
        /// </summary>
        int FirstAvailable()
        {
            for (var i = 0; i < available.Length; i++) if (available[i]) return i;
            return 0;
        }
        public void FocusCrew(CarrierKind kind)
        {
            // Throws for an undefined kind. A carrier that is not approved leaves the focus where
            // it was.
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            if (!MM2Roster.Approved(kind)) return;
            crewCursor = (int)kind;
        }
        public bool ToggleCrewPick(CarrierKind kind) => PickCrew(kind);
        public bool CrewAdvancePending { get; private set; }

        /// <summary>
        /// Refused while a handoff, a submitted crew or a timed advance is pending. Picking a
        /// carrier that is already in the crew only moves the focus, and a full crew never swaps.
        /// The error text from Pick is kept, and a crew that becomes full starts the countdown to
        /// ConfirmCrew.
        /// </summary>
        public bool PickCrew(CarrierKind kind)
        {
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted || CrewAdvancePending) return false;
            FocusCrew(kind);
            if (CrewPicks.Contains(CrewSide, kind)) { error = ""; return true; } // already in — focus only
            if (CrewPicks.Full(CrewSide)) { error = ""; return false; }          // crew full, no swap
            error = CrewPicks.Pick(CrewSide, kind);
            // In solo the computer side follows the player's side: it gets a random pair as soon
            // as side 0 fills, and it is cleared again while side 0 is incomplete.
            if (Mode37 == PlayMode37.Solo)
            {
                if (CrewPicks.Full(0) && !CrewPicks.Full(1))
                {
                    var cpu = MM2CrewSelection.RandomPair(menuRandom, k => available[(int)k]);
                    if (cpu == null) error = "Not enough carriers are installed for the computer crew.";
                    else CrewPicks.Assign(1, cpu);
                }
                else if (!CrewPicks.Full(0)) CrewPicks.Clear(1);
            }
            // For example, a crew filled at unscaled time 12.0 is confirmed by TickCrewAdvance
            // once unscaledTime reaches 12.9.
            if (error.Length == 0 && CrewPicks.Full(CrewSide))
            {
                CrewAdvancePending = true;
                crewAdvanceSide = CrewSide;
                crewAdvanceAt = Time.unscaledTime + CrewAdvanceSeconds;
            }
            return error.Length == 0;
        }

        // Confirms a complete selection after a short pause, unless the
        // panel changed in the meantime.
        void TickCrewAdvance()
        {
            // Leaving the page, a handoff, a submission, a side change or an incomplete crew each
            // cancel the countdown without confirming.
            if (!CrewAdvancePending) return;
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted
                || CrewSide != crewAdvanceSide || !CrewPicks.Full(CrewSide)) {
                CrewAdvancePending = false;
                return;
            }
            if (Time.unscaledTime < crewAdvanceAt) return;
            CrewAdvancePending = false;
            ConfirmCrew();
        }

        /// <summary>
        /// In solo, removing a pick also clears the computer crew, and PickCrew builds a new one
        /// when side 0 fills again.
        /// </summary>
        public void RemoveCrewSlot(int slot)
        {
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted) return;
            CrewPicks.Remove(CrewSide, slot);
            if (Mode37 == PlayMode37.Solo) CrewPicks.Clear(1);
            error = "";
        }

        // The main button. Returns true when it did something. During the
        // handoff screen it is the big "I'm Player 2" button.
        public bool ConfirmCrew()
        {
            // Only acts on the crew page; an explicit confirm also cancels any running countdown.
            if (Current != Page.Crew) return false;
            CrewAdvancePending = false;
            if (AwaitingHandoff) { AcceptHandoff(); return true; }
            if (!CrewPicks.Full(CrewSide))
            {
                error = "Pick two carriers for your crew.";
                return false;
            }
            switch (Mode37)
            {
                case PlayMode37.Solo:
                    if (!CrewPicks.Full(1))
                    {
                        error = "The computer crew is not ready. Pick again.";
                        return false;
                    }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                // When side 0 completes, the handoff overlay comes up; when side 1 completes, the
                // match starts with both crews.
                case PlayMode37.Local:
                    if (CrewSide == 0)
                    {
                        AwaitingHandoff = true;
                        error = "";
                        return true;
                    }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                // Online play only sends this side's crew. The match itself starts from Tick37
                // once the session reports MatchReady.
                case PlayMode37.Online:
                    if (online == null || !online.Connected)
                    {
                        error = "Not connected. Go back and connect with a code.";
                        return false;
                    }
                    online.SubmitCrew(CrewPicks.Crew(CrewSide));
                    CrewSubmitted = true;
                    error = "";
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Switches to side 1 and puts its cursor on the first available carrier; side 0's picks
        /// stay in place.
        /// </summary>
        public void AcceptHandoff()
        {
            if (!AwaitingHandoff) return;
            AwaitingHandoff = false;
            CrewSide = 1;
            crewCursor = FirstAvailable();
            error = "";
        }
        // Player 1 decided against passing over — they pick again.
        public void CancelHandoff()
        {
            // Clears only side 0's picks and returns to it, so Player 1 starts the crew again from
            // empty.
            AwaitingHandoff = false;
            CrewSide = 0;
            CrewPicks.Clear(0);
            CrewAdvancePending = false;
            error = "";
        }

        // Starts a match from two validated two-carrier crews on a randomly
        // picked approved arena and terrain.
        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB)
        {
            // The candidates are all offered arena and terrain cells. Cells whose id fits the
            // selected spacing are preferred, and the full list is used when none of them fits.
            var candidates = MM2CrewSelection.OfferedCells(null);
            var prepared = candidates.FindAll(c => MM2Spacing.Fits(
                MM2TerrainSelection.CellId(c.Key, c.Value), MM2Spacing.Selected));
            if (prepared.Count > 0) candidates = prepared;
            if (!MM2CrewSelection.PickCell(menuRandom, candidates,
                out var arena, out var terrain))
            {
                error = "No approved arena is installed. Reinstall Moon Mail and try again.";
                return false;
            }
            return StartCrewMatch(teamA, teamB, arena, terrain);
        }

        /// <summary>
        /// Validates before touching anything: two valid crews, every carrier cached as available,
        /// a public arena and terrain, an arena that loads and a terrain it offers. It then
        /// snapshots the scene and the duel, applies the teams and crews, and starts the duel with
        /// each crew's first carrier; if that throws, the crews are cleared and the snapshot is
        /// restored.
        /// </summary>
        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB, string arena, MM2TerrainKind terrain)
        {
            if (!MM2CrewSelection.ValidCrew(teamA) || !MM2CrewSelection.ValidCrew(teamB))
            {
                error = "Each crew needs two different carriers.";
                return false;
            }
            foreach (var kind in teamA)
                if (!available[(int)kind]) { error = kind + " is unavailable. Choose another carrier."; return false; }
            foreach (var kind in teamB)
                if (!available[(int)kind]) { error = kind + " is unavailable. Choose another carrier."; return false; }
            if (!MM2ArenaCatalog.Public(arena) || !MM2TerrainSelection.Public(terrain))
            { error = "That arena is not one of the approved worlds."; return false; }
            if (!MM2ArenaCatalog.TryLoad(arena, out _, out var arenaReason))
            { error = "Arena unavailable. " + arenaReason; return false; }
            if (!MM2TerrainSelection.Offered(arena, terrain))
            {
                error = MM2TerrainSelection.Unavailable(arena, terrain); return false;
            }
            var scene = GetComponent<MM2Scene>();
            var previousArena = scene.SelectedArenaId;
            var previousLayout = scene.SelectedLayout;
            var previousTrial = scene.SelectedLayeredPreset;
            var previousBoulder = scene.SelectedBoulder;
            var previousTerrain = MM2TerrainKind.Standard;
            try { previousTerrain = scene.SelectedTerrain; }
            catch (Exception) { }
            var oldSolo = duel.Solo;
            var oldTeamSize = duel.TeamSize;
            var oldHumans = duel.HumanCount;
            // One person for solo, and two for both pass and play and online.
            var people = Mode37 == PlayMode37.Solo ? 1 : 2;
            ConfigureMatch(2, people);
            scene.SelectedArenaId = arena;
            scene.SelectedTerrain = terrain;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            duel.SetSelectedCrews(teamA, teamB);
            duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            try
            {
                duel.StartDuel(teamA[0], teamB[0]);
            }
            catch (Exception exception)
            {
                duel.ClearSelectedCrews();
                scene.SelectedArenaId = previousArena;
                scene.SelectedLayout = previousLayout;
                scene.SelectedLayeredPreset = previousTrial;
                scene.SelectedBoulder = previousBoulder;
                if (MM2TerrainSelection.SuiteOnly(previousTerrain))
                    scene.SelectedTerrain = previousTerrain;
                duel.SetSolo(oldSolo);
                duel.ConfigureTeams(oldTeamSize, oldHumans);
                error = "Could not load arena: " + exception.Message;
                return false;
            }
            P1 = teamA[0];
            P2 = teamB[0];
            // Remembered so a rematch replays the same setup.
            arena = scene.SelectedArenaId;
            terrain = scene.SelectedTerrain;
            // The recorded arena and terrain are read back from the scene after the start, so the
            // rematch record holds what the scene used rather than the arguments.
            LastRandomArena = arena;
            LastRandomTerrain = terrain;
            lastCrewA = (CarrierKind[])teamA.Clone();
            lastCrewB = (CarrierKind[])teamB.Clone();
            lastCrewArena = arena;
            lastCrewTerrain = terrain;
            CrewMatchActive = true;
            // Marks an online crew match, which makes Rematch and RematchCrew refuse and OpenMain
            // leave the room.
            onlineMatch = Mode37 == PlayMode37.Online;
            hasPlayed = true;
            Resume();
            return true;
        }

        // Rematch for crew matches replays the same crews, arena and terrain.
        bool RematchCrew()
        {
            // Refuses when no local crew match has been recorded; otherwise it replays the stored
            // crews, arena and terrain through the full validation.
            if (!CrewMatchActive || lastCrewA == null || onlineMatch) return false;
            return StartCrewMatch(lastCrewA, lastCrewB, lastCrewArena, lastCrewTerrain);
        }

        // --- Online play ------------------------------------------------
        MM2OnlineSession online;

        public void OpenOnline()
        {
            // The public entry always asks for a room to be created; invites pass false so they
            // can join instead.
            OpenOnline(true);
        }
        /// <summary>
        /// Switches to online mode and clears the join code and the crew state. It makes sure the
        /// session and room directory components exist on this object before using them. A room is
        /// created only when asked and when the session is idle, unconnected and has no code yet,
        /// but the room listing starts on every call.
        /// </summary>
        void OpenOnline(bool create)
        {
            MM2LayoutLab.Exit();
            LayoutTestOpen = false;
            Mode37 = PlayMode37.Online;
            SoloMode = false;
            People = 2;
            SettingsOpen = false;
            error = "";
            joinCode = "";
            focusJoinField = true;
            CrewPicks.Clear();
            CrewSubmitted = false;
            AwaitingHandoff = false;
            if (online == null) online = GetComponent<MM2OnlineSession>();
            if (online == null) online = gameObject.AddComponent<MM2OnlineSession>();
            Current = Page.Online;
            Block();
            if (create && !online.Connected && !online.Busy && string.IsNullOrEmpty(online.YourCode))
                online.CreateRoom(true);
            if (roomDirectory == null) roomDirectory = GetComponent<MM2RoomDirectory>();
            if (roomDirectory == null) roomDirectory = gameObject.AddComponent<MM2RoomDirectory>();
            roomDirectory.Begin();
        }

        MM2RoomDirectory roomDirectory;
        int lobbyFocus;
        string joinCode = "";
        bool focusJoinField = true;
        /// <summary>
        /// On the lobby page before a match is ready, it joins directly. Otherwise it resets to the
        /// main page, opens the lobby without creating a room, and joins the code.
        /// </summary>
        public void OpenInvite(string code)
        {
            if (Current == Page.Online && online != null && !online.MatchReady) {
                online.JoinRoom(code); return;
            }
            OpenMain();
            OpenOnline(false);
            online.JoinRoom(code);
        }
        public MM2RoomDirectory RoomDirectory => roomDirectory;
        Vector2 onlineRoomScroll;
        public Rect LastOpenRoomJoinRect { get; private set; }
        public void JoinListedRoom(string code)
        {
            // Needs a session; the room code is passed through unchanged.
            if (online == null) { error = "Online play is not ready."; return; }
            error = "";
            online.JoinListedRoom(code);
        }

        public void SetJoinCode(string code) => joinCode = Sanitize(code);
        public string JoinCode => joinCode;
        /// <summary>
        /// Upper-cases the code, keeps only letters and digits, and stops at 12 of them; for
        /// example, "ab-12 cd" becomes "AB12CD", and null or empty gives "".
        /// </summary>
        static string Sanitize(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new StringBuilder();
            var raw = code.ToUpperInvariant();
            for (var i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                if (char.IsLetterOrDigit(c) && sb.Length < 12) sb.Append(c);
            }
            return sb.ToString();
        }

        public void JoinOnline()
        {
            if (online == null) { error = "Online play is not ready."; return; }
            if (joinCode.Length == 0) { error = "Type your friend's code first."; return; }
            // Both sides are sanitized before comparing, so case or separators in YourCode do not
            // hide that the player typed their own code.
            if (joinCode == Sanitize(online.YourCode)) { error = "That is your own code. Enter your friend's code."; return; }
            error = "";
            online.JoinRoom(joinCode);
        }

        /// <summary>
        /// Stops the room listing, and leaves the room only while in online mode. After an online
        /// match it also forgets that a match was played, so Resume cannot go back into it.
        /// </summary>
        void LeaveOnline()
        {
            if (roomDirectory != null) roomDirectory.End();
            if (online != null && Mode37 == PlayMode37.Online) online.LeaveRoom();
            if (onlineMatch) { hasPlayed = false; CrewMatchActive = false; }
            onlineMatch = false;
            CrewSubmitted = false;
            if (Mode37 == PlayMode37.Online) Mode37 = PlayMode37.None;
        }

        void Tick37()
        {
            // Forget a cursor pointing at a retired Carrier before the
            // preview pipeline below builds from it.
            if (!MM2Roster.Approved(CrewCursor)) crewCursor = FirstAvailable();
            TickCrewAdvance();
            // Room listing runs only while the lobby page is shown.
            if (roomDirectory != null && Current != Page.Online && roomDirectory.Active)
                roomDirectory.End();
            // The 3D preview is wanted only on the crew page outside the handoff. It is rebuilt
            // whenever the focused carrier changes, and previewShowing is set even when Show
            // throws.
            var previewWanted = Current == Page.Crew && !AwaitingHandoff && carrierPreview != null;
            if (previewWanted && (!previewShowing || carrierPreview.Kind != CrewCursor))
            {
                // The preview is best-effort: a failing preview must never
                // take the crew flow down with it.
                try { carrierPreview.Show(CrewCursor); }
                catch (Exception exception) { Debug.LogWarning("Moon Mail menu preview: " + exception.Message); }
                previewShowing = true;
            }
            else if (!previewWanted && previewShowing)
            {
                if (carrierPreview != null) carrierPreview.Hide();
                previewShowing = false;
            }
            if (Mode37 != PlayMode37.Online || online == null) return;
            // Only the lobby page reacts to MatchReady; a successful start moves the page to
            // Playing, which stops further starts from here.
            if (Current == Page.Online && online.MatchReady) StartOnlineMatch();
        }
        bool StartOnlineMatch()
        {
            // The player count comes from the session. On failure, StartNetworkMatch writes its
            // reason straight into error, and CrewSubmitted is cleared.
            ConfigureMatch(2, online.Players);
            if (!duel.StartNetworkMatch(online, out error)) { CrewSubmitted = false; return false; }
            // The leaders, and the arena and terrain kept for rematches, all come from the session
            // rather than from menu selections.
            P1 = online.CrewA[0];
            P2 = online.CrewB[0];
            LastRandomArena = online.ArenaId;
            LastRandomTerrain = online.Terrain;
            CrewMatchActive = true;
            onlineMatch = true;
            hasPlayed = true;
            Resume();
            return true;
        }

        public void ToggleSettings() => SettingsOpen = !SettingsOpen;
        public void SetSound(bool on)
        {
            // Applies the choice to the listener volume at once and saves it under
            // SoundPreferenceKey, which Initialize37 reads back.
            SoundOn = on;
            AudioListener.volume = on ? 1f : 0f;
            PlayerPrefs.SetInt(SoundPreferenceKey, on ? 1 : 0);
            PlayerPrefs.Save();
        }
        public bool RightHanded => MM2Handedness.RightHanded;
        public void SetRightHanded(bool right)
        {
            // Stores the hand globally and copies it into a live duel; StartCrewMatch copies it
            // again on each start.
            MM2Handedness.RightHanded = right;
            if (duel != null) duel.PreferHumanOnRight = right;
        }
        public void QuitGame() => Application.Quit();

        // Esc / B. Backs out of a page; at the top level it closes the menu.
        void Back37()
        {
            // Handles the topmost layer first: settings, then the layout test, then a room whose
            // local seat is above 0 and not yet ready (it leaves and reopens the lobby, which
            // creates a new room). After that come the handoff cases and leaving online crew
            // picking, and anything else returns to the main page.
            if (SettingsOpen) { SettingsOpen = false; return; }
            if (LayoutTestOpen) { LayoutTestOpen = false; return; }
            if (Current == Page.Online && online != null && online.LocalSeat > 0
                && !online.MatchReady) {
                online.LeaveRoom(); OpenOnline();
                return;
            }
            if (Current == Page.Crew && AwaitingHandoff)
            {
                CancelHandoff();
                return;
            }
            if (Current == Page.Crew && Mode37 == PlayMode37.Local && CrewSide == 1)
            {
                // An accidental back from Player 2's panel reopens the
                // handoff, not all the way out of the game.
                CrewSide = 0;
                AwaitingHandoff = true;
                return;
            }
            // Once the crew has been sent, Back falls through to OpenMain, which still leaves the
            // room because the mode is online.
            if (Current == Page.Crew && Mode37 == PlayMode37.Online && !CrewSubmitted)
            {
                LeaveOnline();
                OpenMain();
                return;
            }
            OpenMain();
        }

        void Keys37()
        {
            // Return and keypad Enter count as the same confirm key on every page handled here.
            var confirm = UnityEngine.Input.GetKeyDown(KeyCode.Return)
                || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter);
            if (Current == Page.Main)
            {
                // With settings open, confirm and Space only toggle the sound; the other settings
                // rows are reached by pointer.
                if (SettingsOpen)
                {
                    if (confirm || UnityEngine.Input.GetKeyDown(KeyCode.Space)) SetSound(!SoundOn);
                    return;
                }
                var move = UnityEngine.Input.GetKeyDown(KeyCode.DownArrow) ? 1
                    : UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                // Adding 3 before % 3 keeps Up from going negative: 0 - 1 + 3 = 2 wraps to the
                // last mode.
                if (move != 0) ModeCursor = (ModeCursor + move + 3) % 3;
                if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha1) || UnityEngine.Input.GetKeyDown(KeyCode.Keypad1)) { OpenMode(0); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha2) || UnityEngine.Input.GetKeyDown(KeyCode.Keypad2)) { OpenMode(1); return; }
                if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha3) || UnityEngine.Input.GetKeyDown(KeyCode.Keypad3)) { OpenMode(2); return; }
                if (confirm || UnityEngine.Input.GetKeyDown(KeyCode.Space)) OpenMode(ModeCursor);
                return;
            }
            if (Current == Page.Online)
            {
                // Down and Tab both move forward through the lobby actions, and Up moves back.
                var move = UnityEngine.Input.GetKeyDown(KeyCode.DownArrow)
                    || UnityEngine.Input.GetKeyDown(KeyCode.Tab) ? 1
                    : UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                LobbyNavigate(move, confirm);
                return;
            }
            if (Current != Page.Crew) return;
            // During the handoff only confirm is read, and it means Player 2 has taken over.
            if (AwaitingHandoff)
            {
                if (confirm) AcceptHandoff();
                return;
            }
            // ±1 moves along a row and ±3 moves by a row, matching the three-column crew roster.
            var step = UnityEngine.Input.GetKeyDown(KeyCode.RightArrow) ? 1
                : UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                : UnityEngine.Input.GetKeyDown(KeyCode.DownArrow) ? 3
                : UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -3 : 0;
            if (step != 0) crewCursor = (int)MM2Roster.MoveFocus(CrewCursor, step);
            if (UnityEngine.Input.GetKeyDown(KeyCode.Space) || confirm) PickCrew(CrewCursor);
        }

        /// <summary>
        /// scrimWidth 0 skips the gradient; the main page passes 55% of the frame width so its text
        /// column sits over the dark end.
        /// </summary>
        void Backdrop(float w, float h, float scrimWidth)
        {
            // Crew Select and the lobby use the selector art; everything
            // else uses the hero art.
            var art = (Current == Page.Crew || Current == Page.Online) && selectorBackdrop
                ? selectorBackdrop : hero;
            // The art fills bleed with ScaleAndCrop, so it covers the whole drawable area whatever
            // the aspect ratio.
            if (art) MM2Menu37Art.Image(bleed, art, ScaleMode.ScaleAndCrop, 1f);
            else MM2Menu37Art.Fill(bleed, MM2Menu37Art.TealDeep);
            // Left-to-right legibility scrim behind body type.
            if (scrimWidth > 0 && scrim) GUI.DrawTexture(new Rect(bleed.x, bleed.y, scrimWidth - bleed.x, bleed.height), scrim);
        }

        /// <summary>
        /// Rects as of the last main-page draw; an index outside 0 to 2 gives an empty rect.
        /// </summary>
        public Rect LastModeRect(int i) => (i < 0 || i >= modeRects.Length)
            ? default : modeRects[i];
        readonly Rect[] modeRects = new Rect[3];

        void DrawMain37(float w, float h)
        {
            // Settings and the layout test replace the main page entirely while they are open.
            if (SettingsOpen) { DrawSettingsPage56(w, h); return; }
            if (LayoutTestOpen) { DrawLayoutTestPage62(w, h); return; }
            Backdrop(w, h, w * .55f);
            var x = 84f;
            var blockWidth = Mathf.Min(560f, w * .4f);
            // Three mode cards plus a gear; the panel is vertically
            // centred between the logo band and the footer.
            const float rowHeight = 112f, gap = 28f;
            var logoHeight = 104f;
            var bottom = h - 104f;
            // logoBand adds the logo, its 64-unit gap, three rows and two gaps: 104 + 64 + 336 +
            // 56 = 560. With h = 900 the footer sits at 796, firstRow = (796 - 24 - 560) / 2 =
            // 106, and the rows start at 274, 414 and 554; short frames clamp firstRow to 44.
            var logoBand = logoHeight + 64f + 3 * rowHeight + 2 * gap;
            var firstRow = Mathf.Max(44f, (bottom - 24f - logoBand) * .5f);
            MM2Menu56Art.Logo(x, firstRow, logoHeight);
            var rowY = firstRow + logoHeight + 64f;
            for (var i = 0; i < 3; i++)
            {
                var row = new Rect(x, rowY + i * (rowHeight + gap), blockWidth, rowHeight);
                modeRects[i] = row;
                // The focus ring shows on the cursor row with a keyboard and is hidden on touch.
                // Under remote control it shows unless the gear holds the focus.
                var focused = ModeCursor == i && (RemoteOwnsInput ? !RemoteMainSettings : keyboardFocusShown);
                // Hovering moves ModeCursor only on MouseMove events, so a pointer resting on a
                // row does not override arrow-key changes.
                if (row.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseMove)
                    ModeCursor = i;
                if (MM2Menu56Art.Button(row, ModeLabels56[i], 46,
                    MM2Menu56Art.Tone.Cream, focused, true)) OpenMode(i);
            }
            var settingsGear = new Rect(x, bottom, 72, 72);
            if (MM2Menu56Art.IconButton(settingsGear, MM2Menu56Art.Gear, "Settings", 30,
                RemoteMainSettings, MM2TouchProfile.Active ? 12f : 0f)) ToggleSettings();
            // The Layout Test entry follows the Settings label; on touch it
            // is centred on the gear at a finger-sized height.
            LayoutTestEntryRect = LayoutTestEntryAfterSettings(settingsGear,
                MM2Menu37Art.Text(30, TextAnchor.MiddleLeft, false)
                    .CalcSize(new GUIContent("Settings")).x,
                MM2TouchProfile.Active ? 12f : 0f);
            if (MM2TouchProfile.Active)
            {
                // On touch the entry is re-centred on the gear with height max(96, 48 / scale),
                // where scale is virtual units per point; for example, a scale of .25 gives 192.
                var scale = Mathf.Abs(GUI.matrix.m11) / MM2TouchProfile.PixelsPerPoint;
                var height = Mathf.Max(96f,
                    48f / Mathf.Max(.01f, scale));
                LayoutTestEntryRect = new Rect(LayoutTestEntryRect.x,
                    settingsGear.center.y - height * .5f, LayoutTestEntryRect.width, height);
            }
            // Without diagnostics the entry rect is empty, so code reading LayoutTestEntryRect
            // sees no entry.
            if (!MM2LayoutLab.DiagnosticsAvailable) LayoutTestEntryRect = default;
            if (MM2LayoutLab.DiagnosticsAvailable && !RemoteOwnsInput
                && MM2Menu56Art.Button(LayoutTestEntryRect, "Layout Test",
                    26, MM2Menu56Art.Tone.Quiet, false, true))
                OpenLayoutTest();
            // Desktop only: touch platforms get no quit cross beside the gear.
            if (!RemoteOwnsInput && !MM2TouchProfile.Active
                && MM2Menu56Art.IconButton(new Rect(settingsGear.xMax + 320, bottom, 72, 72),
                MM2Menu56Art.Close, "Quit", 30)) QuitGame();
            if (error.Length > 0) ErrorBanner(new Rect(x, bottom - 72, blockWidth, 52));
        }

        /// <summary>
        /// Set on each main-page draw from LayoutTestEntryAfterSettings. For example, a gear at x
        /// 84 with width 72, a 110-wide label and no touch margin give x = 156 + 110 + 18 + 14 + 24
        /// = 322, width 180 and the gear's height.
        /// </summary>
        public Rect LayoutTestEntryRect { get; private set; }
        // Where the Layout Test entry sits, after the Settings icon and label.
        public static Rect LayoutTestEntryAfterSettings(Rect gear, float settingsTextWidth, float hitMargin)
            => new Rect(gear.xMax + settingsTextWidth + 18f + Mathf.Max(14f, hitMargin) + 24f,
                gear.y, 180f, gear.height);

        bool keyboardFocusShown => !MM2TouchProfile.Active;

        // --- Settings ---------------------------------------------------
        void DrawSettingsPage56(float w, float h)
        {
            // Sound and the playing hand are always shown, and spacing only when diagnostics are
            // available. Each button of a pair calls its setter only when the click would change
            // the value.
            Backdrop(w, h, 0);
            MM2Menu37Art.Fill(bleed, new Color(MM2Menu37Art.TealDeep.r * .5f,
                MM2Menu37Art.TealDeep.g * .5f, MM2Menu37Art.TealDeep.b * .5f, .78f));
            PageHeader56("Settings", "");
            var left = 120f;
            var labelWidth = 330f;
            var right = left + labelWidth;
            var width = Mathf.Min(760f, w - right - 90f);
            var row = 80f;
            var gap = 10f;
            var y = 154f;
            var muted = new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, .8f);
            MM2Menu37Art.Label(new Rect(left, y, labelWidth, row), "Sound", MM2Menu37Art.Text(40, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            var halfWidth = (width - 20f) * .5f;
            if (MM2Menu56Art.Button(new Rect(right, y, halfWidth, row), "On", 36,
                MM2Menu56Art.Tone.Quiet, false, true, SoundOn) && !SoundOn) SetSound(true);
            if (MM2Menu56Art.Button(new Rect(right + halfWidth + 20f, y, halfWidth, row), "Off", 36,
                MM2Menu56Art.Tone.Quiet, false, true, !SoundOn) && SoundOn) SetSound(false);
            y += row + 46f + gap;
            var rightHanded = RightHanded;
            MM2Menu37Art.Label(new Rect(left, y, labelWidth, row), "Playing hand", MM2Menu37Art.Text(40, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            if (MM2Menu56Art.Button(new Rect(right, y, halfWidth, row), "Left", 36,
                MM2Menu56Art.Tone.Quiet, false, true, !rightHanded) && rightHanded) SetRightHanded(false);
            if (MM2Menu56Art.Button(new Rect(right + halfWidth + 20f, y, halfWidth, row), "Right", 36,
                MM2Menu56Art.Tone.Quiet, false, true, rightHanded) && !rightHanded) SetRightHanded(true);
            MM2Menu37Art.Label(new Rect(right, y + row + 12f, width, 30f),
                rightHanded ? "Your team plays from the right." : "Your team plays from the left.",
                MM2Menu37Art.Text(24, TextAnchor.MiddleLeft, false), muted);
            y += row + 46f + gap;
            if (!MM2LayoutLab.DiagnosticsAvailable) return;
            y += row + 74f;
            var spacing = MM2Spacing.Selected;
            MM2Menu37Art.Label(new Rect(left, y, labelWidth, row), "Spacing", MM2Menu37Art.Text(40, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            // Max(1, …) avoids dividing by zero when there are no options; for example, a width of
            // 760 with three options gives (760 - 32) / 3 ≈ 242.7 each.
            var count = Mathf.Max(1, MM2Spacing.Options.Length);
            var margin = 16f;
            var optionWidth = (width - (count - 1) * margin) / count;
            for (var i = 0; i < MM2Spacing.Options.Length; i++)
            {
                var option = MM2Spacing.Options[i];
                var selected = option == spacing;
                // The default option is labelled Original; the others take their short label.
                var label = option == default(MM2SpacingOption) ? "Original" : MM2Spacing.Short(option);
                if (MM2Menu56Art.Button(new Rect(right + i * (optionWidth + margin), y, optionWidth, row),
                    label, 32, MM2Menu56Art.Tone.Quiet, false, true, selected) && !selected)
                    MM2Spacing.TrySelectFromUi(option);
            }
            MM2Menu37Art.Label(new Rect(right, y + row + 12f, width, 64f),
                MM2Spacing.Label(spacing) + ". " + MM2Spacing.Meaning(spacing) + " Plays in "
                + MM2Spacing.Bank(spacing).Length + " arenas. Online always uses Original.",
                MM2Menu37Art.Text(22, TextAnchor.UpperLeft, true), muted);
        }

        // --- Page header --------------------------------------------------
        void PageHeader56(string title, string subtitle)
        {
            // The back icon calls Back37, so every page with this header shares Escape's layered
            // back logic. The title is drawn twice, with a translucent black copy offset by (2, 3)
            // as its shadow.
            if (MM2Menu56Art.IconButton(new Rect(36, 30, 72, 72), MM2Menu56Art.Back,
                "", 0, false, MM2TouchProfile.Active ? 14f : 0f)) Back37();
            MM2Menu37Art.Label(new Rect(134, 33, 900, 72), title, MM2Menu37Art.Text(58, TextAnchor.MiddleLeft, false), new Color(0f, 0f, 0f, .25f));
            MM2Menu37Art.Label(new Rect(132, 30, 900, 72), title, MM2Menu37Art.Text(58, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            if (!string.IsNullOrEmpty(subtitle))
                MM2Menu37Art.Label(new Rect(134, 100, 900, 36), subtitle, MM2Menu37Art.Text(28, TextAnchor.MiddleLeft, false), new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, .86f));
        }

        // --- Shared page furniture ---------------------------------------
        void DrawConnectionEnded37()
        {
            // Called from OnGUI during play, outside that method's try/finally, so it saves and
            // restores GUI.matrix itself. The card is 660×280, centred in the virtual frame.
            var oldMatrix = GUI.matrix;
            MenuMatrix(out var w, out var h);
            var r = new Rect((w - 660) * .5f, (h - 280) * .5f, 660, 280);
            MM2Menu56Art.Surface(r, 28, .95f);
            MM2Menu37Art.Label(new Rect(r.x + 40, r.y + 28, r.width - 80, 56), "Connection ended",
                MM2Menu37Art.Text(42, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            MM2Menu37Art.Label(new Rect(r.x + 40, r.y + 90, r.width - 80, 80), duel.NetworkEndReason,
                MM2Menu37Art.Text(26, TextAnchor.UpperLeft, true), MM2Menu37Art.Cream);
            if (MM2Menu56Art.Button(new Rect(r.x + 40, r.yMax - 106, r.width - 80, 76),
                "Main Menu", 34, MM2Menu56Art.Tone.Orange, false)) OpenMain();
            GUI.matrix = oldMatrix;
        }

        void ErrorBanner(Rect r)
        {
            // Always shows the current error field; callers that need another message swap it into
            // error around the call.
            MM2Menu37Art.Round(r, MM2Menu37Art.Cream, 16f, 0);
            MM2Menu37Art.Round(new Rect(r.x + 14, r.y + r.height * .5f - 9, 18, 18), MM2Menu37Art.Orange, 9f, 0);
            MM2Menu37Art.Label(new Rect(r.x + 44, r.y, r.width - 56, r.height), error,
                MM2Menu37Art.Text(20, TextAnchor.MiddleLeft, true), MM2Menu37Art.OrangeDeep);
        }

        string CrewSubtitle()
        {
            // The count covers only the side picking now; a sent online crew overrides the count
            // text.
            var count = CrewPicks.Count(CrewSide);
            string owner;
            if (Mode37 == PlayMode37.Online) owner = "You";
            else if (Mode37 == PlayMode37.Solo) owner = "You";
            else owner = CrewSide == 0 ? "Player 1" : "Player 2";
            if (Mode37 == PlayMode37.Online && CrewSubmitted) return "Crew sent. Waiting for the other player…";
            if (count >= 2) return owner + ": crew ready";
            return owner + ": tap " + (count == 0 ? "two carriers" : "one more carrier");
        }

        public Rect CrewCardRect(CarrierKind kind)
        {
            // Out-of-range kinds and cards not drawn in the last crew pass give an empty rect.
            var i = (int)kind;
            return i < 0 || i >= crewRects.Length ? default : crewRects[i];
        }
        readonly Rect[] crewRects = new Rect[12];

        void DrawCrew37(float w, float h)
        {
            // Cleared each frame, so only cards drawn in this pass report a rect.
            Array.Clear(crewRects, 0, crewRects.Length);
            Backdrop(w, h, 0);
            // A dark wash so the cards read against the art.
            MM2Menu37Art.Fill(bleed, new Color(MM2Menu37Art.TealDeep.r * .45f,
                MM2Menu37Art.TealDeep.g * .45f, MM2Menu37Art.TealDeep.b * .45f, .62f));
            PageHeader56("Pick your crew", CrewSubtitle());
            // Picking is frozen while the handoff is shown, a crew has been sent or the countdown
            // runs.
            var locked = AwaitingHandoff || CrewSubmitted || CrewAdvancePending;
            var crew = CrewPicks.Crew(CrewSide);
            // Two crew slots with numbered circles down the left edge.
            const float left = 40f, top = 168f, slotWidth = 300f;
            // For example, h = 900 gives (900 - 228) * .5 = 336, which is capped to 230 per slot.
            var slotHeight = Mathf.Min(230f, (h - top - 40f - 20f) * .5f);
            for (var slot = 0; slot < 2; slot++)
            {
                var rect = new Rect(left, top + slot * (slotHeight + 20f), slotWidth, slotHeight);
                var filled = slot < crew.Length;
                MM2Menu56Art.Surface(rect, 22f, filled ? .9f : .6f);
                if (filled) MM2Menu37Art.Round(rect, MM2Menu37Art.Orange, 22f, 4f);

                var circle = new Rect(rect.x + 16, rect.y + 16, 52, 52);
                MM2Menu37Art.Round(circle, filled ? MM2Menu37Art.Orange
                    : new Color(1f, 1f, 1f, .14f), 26f, 0);
                MM2Menu37Art.Label(circle, (slot + 1).ToString(),
                    MM2Menu37Art.Text(32, TextAnchor.MiddleCenter, false), filled ? MM2Menu37Art.Ink : MM2Menu37Art.Cream);
                if (filled)
                {
                    var kind = crew[slot];
                    var art = previews[(int)kind];
                    if (art) MM2Menu37Art.Image(new Rect(rect.x + 80, rect.y + 10,
                        rect.width - 92, rect.height - 58), art, ScaleMode.ScaleToFit, 1f);
                    MM2Menu37Art.Label(new Rect(rect.x, rect.yMax - 48, rect.width, 40),
                        kind.ToString(), MM2Menu37Art.Text(30, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
                }
                else MM2Menu37Art.Label(new Rect(rect.x + 80, rect.y, rect.width - 96, rect.height),
                    slot == crew.Length ? "Tap a carrier" : "Next pick",
                    MM2Menu37Art.Text(26, TextAnchor.MiddleCenter, false), new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, .7f));
            }
            // Three-column roster on the right edge.
            const float rosterWidth = 540f, rosterTop = 150f, gutter = 14f;
            var rosterLeft = w - 40f - rosterWidth;
            var cellWidth = (rosterWidth - 2f * gutter) / 3f;
            // With the fixed width, cellWidth = (540 - 28) / 3 ≈ 170.7, and on h = 900 the height
            // is min(174.1, 229.3) = 174.1, so cards stay near square.
            var cellHeight = Mathf.Min(cellWidth * 1.02f, (h - rosterTop - 34f - 2f * gutter) / 3f);
            var full = CrewPicks.Full(CrewSide);
            var shown = 0;
            foreach (var kind in MM2Roster.Selectable)
            {
                var number = (int)kind;
                var index = shown++;
                var rect = new Rect(rosterLeft + index % 3 * (cellWidth + gutter),
                    rosterTop + index / 3 * (cellHeight + gutter), cellWidth, cellHeight);
                crewRects[number] = rect;
                var slot = CrewPicks.SlotOf(CrewSide, kind);
                var ready = available[number];
                var picked = slot >= 0;                       // this panel's crew
                var focused = crewCursor == number && keyboardFocusShown;
                // Hover ignores locked or unavailable cards, and moves the cursor only on
                // MouseMove over a carrier not yet picked.
                var hover = !locked && ready && rect.Contains(Event.current.mousePosition);
                if (hover && Event.current.type == EventType.MouseMove
                    && !picked)
                    crewCursor = number;
                if (focused) MM2Menu37Art.Round(MM2Menu37Art.Inset(rect, -6), MM2Menu37Art.Yellow, 22, 4);
                var tint = picked ? MM2Menu37Art.Orange
                    : !ready ? new Color(.40f, .45f, .45f, .6f)
                    : hover ? Color.white
                    : new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, full ? .62f : .94f);
                MM2Menu37Art.Round(rect, tint, 18, 0);
                var art = previews[number];
                if (art) MM2Menu37Art.Image(new Rect(rect.x + 8, rect.y + 6,
                    rect.width - 16, rect.height - 44), art, ScaleMode.ScaleToFit, ready ? (full && !picked ? .6f : 1f) : .35f);
                MM2Menu37Art.Label(new Rect(rect.x + (picked ? 38 : 0), rect.yMax - 40,
                    rect.width - (picked ? 44 : 0), 34),
                    ready ? kind.ToString() : "Unavailable",
                    MM2Menu37Art.Text(ready ? 24 : 18, TextAnchor.MiddleCenter, false), MM2Menu37Art.Ink);
                if (picked)
                {
                    var badge = new Rect(rect.x + 8, rect.yMax - 36, 28, 28);
                    MM2Menu37Art.Round(badge, MM2Menu37Art.Ink, 14, 0);
                    MM2Menu37Art.Label(badge, (slot + 1).ToString(),
                        MM2Menu37Art.Text(20, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
                }
                var old = GUI.enabled;
                // The click area is disabled for locked, unavailable, already picked or full-crew
                // cases, and the drawing above still shows those cards.
                GUI.enabled = old && !locked && ready && !picked && !full;
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) PickCrew(kind);
                GUI.enabled = old;
            }
            // The focused carrier sits on a stage between the slots and the
            // roster: the 3D preview when it is up, else the flat art.
            var stageX = left + slotWidth + 24f;
            // For example, on a 1440-wide frame rosterLeft is 860 and stageX is 364, so stageWidth
            // = 860 - 24 - 364 = 472.
            var stageWidth = rosterLeft - 24f - stageX;
            var stage = new Rect(stageX, 140f, stageWidth, h - 140f - 120f);
            var previewVisible = false;
            // The 3D preview draws only when it shows the focused carrier; if it has no texture
            // yet, the flat art is drawn below instead.
            if (carrierPreview != null && previewShowing && carrierPreview.Showing
                && carrierPreview.Kind == CrewCursor && !AwaitingHandoff)
            {
                carrierPreview.Draw(stage);
                previewVisible = carrierPreview.PreviewTexture != null;
            }
            if (!previewVisible && previews[crewCursor])
                MM2Menu37Art.Image(stage, previews[crewCursor], ScaleMode.ScaleToFit, 1f);
            // 13% of the stage width, clamped to 44 to 80; a 472-wide stage gives 61.
            var nameSize = Mathf.RoundToInt(Mathf.Clamp(stageWidth * .13f, 44f, 80f));
            MM2Menu37Art.Label(new Rect(stageX + 2, h - 118 + 3, stageWidth, 90), CrewCursor.ToString(),
                MM2Menu37Art.Text(nameSize, TextAnchor.MiddleCenter, false), new Color(0f, 0f, 0f, .25f));
            MM2Menu37Art.Label(new Rect(stageX, h - 118, stageWidth, 90), CrewCursor.ToString(),
                MM2Menu37Art.Text(nameSize, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
            // The ready banner covers the stage during the countdown, after an online submission,
            // and in solo once the computer crew exists.
            if (CrewAdvancePending || CrewSubmitted || Mode37 == PlayMode37.Solo && CrewPicks.Full(1))
                CrewReadyBanner(stage);
            // An error takes the top of the stage; otherwise the online session status shows
            // there, except during the countdown.
            if (error.Length > 0) ErrorBanner(new Rect(stageX, 140, stageWidth, 52));
            else if (Mode37 == PlayMode37.Online && online != null
                && !string.IsNullOrEmpty(online.Status) && !CrewAdvancePending)
                Hint(new Rect(stageX, 140, stageWidth, 44), online.Status);
            // Drawn last so the handoff card covers everything beneath it.
            if (AwaitingHandoff) DrawHandoff(w, h);
        }

        // Covers the stage once a crew is complete.
        void CrewReadyBanner(Rect stage)
        {
            // The owner line depends on the mode: solo lists the computer's two carriers (empty
            // until they exist), pass and play says who is next, and online says whether the crew
            // has been sent.
            var owner = Mode37 == PlayMode37.Solo
                ? CrewPicks.Full(1)
                    ? "Computer crew: "
                        + CrewPicks.Crew(1)[0] + " + " + CrewPicks.Crew(1)[1]
                    : ""
                : Mode37 == PlayMode37.Local
                    ? CrewSide == 0 ? "Passing to Player 2" : "Launching the match"
                    : CrewSubmitted ? "Waiting for the other player"
                        : "Sending your crew";
            var banner = new Rect(stage.x + 20, stage.center.y - 70,
                stage.width - 40, 140);
            MM2Menu56Art.Surface(banner, 26, .9f);
            MM2Menu37Art.Label(new Rect(banner.x, banner.y + 16, banner.width, 64),
                "Crew ready", MM2Menu37Art.Text(50, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
            MM2Menu37Art.Label(new Rect(banner.x, banner.y + 80, banner.width, 40),
                owner, MM2Menu37Art.Text(28, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
        }
        void Hint(Rect r, string text)
        {
            MM2Menu37Art.Round(r, new Color(MM2Menu37Art.Ink.r, MM2Menu37Art.Ink.g, MM2Menu37Art.Ink.b, .82f), r.height * .5f, 0);
            MM2Menu37Art.Label(r, text, MM2Menu37Art.Text(20, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
        }

        void DrawHandoff(float w, float h)
        {
            // Darkens the whole bleed, then draws a 720×452 card centred on the frame; its buttons
            // call the same AcceptHandoff and CancelHandoff as the keys.
            MM2Menu37Art.Fill(bleed, new Color(0f, .05f, .07f, .7f));
            var card = new Rect(w * .5f - 360, h * .5f - 226, 720, 452);
            MM2Menu56Art.Surface(card, 30, .97f);
            MM2Menu37Art.Label(new Rect(card.x, card.y + 40, card.width, 80), "Pass to Player 2",
                MM2Menu37Art.Text(60, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
            var crew = CrewPicks.Crew(0);
            var detail = crew.Length == 2 ? "Player 1 picked " + crew[0] + " + " + crew[1] + "." : "";
            MM2Menu37Art.Label(new Rect(card.x + 60, card.y + 132, card.width - 120, 70),
                detail + "\nHand over the device.",
                MM2Menu37Art.Text(28, TextAnchor.MiddleCenter, true), new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, .88f));
            if (MM2Menu56Art.Button(new Rect(card.x + 90, card.y + 236, card.width - 180, 92),
                "I'm Player 2", 40, MM2Menu56Art.Tone.Orange, keyboardFocusShown))
                AcceptHandoff();
            if (MM2Menu56Art.Button(new Rect(card.center.x - 190, card.y + 346, 380, 64),
                "Player 1 picks again", 26, MM2Menu56Art.Tone.Quiet, false))
                CancelHandoff();
        }

        // --- Online lobby -------------------------------------------------
        void DrawOnline37(float w, float h)
        {
            // The left panel shows the room state, the teams and the host controls, and the right
            // panel lists open rooms. The footer shows the menu error, else the session error,
            // else the status while busy.
            Backdrop(w, h, 0);
            MM2Menu37Art.Fill(bleed, new Color(MM2Menu37Art.TealDeep.r * .45f,
                MM2Menu37Art.TealDeep.g * .45f, MM2Menu37Art.TealDeep.b * .45f, .7f));
            PageHeader56("Online", "");
            var left = 40f;
            var panelWidth = Mathf.Min(640f, w * .46f);
            var top = 136f;
            MM2Menu56Art.Surface(new Rect(left, top, panelWidth, h - top - 90f), 26f, .9f);
            var connected = online != null && online.Connected;
            var busy = online != null && online.Busy;
            // Runs before drawing, so the focus rings below always point at an action that exists.
            NormalizeLobbyFocus();
            // For example, a connected host with three players reads "Your room · 3/4".
            var title = !connected ? (busy ? "Opening room…" : "Room unavailable")
                : (online.IsHost ? "Your room" : "Joined room") + " · " + online.Players + "/4";
            MM2Menu37Art.Label(new Rect(left + 24, top + 16, panelWidth - 48, 38), title,
                MM2Menu37Art.Text(28, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            if (connected)
            {
                MM2Menu37Art.Label(new Rect(left + 24, top + 64, panelWidth - 188, 58), MM2RoomAlias.For(online.YourCode),
                    MM2Menu37Art.Text(36, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
                if (MM2MacShare.Available
                    && MM2Menu56Art.Button(new Rect(left + panelWidth - 148, top + 60, 124, 70), "Share", 26,
                        MM2Menu56Art.Tone.Cream, keyboardFocusShown && lobbyFocus == 0, !busy, false))
                    online.ShareCode();
                var columnWidth = (panelWidth - 72) / 2f;
                for (var team = 0; team < 2; team++)
                {
                    // Team 1's column starts 24 units in, and Team 2's starts halfway across the
                    // panel.
                    var x = left + 24 + team * (panelWidth - 40) / 2f;
                    MM2Menu37Art.Label(new Rect(x, top + 157, columnWidth, 34), "TEAM " + (team + 1),
                        MM2Menu37Art.Text(24, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
                    var row = 0;
                    foreach (var participant in online.Participants)
                    {
                        if (participant.team != team) continue;
                        var name = online.Person(participant.seat)
                            + (participant.seat == online.LocalSeat ? " · You" : "");
                        MM2Menu37Art.Label(new Rect(x, top + 205 + row * 62, columnWidth, 36), name,
                            MM2Menu37Art.Text(24, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
                        if (!participant.ready)
                            MM2Menu37Art.Label(new Rect(x, top + 237 + row * 62, columnWidth, 26), "Connecting…",
                                MM2Menu37Art.Text(20, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
                        row++;
                    }
                }
                if (online.IsHost && online.Players == 4)
                {
                    // The host may swap either back seat onto Team 1.
                    for (var seat = 2; seat < 4; seat++)
                    {
                        // Whichever of the first two entries is not 0 gets swapped with the chosen
                        // back seat. For example, Owners {0, 1, 2, 3} with seat 2 gives other = 1
                        // and {0, 2, 1, 3}.
                        var other = online.Owners[0] != 0 ? 0 : 1;
                        var label = "Team 1 + " + online.Person(online.Owners[seat]);
                        if (MM2Menu56Art.Button(new Rect(left + 24 + (seat - 2) * (panelWidth - 40) / 2f, top + 334,
                            (panelWidth - 64) / 2f, 64), label, 18, MM2Menu56Art.Tone.Quiet,
                            keyboardFocusShown && lobbyFocus == seat, !busy, false))
                        {
                            var updated = (int[])online.Owners.Clone();
                            var swap = updated[other];
                            updated[other] = updated[seat];
                            updated[seat] = swap;
                            online.SetTeams(updated);
                        }
                    }
                }
                if (online.IsHost)
                {
                    MM2Menu37Art.Label(new Rect(left + 24, h - 216, panelWidth - 48, 30), "2–4 players",
                        MM2Menu37Art.Text(23, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
                    // Start is drawn for the host only; it is disabled until the session allows
                    // starting and while it is busy.
                    if (MM2Menu56Art.Button(new Rect(left + 24, h - 182, panelWidth - 48, 70), "Start", 32,
                        MM2Menu56Art.Tone.Orange, keyboardFocusShown && lobbyFocus == 1, online.CanStart && !busy, false))
                        online.StartMatch();
                }
                else MM2Menu37Art.Label(new Rect(left + 24, h - 182, panelWidth - 48, 70), "Waiting for the host to start",
                    MM2Menu37Art.Text(26, TextAnchor.MiddleCenter, false), MM2Menu37Art.Cream);
            }
            else if (!busy && online != null)
            {
                // Leaves any half-open room first, so the new room replaces it.
                if (MM2Menu56Art.Button(new Rect(left + 24, h - 182, panelWidth - 48, 70), "Open a room", 28,
                    MM2Menu56Art.Tone.Orange, keyboardFocusShown && lobbyFocus == -1, true, false))
                {
                    online.LeaveRoom();
                    online.CreateRoom(true);
                }
            }
            DrawOpenRooms56(new Rect(left + panelWidth + 36, top, w - left - panelWidth - 76, h - top - 90));
            var footer = new Rect(left, h - 68, w - 80, 50);
            if (error.Length > 0) { ErrorBanner(footer); return; }
            if (online != null && !string.IsNullOrEmpty(online.Error))
            {
                // Shows the session's error through ErrorBanner by swapping it into error for the
                // call, then puts the menu's own text back.
                var saved = error;
                error = online.Error;
                ErrorBanner(footer);
                error = saved;
                return;
            }
            if (online != null && busy) Hint(footer, online.Status);
        }

        void DrawOpenRooms56(Rect r)
        {
            MM2Menu56Art.Surface(r, 26f, .78f);
            MM2Menu37Art.Label(new Rect(r.x + 24, r.y + 18, r.width - 48, 44), "Open rooms",
                MM2Menu37Art.Text(30, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            var directory = roomDirectory;
            // The list comes from LobbyRooms, so the host's own room leads when it is listed.
            var rooms = LobbyRooms();
            var list = new Rect(r.x + 20, r.y + 80, r.width - 40, r.height - 100);
            LastOpenRoomJoinRect = default;
            if (rooms.Length == 0)
            {
                MM2Menu37Art.Label(new Rect(list.x, list.center.y - 44, list.width, 88), DirectoryStatus56(directory),
                    MM2Menu37Art.Text(28, TextAnchor.MiddleCenter, true), MM2Menu37Art.Cream);
                return;
            }
            // Each card takes 108 units, and the vertical scrollbar appears only when the cards
            // overflow the list.
            var contentHeight = rooms.Length * 108f;
            onlineRoomScroll = GUI.BeginScrollView(list, onlineRoomScroll,
                new Rect(0, 0, list.width - 22, contentHeight), false, contentHeight > list.height);
            for (var i = 0; i < rooms.Length; i++)
            {
                var room = rooms[i];
                var own = online != null
                    && MM2OnlineCode.Normalize(room.code) == MM2OnlineCode.Normalize(online.YourCode);
                // A room can be joined when the session is idle and the room is either this
                // player's own or below four players.
                var joinable = online != null && !online.Busy && (own || room.players < 4);
                var focused = joinable && keyboardFocusShown && lobbyFocus == i + 4;
                var card = new Rect(0, i * 108, list.width - 24, 96);
                MM2Menu37Art.Round(card, focused ? MM2Menu37Art.Cream
                    : new Color(1f, 1f, 1f, own ? .22f : joinable ? .08f : .025f), 18f, 0);
                if (focused) MM2Menu37Art.Round(MM2Menu37Art.Inset(card, 3f), own ? MM2Menu37Art.TealDeep : MM2Menu37Art.Ink, 16f, 0);
                var text = new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, joinable ? 1f : .42f);
                MM2Menu37Art.Label(new Rect(20, card.y + 10, card.width - 40, 40), MM2RoomAlias.For(room.code),
                    MM2Menu37Art.Text(30, TextAnchor.MiddleLeft, false), text);
                MM2Menu37Art.Label(new Rect(20, card.y + 54, card.width - 40, 30), LobbyRoomPlayers(room) + "/4 players",
                    MM2Menu37Art.Text(23, TextAnchor.MiddleLeft, false), text);
                // The first card's rect in frame coordinates: the list offset is added and the
                // scroll offset subtracted.
                if (i == 0)
                    LastOpenRoomJoinRect = new Rect(list.x + card.x, list.y + card.y - onlineRoomScroll.y, card.width, card.height);
                if (joinable && GUI.Button(card, GUIContent.none, GUIStyle.none)) JoinListedRoom(room.code);
            }
            GUI.EndScrollView();
            // Outside the Ready phase, the directory state is also shown under the list.
            if (directory == null || directory.State != MM2RoomDirectory.Phase.Ready)
                MM2Menu37Art.Label(new Rect(list.x, r.yMax - 46, list.width, 30), DirectoryStatus56(directory),
                    MM2Menu37Art.Text(20, TextAnchor.MiddleCenter, true), MM2Menu37Art.Cream);
        }

        static string DirectoryStatus56(MM2RoomDirectory dir)
        {
            // A missing directory or the enum's default value reads as still loading.
            if (dir == null || dir.State == MM2RoomDirectory.Phase.Loading
                || dir.State == default(MM2RoomDirectory.Phase)) return "Looking for rooms…";
            if (dir.State == MM2RoomDirectory.Phase.Ready) return "No open rooms yet";
            if (dir.State == MM2RoomDirectory.Phase.Busy) return "Room list is busy. Retrying…";
            return "Room list unavailable";
        }

        // An extra invisible margin around both corner icons. This inflation
        // is the tap surface, not a transform of the artwork.
        static bool TouchHit(Rect icon)
        {
            // Only on touch: an invisible button 18 units larger on every side than the icon.
            return MM2TouchProfile.Active
                && GUI.Button(MM2Menu37Art.Inset(icon, -18f),
                    GUIContent.none, GUIStyle.none);
        }
        // --- Room code paste (mobile) ----------------------------------
        public bool TouchKeyboardOpen => touchKeyboard != null;
        /// <summary>
        /// Non-null only while the on-screen code keyboard is open; TouchKeyboardOpen reports
        /// exactly that.
        /// </summary>
        TouchScreenKeyboard touchKeyboard;
        void OpenTouchKeyboard()
        {
            // Opens at most one keyboard at a time, prefilled with the current join code and
            // capped at 12 characters.
            if (touchKeyboard != null) return;
            if (!TouchScreenKeyboard.isSupported) {
                error = "The on-screen keyboard is unavailable on this device.";
                return;
            }
            error = "";
            TouchScreenKeyboard.hideInput = false;
            touchKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }

        bool PollTouchKeyboard()
        {
            // Any page other than the lobby closes the keyboard. While it is visible, the code is
            // taken on every frame and the frame is consumed. Done takes the text once more, and
            // Cancel or lost focus only close it; each closing case still consumes the frame.
            if (touchKeyboard == null) return false;
            if (Current != Page.Online) { touchKeyboard.active = false;
                touchKeyboard = null; return false; }
            switch (touchKeyboard.status) {
                case TouchScreenKeyboard.Status.Visible:
                    SetJoinCode(touchKeyboard.text); return true; // sanitized
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(touchKeyboard.text);
                    error = "";
                    // Done only takes the code; joining is a separate step.
                    break;
                case TouchScreenKeyboard.Status.Canceled:
                case TouchScreenKeyboard.Status.LostFocus: break;
            }
            touchKeyboard = null;
            return true;
        }

        static string Spaced(string code)
        {
            // Puts a space between characters; "AB12" becomes "A B 1 2".
            var sb = new StringBuilder();
            for (var i = 0; i < code.Length; i++) { if (i > 0) sb.Append(' '); sb.Append(code[i]); }
            return sb.ToString();
        }
        // --- Layout Test (hidden Settings -> offline comparison) -------------
        MM2LabOption labPick;
        public bool LayoutTestOpen { get; private set; }
        public MM2LabOption LayoutTestPick { get { return labPick; } }
        public string LayoutTestCellPick { get { return labCellPick; } }
        public void OpenLayoutTest()
        {
            // The layout test is a layer over the main page, so other pages are closed first. The
            // page starts from the lab's current option and cell.
            if (Current != Page.Main) OpenMain();
            SettingsOpen = false;
            LayoutTestOpen = true;
            error = "";
            labPick = MM2LayoutLab.Option;
            labCellPick = MM2LayoutLab.Cell;
        }
        public void CloseLayoutTest() { LayoutTestOpen = false; }

        public void PickLayoutTest(MM2LabOption option)
        {
            // Only options listed in MM2LayoutLab.Options and cells that IsLabCell accepts are
            // kept; anything else leaves the previous pick.
            if (Array.IndexOf(MM2LayoutLab.Options, option) >= 0) labPick = option;
        }
        public void PickLayoutTestCell(string cell)
        {
            if (MM2LayoutLab.IsLabCell(cell)) labCellPick = cell;
        }
        public void PickLayoutTestMode(bool solo) { LayoutTestSolo = solo; }
        CarrierKind[] LabCrew(CarrierKind[] want, CarrierKind[] avoid)
        {
            // Fills the slots from want where available, then tops up from the full roster with
            // available carriers that are not in avoid and not already in slot 0. For example,
            // want {Post, Tuck} with Tuck unavailable gives Post plus the first eligible carrier;
            // fewer than two returns null.
            var result = new CarrierKind[2]; var n = 0;
            foreach (var k in want)
                if (available[(int)k] && n < 2) result[n++] = k;
            foreach (var k in MM2Roster.All)
                if (n >= 2) break;
                else if (available[(int)k] && Array.IndexOf(avoid, k) < 0
                    && (n == 0 || result[0] != k)) result[n++] = k;
            return n == 2 ? result : null;
        }
        public bool StartLayoutTest()
        {
            return StartLayoutTest(labPick, labCellPick, LayoutTestSolo);
        }
        public bool StartLayoutTest(MM2LabOption option, string cell)
        {
            labPick = option; labCellPick = cell; // manual enter
            return StartLayoutTest(option, cell, LayoutTestSolo);
        }
        public bool SwitchLayoutTest(MM2LabOption option)
        {
            // Switching without a cell keeps the cell the lab has applied.
            return SwitchLayoutTest(option, MM2LayoutLab.AppliedCell);
        }
        public bool SwitchLayoutTest(MM2LabOption option, string cell)
        {
            var hud = GetComponent<MM2Hud>();
            // Switching works only during a lab match with a HUD. A successful switch updates the
            // rematch record, so a rematch replays the switched scene.
            if (Current != Page.Playing || !MM2LayoutLab.ActiveForMatch || hud == null) return false;
            var switched = hud.SwitchLayoutTest(option, cell);
            if (switched)
            {
                lastCrewArena = scene62.SelectedArenaId;
                lastCrewTerrain = scene62.SelectedTerrain;
            }
            return switched;
        }
        MM2Scene scene62 { get { return GetComponent<MM2Scene>(); } }
        /// <summary>
        /// Returns to the main page, ending the match, and reopens the layout test page.
        /// </summary>
        public void ExitLayoutTest() { OpenMain(); OpenLayoutTest(); }
        public bool OnLayoutTestPage { get { return Current == Page.Main && LayoutTestOpen; } }
        public bool StartLayoutTest(MM2LabOption option, string cell, bool solo)
        {
            // TrySplit turns the cell id into an arena and a terrain; the middle value is not
            // used.
            if (!MM2LayoutLab.IsLabCell(cell) || !MM2ArenaSuiteProof.TrySplit(cell, out var arena, out var _, out var terrain))
            { error = "Unknown Layout Test scene."; return false; }
            if (online != null && online.Connected) LeaveOnline();
            // Team B avoids Team A's carriers, so the two crews never share one.
            var crewA = LabCrew(LabCrewA, LabCrewB);
            var crewB = crewA == null ? null : LabCrew(LabCrewB, crewA);
            if (crewA == null || crewB == null)
                { error = "Layout Test needs four available carriers."; return false; }
            Mode37 = solo ? PlayMode37.Solo : PlayMode37.Local;
            SoloMode = solo;
            People = solo ? 1 : 2;
            // The lab is entered before the match starts, and it is exited again if the start
            // fails or the lab did not become active for the match.
            MM2LayoutLab.Enter(option, cell);
            LayoutTestOpen = false;
            SettingsOpen = false;
            if (!StartCrewMatch(crewA, crewB, arena, terrain)) { MM2LayoutLab.Exit();
                LayoutTestOpen = true; return false; }
            if (!MM2LayoutLab.ActiveForMatch)
            {
                error = "Layout Test did not apply.";
                MM2LayoutLab.Exit();
                OpenMain();
                return false;
            }
            return true;
        }
        public static readonly CarrierKind[] LabCrewA = new[] { CarrierKind.Post, CarrierKind.Tuck };
        public static readonly CarrierKind[] LabCrewB = new[] { CarrierKind.Cargo, CarrierKind.Zip };
        public bool LayoutTestSolo { get; private set; } = true;
        /// <summary>
        /// The starting scene; PickLayoutTestCell replaces it only with a cell that IsLabCell
        /// accepts.
        /// </summary>
        string labCellPick = "lunar-turquoise--ridge";

        void DrawLayoutTestPage62(float w, float h)
        {
            // Draws rows for the mode, the scene, the carrier spacing and the start button; each
            // button only changes the pending pick until Start is pressed.
            Backdrop(w, h, 0);
            MM2Menu37Art.Fill(bleed, new Color(MM2Menu37Art.TealDeep.r * .5f,
                MM2Menu37Art.TealDeep.g * .5f, MM2Menu37Art.TealDeep.b * .5f, .84f));
            PageHeader56("Layout Test", "Offline comparison · same crews, wind and terrain on every switch");
            var left = 120f;
            var leftLabel = 250f;
            var right = left + leftLabel;
            var width = Mathf.Min(1180f, w - right - 80f);
            var row = 90f;
            var rowTop = 160f;
            var gap = 18f;
            var muted = new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, .82f);
            // Row 1 — mode.
            MM2Menu37Art.Label(new Rect(left, rowTop, leftLabel, row), "Mode", MM2Menu37Art.Text(36, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            {
                var halfWidth = Mathf.Min(360, (width - 20) * .5f);
                if (MM2Menu56Art.Button(new Rect(right, rowTop, halfWidth, row),
                    "Single Player", 32, MM2Menu56Art.Tone.Quiet, false, true, LayoutTestSolo))
                    LayoutTestSolo = true;
                if (MM2Menu56Art.Button(new Rect(right + halfWidth + 20, rowTop, halfWidth, row),
                    "Pass and Play", 32, MM2Menu56Art.Tone.Quiet, false, true, !LayoutTestSolo))
                    LayoutTestSolo = false;
            }
            rowTop += row + gap;
            // Row 2 — arena × terrain scenes.
            MM2Menu37Art.Label(new Rect(left, rowTop, leftLabel, row), "Scene", MM2Menu37Art.Text(36, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            var cellCount = MM2LayoutLab.Cells.Length;
            var margin = 16;
            // The scene buttons share the row width with 16-unit gaps; for example, width 1180 and
            // four cells give (1180 - 48) / 4 = 283 each.
            var cellWidth = (width - (cellCount - 1) * margin) / cellCount;
            for (var i = 0; i < cellCount; i++)
            {
                var cell = MM2LayoutLab.Cells[i];
                if (MM2Menu56Art.Button(new Rect(right + i * (cellWidth + margin), rowTop, cellWidth, row),
                    MM2LayoutLab.CellLabel(cell).Replace("Turquoise Quarry · ", "Turquoise · ").Replace("Silica Works · ", "Silica · "),
                    26, MM2Menu56Art.Tone.Quiet, false, true, cell == labCellPick))
                    labCellPick = cell;
            }
            rowTop += row + gap;
            // Carrier spacing: Original beside two rows of three steps each.
            var leftWidth = Mathf.Min(210f, width * .23f);
            var optionLeft = right + leftWidth + 20;
            var optionWidth = width - leftWidth - 20;
            MM2Menu37Art.Label(new Rect(left, rowTop, leftLabel, row), "Carriers", MM2Menu37Art.Text(36, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
            if (MM2Menu56Art.Button(new Rect(right, rowTop, leftWidth, row * 2 + 12),
                "Original", 30, MM2Menu56Art.Tone.Quiet, false, true,
                labPick == MM2LabOption.Baseline61)) labPick = MM2LabOption.Baseline61;
            const float labelWidth = 180;
            var optionWidthButton = (optionWidth - labelWidth - 24f) / 3f;
            for (var page = 0; page < 2; page++)
            {
                var y = rowTop + page * (row + 12f);
                MM2Menu37Art.Label(new Rect(optionLeft, y, labelWidth, row),
                    page == 0 ? "10% closer" : "20% closer",
                    MM2Menu37Art.Text(26, TextAnchor.MiddleLeft, false), MM2Menu37Art.Cream);
                for (var i = 0; i < 3; i++)
                {
                    // Options index 0 is Original, and the two rows take indices 1 to 3 and 4 to
                    // 6, labelled +10%, +20% and +30%.
                    var option = MM2LayoutLab.Options[1 + page * 3 + i];
                    if (MM2Menu56Art.Button(new Rect(optionLeft + labelWidth + i
                        * (optionWidthButton + 12f), y, optionWidthButton, row),
                        "+" + (10 + i * 10) + "%", 30, MM2Menu56Art.Tone.Quiet, false, true,
                        option == labPick)) labPick = option;
                }
            }
            rowTop += 2f * row + 12f;
            MM2Menu37Art.Label(new Rect(right, rowTop + 8, width, 34),
                MM2LayoutLab.Label(labPick) + ": " + MM2LayoutLab.Meaning(labPick),
                MM2Menu37Art.Text(22, TextAnchor.UpperLeft, true), muted);
            // The start button is kept at least 112 units above the bottom of the frame.
            var start = new Rect(right, Mathf.Min(h - 112f, rowTop + 52), Mathf.Min(420f, width), 92f);
            if (MM2Menu56Art.Button(start, "Start Layout Test", 36,
                MM2Menu56Art.Tone.Cream)) StartLayoutTest();
            var hint = right + start.width + 24f;
            MM2Menu37Art.Label(new Rect(hint, start.y - 4, Mathf.Max(200, width - start.width - 24), 56),
                "Percentages compare with displayed Original; the same zoom is used for all seven.",
                MM2Menu37Art.Text(22, TextAnchor.UpperLeft, true), muted);
            if (error.Length > 0) ErrorBanner(new Rect(hint, start.y + 60, Mathf.Max(200, width - start.width - 24), 52));
        }
        public static string LabTwoLine(MM2LabOption o)
        {
            // Original keeps its one-word label; other labels break at their last space, for
            // example "A B C" becomes "A B" and "C", and a label with no space is returned whole.
            var full = MM2LayoutLab.Label(o);
            if (o == MM2LabOption.Baseline61) return "Original";
            var split = full.LastIndexOf(' ');
            return split > 0 ? full.Substring(0, split) + "\n" + full.Substring(split + 1) : full;
        }
        // --- Rematch bookkeeping -------------------------------------------
        readonly System.Collections.Generic.List<string> rematchRecent = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The match ids that keep a rematch chain alive: the one started next, or the one in
        /// progress when the start did not change the id. A match matching neither starts a new
        /// chain.
        /// </summary>
        int rematchChainMatch = -1;
        int rematchPendingMatch = -1;
        public string LastRematchFrom { get; private set; } = "";
        public string LastRematchTo { get; private set; } = "";
        public int LastRematchTier { get; private set; } = -1;
        /// <summary>
        /// The maximum number of different cells tried by one RematchNewArena call before it gives
        /// up.
        /// </summary>
        public const int MaxRematchAttempts = 4;
        public int RematchRotations { get; private set; }
        public int LastRematchOffered { get; private set; }
        public int LastRematchAttempts { get; private set; }
        List<KeyValuePair<string, MM2TerrainKind>> RematchCells()
        {
            // Same preference as the random crew start: cells that fit the selected spacing, or
            // every offered cell when none fits.
            var all = MM2CrewSelection.OfferedCells(null);  // approved destinations only
            var prepared = all.FindAll(c => MM2Spacing.Fits(
                MM2TerrainSelection.CellId(c.Key, c.Value), MM2Spacing.Selected));
            return prepared.Count > 0 ? prepared : all;
        }
        void RematchStarted(int before, int attempts, int tier)
        {
            // Where the last match was and what it held.
            var scene = GetComponent<MM2Scene>();
            // Starts from the rematch record and prefers the scene's live selection when it has an
            // arena; a getter that throws keeps the record.
            var settleArena = lastCrewArena;
            var settleTerrain = lastCrewTerrain;
            try {
                if (scene != null && !string.IsNullOrEmpty(scene.SelectedArenaId)) {
                    var st = scene.SelectedTerrain;
                    settleArena = scene.SelectedArenaId;
                    settleTerrain = st;
                }
            } catch (System.Exception) { }
            LastRematchTo = MM2RematchRotation.Key(settleArena, settleTerrain);
            LastRematchTier = tier;
            LastRematchAttempts = attempts;
            // When the start did not change MatchId, that id stays pending; either way the chain
            // follows the match now in progress.
            var sameMatch = duel.MatchId == before;
            rematchPendingMatch = sameMatch ? before : -1;
            rematchChainMatch = sameMatch ? before + 1 : duel.MatchId;
            error = "";
        }
        // Rematch with the same crews on another offered arena and terrain. False when there is
        // no local crew match to follow or no other cell starts, so the caller replays the same arena.
        public bool RematchNewArena()
        {
            // Refused without a local crew match or a duel; false means the caller replays the
            // same arena.
            if (!CrewMatchActive || lastCrewA == null || onlineMatch || duel == null) return false;
            // A rematch of the match this chain started keeps its history; any other match begins a new chain.
            if (duel.MatchId != rematchChainMatch && duel.MatchId != rematchPendingMatch) rematchRecent.Clear();
            string fromArena = lastCrewArena;
            MM2TerrainKind fromTerrain = lastCrewTerrain;
            LastRematchFrom = MM2RematchRotation.Key(fromArena, fromTerrain);
            // The cell being left joins the recent list, so Pick can steer away from cells used
            // recently.
            MM2RematchRotation.Remember(rematchRecent, fromArena, fromTerrain);
            var offered = RematchCells();
            LastRematchOffered = offered.Count;
            int before = duel.MatchId, attempts = 0;
            // Each pass picks a cell, stops if it is the same cell, and removes cells that fail to
            // start, so one bad arena cannot be picked twice in a call.
            while (attempts < MaxRematchAttempts && MM2RematchRotation.Pick(offered, fromArena, fromTerrain,
                rematchRecent, menuRandom.Next, out var arena, out var terrain))
            {
                int tier = MM2RematchRotation.Tier(arena, terrain, fromArena, fromTerrain);
                if (tier == MM2RematchRotation.SameCell) break;
                attempts++;
                if (StartCrewMatch(lastCrewA, lastCrewB, arena, terrain))
                {
                    RematchRotations++;
                    RematchStarted(before, attempts, tier);
                    return true;
                }
                offered.RemoveAll(c => c.Key == arena && c.Value == terrain);
            }
            LastRematchAttempts = attempts;
            return false;
        }

        public void RematchOnline()
        {
            // A finished network match keeps its socket open: request again
            // and rejoin the same room when both want another round.
            if (online != null && duel != null && duel.IsNetworkMatch && duel.IsFinished
                && online.RequestRematch()) return;
            // The arena and terrain to avoid come from the session when it knows them, and
            // otherwise from the last random choice.
            var seedArena = online != null && !string.IsNullOrEmpty(online.ArenaId)
                ? online.ArenaId : LastRandomArena;
            var seedTerrain = online != null && !string.IsNullOrEmpty(online.ArenaId)
                ? online.Terrain : LastRandomTerrain;
            // Avoidance is passed on only after an online match, once OpenOnline has set up a
            // fresh room.
            var held = onlineMatch && !string.IsNullOrEmpty(seedArena);
            OpenMain();
            OpenOnline();
            if (held && online != null)
                online.SetRematchAvoid(seedArena, seedTerrain);
        }
        // --- Remote input ---------------------------------------------------
        MM2RemoteDriver remote;
        TouchScreenKeyboard joinKeyboard;
        /// <summary>
        /// Counts only while the driver component is active and enabled, so a disabled driver hands
        /// input back to the keyboard.
        /// </summary>
        public bool RemoteOwnsInput
            => remote != null && remote.isActiveAndEnabled;
        public bool RemoteMainSettings { get; private set; }
        public MM2RemoteFocus.Online RemoteOnlineFocus { get; private set; }
        public bool RemoteKeyboardOpen => joinKeyboard != null;
        public bool OnlineMatchActive => onlineMatch;
        void InitializeRemote()
        {
            // On platforms without remote support no driver is added, and RemoteOwnsInput stays
            // false.
            if (!MM2RemoteDriver.PlatformSupported) return;
            remote = GetComponent<MM2RemoteDriver>();
            if (remote == null) remote = gameObject.AddComponent<MM2RemoteDriver>();
        }
        public void RemoteBack()
        {
            // Back is ignored during play while the pointer holds an aim. Otherwise it follows the
            // page: crew, lobby and settings go through Back37, Playing and the older pages open
            // the main page, and the main page resumes the last match.
            if (Current == Page.Playing && duel.PointerAimHeld) return;
            if (Current == Page.Crew || Current == Page.Online || SettingsOpen) Back37();
            else if (Current == Page.Playing || Current == Page.Selector
                || Current == Page.TerrainTrials || Current == Page.Arenas) OpenMain();
            else Resume();
        }
        public void RemoteStep(MM2RemoteInput input)
        {
            // An open join keyboard takes every remote step until it closes.
            if (PollJoinKeyboard()) return;
            if (Current != Page.Main) RemoteMainSettings = false;
            if (Current == Page.Main) RemoteMain(input);
            else if (Current == Page.Crew) RemoteCrew(input);
            else if (Current == Page.Online) RemoteOnline(input);
            else if (input.Back.Pressed) RemoteBack();
        }
        void RemoteMain(MM2RemoteInput input)
        {
            if (SettingsOpen) {
                if (input.Select.Pressed) SetSound(!SoundOn);
                else if (input.Back.Pressed) Back37();
                return;
            }
            // MM2RemoteFocus.Main works over four positions, where 3 is the settings gear and 0 to
            // 2 are the mode cards.
            var focus = MM2RemoteFocus.Main(RemoteMainSettings ? 3 : ModeCursor,
                input.StepY);
            RemoteMainSettings = focus == 3;
            if (!RemoteMainSettings) ModeCursor = focus;
            if (!input.Select.Pressed) return;
            if (RemoteMainSettings) ToggleSettings();
            else OpenMode(ModeCursor);
        }
        void RemoteCrew(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back37(); return; }
            if (AwaitingHandoff) {
                if (input.Select.Pressed) AcceptHandoff();
                return;
            }
            if (CrewSubmitted) return;
            if (input.StepX != 0 || input.StepY != 0)
                crewCursor = (int)MM2Roster.MoveFocus(CrewCursor, input.StepX + input.StepY * 3);
            if (input.PlayPause.Pressed || input.Select.Pressed) PickCrew(CrewCursor);
        }
        /// <summary>
        /// True when the session is idle and has no room code.
        /// </summary>
        bool RetryOffered => online != null && !online.Busy && string.IsNullOrEmpty(online.YourCode);
        void RemoteOnline(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back37(); return; }
            // Vertical steps win, and horizontal steps are used only when there is no vertical
            // one.
            LobbyNavigate(input.StepY != 0 ? input.StepY : input.StepX, input.Select.Pressed);
        }

        // No keyboard or field focus is implied by menu navigation; the
        // keyboard opens only on an explicit request.
        void OpenJoinKeyboard()
        {
            // Same keyboard as the touch one: prefilled with the join code and limited to 12
            // characters.
            if (!TouchScreenKeyboard.isSupported) {
                error = "The on-screen keyboard is unavailable on this device.";
                return;
            }
            error = "";
            joinKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }
        bool PollJoinKeyboard()
        {
            // Leaving the lobby closes the keyboard. While it is visible the frame is consumed,
            // and the text is taken only on Done, which also moves the remote focus to Connect
            // when a code is present.
            if (joinKeyboard == null) return false;
            if (Current != Page.Online) { joinKeyboard.active = false;
                joinKeyboard = null; return false; }
            switch (joinKeyboard.status) {
                case TouchScreenKeyboard.Status.Visible: return true;
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(joinKeyboard.text);
                    error = "";
                    if (joinCode.Length > 0)
                        RemoteOnlineFocus = MM2RemoteFocus.Online.Connect;
                    break;
                default: break;
            }
            joinKeyboard = null;
            return true;
        }

        void LobbyNavigate(int step, bool select)
        {
            // Moves by one step at most per call whatever the size of step, wrapping through the
            // current action list. For example, with actions {0, 1, 4}, focus 4 and a step down,
            // the focus wraps to 0.
            var actions = LobbyActions();
            if (actions.Count == 0) return;
            var index = actions.IndexOf(lobbyFocus);
            if (index < 0) index = 0;
            if (step != 0) index = (index + (step > 0 ? 1 : -1) + actions.Count) % actions.Count;
            lobbyFocus = actions[index];
            // A room card brought into focus scrolls the list so that card sits at the top.
            if (step != 0 && lobbyFocus >= 4) onlineRoomScroll.y = (lobbyFocus - 4) * 108;
            if (!select) return;
            if (lobbyFocus == -1) { online.LeaveRoom(); online.CreateRoom(); }
            else if (lobbyFocus == 0) online.ShareCode();
            else if (lobbyFocus == 1) online.StartMatch();
            else if (lobbyFocus < 4 && online.IsHost && online.Players == 4)
            {
                var updated = (int[])online.Owners.Clone();
                var other = updated[0] != 0 ? 0 : 1;
                var swap = updated[other];
                updated[other] = updated[lobbyFocus];
                updated[lobbyFocus] = swap;
                online.SetTeams(updated);
            }
            else if (lobbyFocus >= 4) {
                var rooms = LobbyRooms();
                // The room list is fetched again before joining, so a room that has since gone is
                // skipped.
                if (lobbyFocus - 4 < rooms.Length) JoinListedRoom(rooms[lobbyFocus - 4].code);
            }
        }

        public MM2OpenRoom[] LobbyRooms()
        {
            // Without a Ready directory the list is empty.
            var raw = roomDirectory != null
                && roomDirectory.State == MM2RoomDirectory.Phase.Ready
                && roomDirectory.Rooms != null
                    ? roomDirectory.Rooms : new MM2OpenRoom[0];
            // own is set only for a connected host whose room the session marks as listed.
            var own = online != null && online.Connected && online.IsHost && online.OwnRoomListed
                ? MM2OnlineCode.Normalize(online.YourCode) : null;
            var list = new List<MM2OpenRoom>(raw.Length + 1);
            MM2OpenRoom ownMatch = null;
            foreach (var room in raw) {
                if (room == null) continue;
                if (own != null && MM2OnlineCode.Normalize(room.code) == own) {
                    // The server's entry for this player's own room is used when it exists, and
                    // later duplicates are dropped.
                    if (ownMatch == null) ownMatch = room;  // server is authoritative
                    continue;
                }
                list.Add(room);
            }
            // The host's own room always comes first; when the server has no entry yet, one is
            // made from the session's player count with a capacity of 4.
            if (own != null) {
                list.Insert(0, ownMatch ?? new MM2OpenRoom {
                    code = own,
                    players = online.Players,
                    capacity = 4,
                });
            }
            return list.ToArray();
        }
        public int LobbyRoomPlayers(MM2OpenRoom room)
        {
            // For this player's own room the live session count is used, since the list can lag
            // behind it.
            if (online == null || !online.Connected) return room.players;
            return MM2OnlineCode.Normalize(room.code)
                   == MM2OnlineCode.Normalize(online.YourCode)
                ? online.Players
                : room.players;
        }
        // Keyboard focus: -1 opens a room, 0 shares, 1 starts, 2–3 swap
        // seats, 4 and up are room cards.
        List<int> LobbyActions()
        {
            // An empty list while the session is missing or busy. When connected: Share if
            // available, Start if the host can start, and both seat swaps for a host with four
            // players; when not connected, only opening a room. Room cards follow for rooms below
            // four players or this player's own.
            var actions = new List<int>();
            if (online == null || online.Busy) return actions;
            if (online.Connected) {
                if (MM2MacShare.Available) actions.Add(0);
                if (online.IsHost && online.CanStart) actions.Add(1);
                if (online.IsHost && online.Players == 4) {
                    actions.Add(2); actions.Add(3);
                }
            } else {
                actions.Add(-1);
            }
            var rooms = LobbyRooms();
            for (var i = 0; i < rooms.Length; i++) {
                if (rooms[i].players < 4
                    || MM2OnlineCode.Normalize(rooms[i].code)
                       == MM2OnlineCode.Normalize(online.YourCode)) actions.Add(4 + i);
            }
            return actions;
        }
        void NormalizeLobbyFocus()
        {
            var actions = LobbyActions();
            // A focus no longer in the list jumps to the first action, or to -999 when there is
            // none, which matches no button.
            if (!actions.Contains(lobbyFocus)) lobbyFocus = actions.Count == 0 ? -999 : actions[0];
        }
    }
}
