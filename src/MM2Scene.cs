using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Moonmail2 {

// The original Moonmail II arena: a lunar highland field, three cuts per bank,
// and the fresh Lunar Spaceport Drift trees as distant Moonscape.
public sealed class MM2Scene : MonoBehaviour {
    /// <summary>
    /// Preset, layout and boulder choices together derive the terrain kind unless a suite-only kind
    /// was set directly through SelectedTerrain.
    /// </summary>
    MM2LayeredPreset selectedLayered;
    bool selectedBoulder;
    bool selectedSuiteOnly;
    MM2TerrainKind suiteOnlyKind;
    MM2VisibilityPlane visibility;
    GameObject arenaRoot;
    MM2LayoutKind selectedLayout = MM2Layout.Selected;
    MM2TurquoiseDestruction destruction;
    Coroutine presentationReset;
    Volume suiteFidelity;

    public const float SuiteFidelityPriority = 100f;

    public Camera SceneCamera { get; private set; }
    public MM2Terrain Terrain { get; private set; }
    public MM2LayeredPreset SelectedLayeredPreset {
        get => selectedLayered;
        // Changing any single choice drops a suite-only selection, so the terrain kind is derived
        // again from layout, preset and boulder.
        set { selectedLayered = value; selectedSuiteOnly = false; }
    }
    public MM2LayoutKind SelectedLayout {
        get => selectedLayout;
        set { selectedLayout = value; selectedSuiteOnly = false; }
    }
    public bool SelectedBoulder {
        get => selectedBoulder;
        set { selectedBoulder = value; selectedSuiteOnly = false; }
    }
    public MM2TerrainKind SelectedTerrain {
        get => selectedSuiteOnly
            ? suiteOnlyKind
            : MM2TerrainSelection.From(selectedLayout, selectedLayered, selectedBoulder);
        set {
            // Casting an arbitrary int to the enum is legal in C#, so undefined values are
            // rejected here before they can reach the stored fields.
            if (!Enum.IsDefined(typeof(MM2TerrainKind), value)) {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            selectedLayout = MM2TerrainSelection.LayoutFor(value);
            selectedLayered = MM2TerrainSelection.LayeredFor(value);
            selectedBoulder = value == MM2TerrainKind.BreakableBoulder;
            // A suite-only kind cannot be rebuilt from layout, preset and boulder, so it is kept
            // verbatim in suiteOnlyKind and returned by the getter.
            selectedSuiteOnly = MM2TerrainSelection.SuiteOnly(value);
            suiteOnlyKind = value;
        }
    }
    public string ArenaId { get; private set; } = "classic";
    public string SelectedArenaId { get; set; } = "classic";
    public MM2LayeredArena Layered { get; private set; }
    public MM2ApprovedLayoutArena ApprovedLayouts { get; private set; }
    public MM2BoulderArena Boulder { get; private set; }
    public MM2ArenaSuiteArena Suite { get; private set; }
    public MM2TerrainKind LoadedTerrain { get; private set; }
    /// <summary>
    /// True whenever the loaded arena has a registered image frame: a suite cell, an approved
    /// layout, or a heightfield with an approved ridge.
    /// </summary>
    public bool RegisteredImageFrame => Suite != null
        || ApprovedLayouts != null
        || (Terrain != null && Terrain.ApprovedRidge);

    // Carrier visuals are the only valid term-visibility sources.  Quantifying
    // carrierRoots[0] or every live root makes a 2.5D readability proxy or the
    // arena foreground part of the game's opaque-degree measurements.
    internal GameObject CarrierAt(Vector3 position) {
        // Destroyed or inactive roots never match; a match needs the root within 0.001 squared
        // units, about 0.032 units, of the given position.
        foreach (GameObject root in carrierRoots) {
            if (root != null && root.activeInHierarchy
                && (root.transform.position - position).sqrMagnitude < 0.001f) {
                return root;
            }
        }
        return null;
    }
    string backdropArena = "classic";
    bool presentationSound = true;
    float presentationVolume = 0.14f;

    /// <summary>
    /// The new arena is built under an inactive candidate and only replaces the current one after
    /// every step succeeds; on failure the old arena stays loaded and reason says why.
    /// </summary>
    public bool ReloadArena(out string reason) {
        MM2TerrainKind terrain;
        // Any exception while deriving the selection becomes the failure reason instead of
        // escaping to the caller.
        try { terrain = SelectedTerrain; }
        catch (Exception error) { reason = error.Message; return false; }
        if (!MM2TerrainSelection.Supported(SelectedArenaId, terrain)) {
            reason = MM2TerrainSelection.Unavailable(SelectedArenaId, terrain);
            // An empty explanation from the selection table falls back to a generic "terrain is
            // unavailable for arena" message.
            if (reason.Length == 0) {
                reason = MM2TerrainSelection.Label(terrain) + " is unavailable for "
                    + MM2ArenaCatalog.Label(SelectedArenaId) + ".";
            }
            return false;
        }
        MM2ArenaCatalog.Bundle bundle;
        if (!MM2ArenaCatalog.TryLoad(SelectedArenaId, out bundle, out reason)) {
            return false;
        }
        // Suite cells take a separate path with their own validation and camera framing.
        if (MM2TerrainSelection.SuiteAvailable(bundle.id, terrain)) {
            return ReloadSuite(bundle, terrain, out reason);
        }
        var candidate = new GameObject("MM2 arena / " + bundle.id);
        candidate.SetActive(false);
        MM2Terrain candidateTerrain = null;
        MM2LayeredArena candidateLayered = null;
        MM2ApprovedLayoutArena candidateApproved = null;
        bool approvedLayout = MM2ApprovedLayoutData.Applies(terrain);
        MM2BoulderArena candidateBoulder = null;
        try {
            candidateTerrain = new GameObject("Arena heightfield").AddComponent<MM2Terrain>();
            candidateTerrain.transform.SetParent(candidate.transform, false);
            // Approved layouts always initialize the heightfield with the default layout, whatever
            // layout is selected.
            candidateTerrain.Initialize(bundle, 20261101, approvedLayout
                ? MM2LayoutKind.Default : selectedLayout);
            // The world edge is attached only to a plain heightfield: no approved layout, no
            // layered preset, no boulder and no approved ridge.
            if (!approvedLayout
                && SelectedLayeredPreset == MM2LayeredPreset.None
                && !SelectedBoulder
                && !candidateTerrain.ApprovedRidge) {
                MM2WorldEdge.Attach(candidateTerrain);
            }
            // Only the field is set here; the public Destruction property is updated after the
            // swap, and the catch below clears the field again.
            destruction = !approvedLayout
                && SelectedLayeredPreset == MM2LayeredPreset.None
                && !SelectedBoulder
                && MM2TurquoiseDestruction.AttachFor(bundle.id)
                ? MM2TurquoiseDestruction.Attach(candidateTerrain)
                : null;
            // When another arena component takes over, the heightfield stays initialized and
            // becomes Terrain, but its renderers and colliders are switched off.
            if (approvedLayout
                    || SelectedLayeredPreset != MM2LayeredPreset.None
                    || SelectedBoulder) {
                foreach (var renderer in candidateTerrain.GetComponentsInChildren<Renderer>()) {
                    renderer.enabled = false;
                }
                foreach (var collider in candidateTerrain.GetComponentsInChildren<Collider>()) {
                    collider.enabled = false;
                }
                var layeredRoot = new GameObject(approvedLayout
                    ? "Approved layout / " + MM2ApprovedLayoutData.Key(terrain)
                    : "Layered terrain / technical prototype");
                layeredRoot.transform.SetParent(candidateTerrain.transform, false);
                if (approvedLayout) {
                    candidateApproved = layeredRoot.AddComponent<MM2ApprovedLayoutArena>();
                    candidateApproved.Initialize(terrain, bundle, SceneCamera);
                }
                else if (SelectedBoulder) {
                    candidateBoulder = layeredRoot.AddComponent<MM2BoulderArena>();
                    candidateBoulder.Initialize(bundle);
                }
                else {
                    candidateLayered = layeredRoot.AddComponent<MM2LayeredArena>();
                    candidateLayered.Initialize(SelectedLayeredPreset, bundle);
                }
            }
            // Must be set before Background runs, which reads it for the plate tint and content
            // rectangle.
            backdropArena = bundle.id;
            // Approved layouts get no backdrop from this method.
            if (!approvedLayout) {
                if (candidateTerrain.ApprovedRidge) {
                    MM2ApprovedRidgeBackdrop.Create(candidate.transform, SceneCamera);
                } else {
                    Background(bundle.spaceport, candidate.transform);
                }
            }
        }
        catch (Exception error) {
            // Deactivating first keeps the discarded candidate from rendering or updating for the
            // rest of the frame, because Destroy only takes effect at the end of it.
            candidate.SetActive(false);
            Destroy(candidate);
            // The candidate heightfield may already have made itself active, so the surviving
            // terrain is made active again.
            if (Terrain != null) Terrain.MakeActive();
            destruction = null;
            reason = error.Message;
            return false;
        }
        // Captured before ArenaId and LoadedTerrain are overwritten; stays null on the first load,
        // so that load never schedules retired assets.
        string releasedCell = arenaRoot ? ArenaId + "/" + LoadedTerrain : null;
        if (arenaRoot) {
            arenaRoot.SetActive(false);
            Destroy(arenaRoot);
        }
        arenaRoot = candidate;
        Terrain = candidateTerrain;
        Layered = candidateLayered;
        Boulder = candidateBoulder;
        ApprovedLayouts = candidateApproved;
        Suite = null;
        LoadedTerrain = terrain;
        Terrain.MakeActive();
        ArenaId = bundle.id;
        Destruction = destruction;
        // Activated last so components under the candidate see the new Terrain, ArenaId and
        // Destruction when they wake.
        candidate.SetActive(true);
        // Retired assets are scheduled only when the arena and terrain cell actually changed, not
        // when the same cell is reloaded.
        if (releasedCell != null
            && releasedCell != ArenaId + "/" + LoadedTerrain) {
            MM2RetiredAssets85.Schedule();
        }
        // A non-suite arena clears every piece of suite state: the frame, the miss bounds and the
        // neutral fidelity volume.
        MM2CameraFraming.ClearSuiteFrame();
        MM2Ballistics.ResetArenaMissBounds();
        SetSuiteFidelity(false);
        return true;
    }

    bool ReloadSuite(MM2ArenaCatalog.Bundle bundle, MM2TerrainKind selection,
                     out string reason) {
        // The out parameter must be assigned on every path; success leaves it empty.
        reason = "";
        var candidate = new GameObject("MM2 arena / " + bundle.id + " / suite "
                                       + MM2TerrainSelection.CellId(bundle.id, selection));
        candidate.SetActive(false);
        MM2Terrain candidateTerrain = null;
        MM2ArenaSuiteArena candidateSuite = null;
        try {
            candidateTerrain = new GameObject("Arena heightfield (inactive in suite)")
                .AddComponent<MM2Terrain>();
            candidateTerrain.transform.SetParent(candidate.transform, false);
            // Suite cells always use the default layout and the same seed as ordinary arenas.
            candidateTerrain.Initialize(bundle, 20261101, MM2LayoutKind.Default);
            foreach (var renderer in candidateTerrain.GetComponentsInChildren<Renderer>()) {
                renderer.enabled = false;
            }
            foreach (var collider in candidateTerrain.GetComponentsInChildren<Collider>()) {
                collider.enabled = false;
            }
            // The generic backdrop follows the active heightfield's integrated
            // geometry when Classic is present in the same bundle.  It is parented
            // under that updated heightfield so a reload cannot keep one frame's
            // stale Lunar Spaceport view alive beside the semantic arena.
            var suiteRoot = new GameObject("Approved arena suite / "
                                           + MM2TerrainSelection.CellId(bundle.id, selection));
            suiteRoot.transform.SetParent(candidateTerrain.transform, false);
            candidateSuite = suiteRoot.AddComponent<MM2ArenaSuiteArena>();
            candidateSuite.Initialize(bundle.id, selection, bundle, SceneCamera);
            // Both checks throw into the catch below, so a suite without a model or with the wrong
            // cell id is rolled back like any other failure.
            if (candidateSuite.Model == null) {
                throw new InvalidOperationException("Approved arena suite has no model: "
                                                    + candidateSuite.CellId);
            }
            if (candidateSuite.CellId != MM2TerrainSelection.CellId(bundle.id, selection)) {
                throw new InvalidOperationException("Approved arena suite loaded the wrong cell: "
                                                    + candidateSuite.CellId);
            }
            backdropArena = bundle.id;
        }
        catch (Exception error) {
            candidate.SetActive(false);
            Destroy(candidate);
            if (Terrain != null) Terrain.MakeActive();
            // The message carries the cell id so the failing suite cell can be identified.
            reason = "Approved arena " + MM2TerrainSelection.CellId(bundle.id, selection)
                     + " could not load: " + error.Message;
            return false;
        }

        string releasedCell = arenaRoot ? ArenaId + "/" + LoadedTerrain : null;
        if (arenaRoot) {
            arenaRoot.SetActive(false);
            Destroy(arenaRoot);
        }
        arenaRoot = candidate;
        Terrain = candidateTerrain;
        Layered = null;
        Boulder = null;
        ApprovedLayouts = null;
        Suite = candidateSuite;
        // Suite cells always use the standard preset's seed and profile (spec
        // §4/§5), regardless of the dropdown's Lunar Ridge / Arena layout
        // prototypes; their approved geometry comes from the frozen Blender
        // bundle instead.  Classic and Moonmail arena profiles are intentionally
        // provisional (see the BKECK governing_note) and never produce a suite
        // cell, so nothing can silently rely on them here.
        LoadedTerrain = selection;
        Terrain.MakeActive();
        ArenaId = bundle.id;
        // Suite arenas never have destruction, so the field and the property are both cleared.
        destruction = null;
        Destruction = null;
        candidate.SetActive(true);
        if (releasedCell != null
            && releasedCell != ArenaId + "/" + LoadedTerrain) {
            MM2RetiredAssets85.Schedule();
        }
        // The frame must be stored before ApplySuiteCamera, which fits the camera to the active
        // suite frame.
        var frame = MM2CameraFraming.SuiteFrame.For(candidateSuite.Data,
            candidateSuite.BackgroundAbove, candidateSuite.BackgroundBelow);
        if (candidateSuite.Apron != null) {
            frame.ArtBelow = candidateSuite.Apron.CoverageBelow;
            // Apron-closed frame (guide-lunar-layout-standard.md §3): the apron's
            // own re-baked cover row meets the bottom card.  The identity-driven
            // raise fractions are designed for the base section's original
            // extent and hold the composition against the pre-re-bake apron, so
            // the raise comes down (still positive — spec §3 only requires the
            // thin, bounded black rim; the baked rim is what actually closes).
            frame.RaiseFraction = 0.12f;
        }
        // The trial frame replaces the computed one but keeps its raise fraction, which is 0.12
        // when an apron is present and otherwise whatever SuiteFrame.For produced.
        if (MM2LayoutLab.TrialCameraActive
            && candidateSuite.CellId == MM2LayoutLab.AppliedCell) {
            // Re-apply only on load, never per frame (guide-lunar-layout-standard
            // §3): a footage trial stores its cell's own framing as loaded instead
            // of the classic fits just computed; the saved raise still wins so a
            // sampled point reproduces exactly.
            float trialRaise = frame.RaiseFraction;
            frame = MM2CameraFraming.LabTrialFrame(candidateSuite.Data,
                candidateSuite.BackgroundAbove,
                candidateSuite.Apron != null
                    ? candidateSuite.Apron.CoverageBelow
                    : candidateSuite.BackgroundBelow);
            frame.RaiseFraction = trialRaise;
        }
        MM2CameraFraming.SetSuiteFrame(frame);
        MM2Ballistics.SetArenaMissBounds(candidateSuite.Model.WorldWidth,
                                         candidateSuite.Model.BottomY);
        // Enabling the neutral volume overrides the main color grade while a suite cell is loaded.
        SetSuiteFidelity(true);
        ApplySuiteCamera();
        return true;
    }

    public MM2TurquoiseDestruction Destruction { get; private set; }

    // Replacing the terrain also replaces emitter registration and release
    // continuity.  Old DSP events are told to stop; the new presentation sees
    // the new registry before its first post-load frame.
    public void ResetArenaPresentation() {
        var presentation = GetComponent<MM2Presentation>();
        // Nothing to do when there is no presentation and no recreation pending.
        if (presentation == null && presentationReset == null) return;
        // Settings are saved before the component is destroyed; if a recreation is already
        // pending, the values saved by the earlier call are reused.
        if (presentation != null) {
            presentationSound = presentation.SoundEnabled;
            presentationVolume = presentation.MasterVolume;
            // Disabled first because Destroy is deferred to the end of the frame.
            presentation.enabled = false;
            Destroy(presentation);
        }
        // Only one recreation may be pending, so a repeated call restarts it instead of adding a
        // second presentation.
        if (presentationReset != null) StopCoroutine(presentationReset);
        presentationReset = StartCoroutine(RecreatePresentation());
    }

    IEnumerator RecreatePresentation() {
        yield return null; // Let Unity destroy the old component.
        var replacement = gameObject.AddComponent<MM2Presentation>();
        replacement.MasterVolume = presentationVolume;
        // The new component is toggled once, only when the saved state was sound off.
        if (!presentationSound) replacement.ToggleSound();
        presentationReset = null;
    }

    // The native game never exposes lab, prototype or research arenas.  The
    // threshold shell still has its integration roster; normalize the public
    // boot before either the native flow or the legacy threshold UI reads it.
    // This intentionally rewrites the public Classic choice, which can also
    // clear an unexpected research or killing-floor selection.
    public void NormalizePublicBootSelection() {
        var publicArena = MM2ArenaCatalog.PublicSelection(
            MM2ArenaCatalog.SavedSelection());
        // Without a saved value, the default is the terrain kind with value 1 when the layout is
        // CentralRidge and value 0 otherwise.
        MM2TerrainKind publicTerrain = (MM2TerrainKind)PlayerPrefs.GetInt(
            "mm2.terrain.approved.v1",
            SelectedLayout == MM2LayoutKind.CentralRidge ? (int)MM2TerrainKind.CentralRidge : (int)MM2TerrainKind.Standard);
        // Two fallbacks: a non-public or unoffered terrain becomes Standard, and if Standard is
        // not offered either, the arena's first offered terrain is used.
        if (!MM2TerrainSelection.Public(publicTerrain)
            || !MM2TerrainSelection.Offered(publicArena, publicTerrain)) {
            publicTerrain = MM2TerrainKind.Standard;
        }
        if (!MM2TerrainSelection.Offered(publicArena, publicTerrain)) {
            publicTerrain = MM2TerrainSelection.FirstOffered(publicArena);
        }
        SelectedTerrain = publicTerrain;
        PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)publicTerrain);
        SelectedArenaId = publicArena;
        // The arena key is rewritten only when it differs; Save then flushes both keys.
        if (PlayerPrefs.GetString("Moonmail2.Arena.v1", "") != publicArena) {
            PlayerPrefs.SetString("Moonmail2.Arena.v1", publicArena);
        }
        PlayerPrefs.Save();
    }

    // Native-player DSP proofs need a frame whose geometry is already known,
    // but their flow check also owns the first match enumeration attempt.  Keep
    // the ordinary native boot byte-for-byte untouched without either mode.
    public static bool DeferNativeBootMatch(string[] args) {
        // Null entries are ignored, and any "--mm2-" argument that does not start with
        // "--mm2-boot76" disables deferral; no arguments, or only boot76 ones, return true.
        foreach (var value in args) {
            if (value != null && value.StartsWith("--mm2-", StringComparison.Ordinal)
                && !value.StartsWith("--mm2-boot76", StringComparison.Ordinal)) return false;
        }
        return true;
    }

    void Start() {
        // Camera setup comes first because ReloadArena, Background and the suite camera all read
        // SceneCamera.
        Application.targetFrameRate = 60;
        QualitySettings.vSyncCount = 1;
        var cameraObject = new GameObject("Arena camera");
        SceneCamera = cameraObject.AddComponent<Camera>();
        SceneCamera.tag = "MainCamera";
        // Broadcast at the left edge of its factory target map.  Viewport space
        // avoids scattering copied offsets across the play content and the
        // still unresolved native HUD.
        SceneCamera.transform.position = new Vector3(24, 17, -46);
        SceneCamera.transform.LookAt(new Vector3(24, 7, 0));
        SceneCamera.orthographic = true;
        SceneCamera.orthographicSize = 11.3f;
        SceneCamera.nearClipPlane = 0.1f;
        SceneCamera.farClipPlane = 250f;
        var windowLayout = gameObject.AddComponent<MM2WindowLayout>();
        windowLayout.Initialize(SceneCamera);
        SceneCamera.backgroundColor = new Color(0.08f, 0.28f, 0.34f);
        SceneCamera.clearFlags = CameraClearFlags.SolidColor;
        // Post-processing is off when the fidelity checks request it; otherwise both volumes
        // apply.
        SceneCamera.GetUniversalAdditionalCameraData().renderPostProcessing = !MM2FidelityChecks.PostOffRequested();
        SceneCamera.allowHDR = true;
        cameraObject.AddComponent<AudioListener>();
        Lighting();
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-turquoise-checks") >= 0) MM2TurquoiseChecks.LogAll();
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-turquoise-destruction-checks") >= 0) MM2TurquoiseDestructionChecks.LogAll();
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-fidelity-checks") >= 0) MM2FidelityChecks.LogAll();
        if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-fidelity-proof") >= 0) gameObject.AddComponent<MM2FidelityProof>();
        // The arena proof returns before the saved selection is normalized and before any arena is
        // loaded or any duel is created.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-arena-proof") >= 0) {
            visibility = gameObject.AddComponent<MM2VisibilityPlane>();
            visibility.Initialize(this);
            gameObject.AddComponent<MM2Proof>();
            return;
        }
        NormalizePublicBootSelection();
        // The probe's arena replaces the normalized one, but the normalized terrain is kept.
        if (MM2CarrierPresentationProbe.Requested) {
            // A readability probe must never inherit an unavailable or test-only
            // saved arena.  Let it supply its declared comparison selection.
            SelectedArenaId = MM2CarrierReadability.Option("--mm2-carrier-probe-arena", "classic");
        }
        // A non-default layout that the chosen arena cannot support switches the arena to
        // "lunar-turquoise" instead of failing.
        if (SelectedLayout != MM2LayoutKind.Default
            && !MM2TerrainSelection.Supported(SelectedArenaId, SelectedTerrain)) {
            // Only an explicitly requested alpha terrain may select Moonmail's
            // current candidate input.  Its final art and terrain are not implied
            // by that research selection.
            SelectedArenaId = "lunar-turquoise";
        }

        bool deferInitialReload = DeferNativeBootMatch(MM2LaunchArgs.All);
        string reloadReason;
        // A failed first load throws and stops the rest of Start; a deferred load leaves the first
        // load to the duel, which is told whether an arena already exists.
        if (!deferInitialReload && !ReloadArena(out reloadReason)) {
            throw new InvalidOperationException(reloadReason);
        }

        visibility = gameObject.AddComponent<MM2VisibilityPlane>();
        visibility.Initialize(this);
        var duel = gameObject.AddComponent<MM2Duel>();
        duel.Initialize(this, !deferInitialReload);
        MM2MatchPerformanceFX.Install(duel);
        windowLayout.RefreshViewport();
        gameObject.AddComponent<MM2SoloOpponent>();
        gameObject.AddComponent<MM2Presentation>();
        // The carrier probe and the visibility proof return before the menu and the other
        // harnesses are attached.
        if (MM2CarrierPresentationProbe.Requested) {
            gameObject.AddComponent<MM2CarrierPresentationProbe>().Initialize(this);
            return;
        }

        var args = Environment.GetCommandLineArgs();
        if (System.Array.IndexOf(args, "--mm2-background-proof") >= 0) {
            gameObject.AddComponent<MM2BackgroundProof>();
        }
        if (System.Array.IndexOf(args, "--mm2-visibility-proof") >= 0) {
            gameObject.AddComponent<MM2VisibilityProof>();
            return;
        }
        bool useMenuProof = System.Array.IndexOf(args, "--mm2-menu-proof") >= 0;
        bool useSoloProof = System.Array.IndexOf(args, "--mm2-solo-proof") >= 0;
        bool hasMatchProof = System.Array.Exists(args, a =>
            a == "--mm2-proof" || a == "--mm2-camera-proof"
            || a == "--mm2-ending-proof" || a == "--mm2-gap-proof"
            || a == "--mm2-turntable");
        bool hasDestructionProof =
            System.Array.IndexOf(args, "--mm2-turquoise-destruction-proof") >= 0;
        bool hasTurnProbe = MM2TurnProbe.Requested();
        // The menu is attached unless a match proof runs alone; solo, menu and turn-probe runs
        // keep it even alongside a match proof.
        if (useSoloProof || useMenuProof || hasTurnProbe || !hasMatchProof) {
            gameObject.AddComponent<MM2Menu>().Initialize(duel);
        }
        if (MM2SignatureProof.Requested) gameObject.AddComponent<MM2SignatureProof>().Initialize(this);
        if (MM2TurnStallProof.Requested) gameObject.AddComponent<MM2TurnStallProof>();
        if (MM2GameplayRepairProof.Requested) gameObject.AddComponent<MM2GameplayRepairProof>();
        if (MM2Performance33Proof.Requested) gameObject.AddComponent<MM2Performance33Proof>();
        if (System.Array.IndexOf(args, "--mm2-layered-proof") >= 0) {
            gameObject.AddComponent<MM2LayeredProof>();
        }
        // Only one harness is attached, in this priority order; ending and gap runs also count as
        // match proofs but get their own component instead of MM2Proof.
        if (hasTurnProbe) {
            gameObject.AddComponent<MM2TurnProbe>();
        } else if (hasDestructionProof) {
            gameObject.AddComponent<MM2TurquoiseDestructionProof>();
        } else if (useSoloProof) {
            gameObject.AddComponent<MM2SoloProof>();
        } else if (useMenuProof) {
            gameObject.AddComponent<MM2MenuProof>();
        } else if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-ending-proof") >= 0) {
            gameObject.AddComponent<MM2EndingProof>();
        } else if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-gap-proof") >= 0) {
            gameObject.AddComponent<MM2GapProof>();
        } else if (hasMatchProof) {
            gameObject.AddComponent<MM2Proof>();
        }
    }

    void Lighting() {
        // Thin lunar atmosphere: boosted sky fill with muted equator/ground and a
        // restrained sun, so near terrain reads clearly while distant terrain
        // pulses the planet colors toward the distance (scope spec §5/§9).  The
        // prior directional key pushed near terrain to white (nearly white in
        // the match capture); spec §9 makes clarity outrank drama, so the key is
        // held below Direct's eight-frame cut flashes.
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.48f, 0.65f, 0.71f);
        RenderSettings.ambientEquatorColor = new Color(0.44f, 0.49f, 0.47f);
        RenderSettings.ambientGroundColor = new Color(0.25f, 0.19f, 0.14f);
        RenderSettings.ambientIntensity = 1.0f;
        // Fog is kept off: the fixed camera's terrain reads as receding through
        // rude color bands when both fog and distant-layer saturation are active
        // together.
        RenderSettings.fog = false;
        var sun = new GameObject("Warm lunar sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.color = new Color(1f, 0.86f, 0.66f);
        sun.intensity = 1.05f;
        sun.transform.rotation = Quaternion.Euler(40f, -36f, 0f);
        sun.shadows = LightShadows.Soft;
        sun.shadowBias = 0.035f;
        sun.shadowNormalBias = 0.12f;
        var fill = new GameObject("Sky fill").AddComponent<Light>();
        fill.type = LightType.Directional;
        fill.color = new Color(0.54f, 0.78f, 1f);
        fill.intensity = 0.35f;
        fill.transform.rotation = Quaternion.Euler(25f, 155f, 0f);
        var volume = new GameObject("Gentle photographic finish").AddComponent<Volume>();
        volume.isGlobal = true;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var bloom = volume.profile.Add<Bloom>(false);
        bloom.intensity.Override(0.17f); bloom.threshold.Override(1.2f); bloom.scatter.Override(0.55f);
        var color = volume.profile.Add<ColorAdjustments>(false);
        // The suite fidelity volume overrides these same settings at a higher priority, so only
        // one grade is visible at a time.
        color.postExposure.Override(0f); color.contrast.Override(3f); color.saturation.Override(2f);
        // Created disabled here; only suite loads enable it.
        suiteFidelity = SuiteFidelityVolume();

        // A tiny neutral cubemap is a real specular environment source for
        // Unity's bundled BRDF lighting.  This remains independent of the
        // remastered IBL and of the secret muzzle environment.
        var env = new Cubemap(64, TextureFormat.RGBA32, false);
        // Each face is 64×64; row y blends from the warm ground color at y = 0 to the sky color at
        // y = 63.
        for (int face = 0; face < 6; face++) {
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // Broad horizon bands give a brushed continuous source whose
                // bright core the glossy band noise modulates.
                Color sky = Color.Lerp(new Color(0.34f, 0.25f, 0.18f),
                                       new Color(0.46f, 0.72f, 0.82f), y / 63f);
                // Faces 2 and 3 are the positive and negative Y faces, so they are flat colors
                // instead of the horizon gradient.
                if (face == 2) sky = new Color(0.75f, 0.83f, 0.86f);   // upper hemisphere
                if (face == 3) sky = new Color(0.22f, 0.17f, 0.12f);   // lower hemisphere
                // A warm patch covering columns 11–25 and rows 40–57 (16 × 18 pixels) on face 5;
                // scaled by 1.1, its red channel exceeds 1 and saturates in the 8-bit RGBA32
                // format.
                if (face == 5 && x > 10 && x < 26 && y > 39 && y < 58) {
                    sky = new Color(1f, 0.91f, 0.73f) * 1.1f;
                }
                pixels[y * 64 + x] = sky;
            }
            env.SetPixels(pixels, (CubemapFace)face);
        }
        env.Apply();
        RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
        RenderSettings.customReflection = env;
        RenderSettings.reflectionIntensity = 0.75f;
    }

    // MM2Scene.Lighting from the start of this file, reproduced when the
    // per-frame volume is muted for a suite frame: BRDF-lit relief gets the
    // boosted sky fill at the original's close framing.  With the
    // suite volume disabled the right half was sampled at mean 11/255, too dark
    // for a distinguishing read while the graded backgrounds sit in matched
    // background columns instead.
    static Volume SuiteFidelityVolume() {
        var volume = new GameObject("Approved suite fidelity (neutral grade)")
            .AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 100 sits above the global finish volume, so this neutral grade wins while
        // enabled.
        volume.priority = SuiteFidelityPriority; // above local Direct/cut volumes
        volume.weight = 1f;
        volume.enabled = false;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var bloom = volume.profile.Add<Bloom>(false);
        bloom.intensity.Override(0.17f); bloom.threshold.Override(1.2f); bloom.scatter.Override(0.55f);
        var color = volume.profile.Add<ColorAdjustments>(false);
        // Zero contrast, saturation and hue shift, a white filter and no tonemapping give a
        // neutral grade; bloom keeps the same values as the main volume.
        color.postExposure.Override(0f); color.contrast.Override(0f); color.saturation.Override(0f);
        color.hueShift.Override(0f); color.colorFilter.Override(Color.white);
        var tonemapping = volume.profile.Add<Tonemapping>(false);
        tonemapping.mode.Override(TonemappingMode.None);
        return volume;
    }

    public bool SuiteFidelityActive => suiteFidelity != null && suiteFidelity.enabled;

    void SetSuiteFidelity(bool on) {
        if (suiteFidelity != null) suiteFidelity.enabled = on;
    }

    // Presentation-only tuning for the fixed approved map (spec §5): Approved
    // lifts the whole frame instead of the old automatic frame-edge cut, and the
    // right half gets a deterministic raise.  The first clearance only visibly
    // lifted the left component; the later centering reattached the right half
    // to the border.  Measured with the semantic frame composition:
    // the left half stayed at 550-651 physical pixels below the top (mean 599),
    // the right at 427-629 (mean 528), a 71-px median split, under the declared
    // 85-px acceptance.  The lift is stored in the frame registration
    // (presentation placement, spec §10), not in the port's fixed geometry, so
    // the port's integrity documents stay untouched.
    void ApplySuiteCamera() {
        // Fitting applies only to an orthographic camera; otherwise nothing changes.
        if (SceneCamera == null || !SceneCamera.orthographic) return;
        var home = SceneCamera.GetComponent<MM2CameraHome>();
        // The home pose is captured on the first call only, so later suite loads fit from the
        // original pose instead of compounding shifts.
        if (home == null) {
            home = SceneCamera.gameObject.AddComponent<MM2CameraHome>();
            home.position = SceneCamera.transform.position;
            home.rotation = SceneCamera.transform.rotation;
            home.size = SceneCamera.orthographicSize;
        }
        var fit = MM2CameraFraming.FitSuite(MM2CameraFraming.ActiveSuiteFrame,
                                            SceneCamera.aspect,
                                            0f, float.NaN, 0f);
        SceneCamera.orthographicSize = fit.Size;
        SceneCamera.transform.SetPositionAndRotation(
            home.position + MM2CameraFraming.SuiteCameraShift
            + home.rotation * Vector3.up * fit.Lift,
            home.rotation);
    }

    void Background(Texture2D texture, Transform parent) {
        // The exception rolls back the whole candidate arena in ReloadArena.
        if (!texture) throw new InvalidOperationException("Fresh Spaceport asset is missing");

        var backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
        backdrop.name = "New spaceport background plate";
        backdrop.transform.SetParent(parent, false);
        // The plate's collider is removed so the backdrop never takes part in physics or raycasts.
        Destroy(backdrop.GetComponent<Collider>());
        // 95 units along the view direction, facing the camera, which keeps the plate well inside
        // the 250-unit far clip plane.
        backdrop.transform.position = SceneCamera.transform.position + SceneCamera.transform.forward * 95f;
        backdrop.transform.rotation = SceneCamera.transform.rotation;
        // The composition plate keeps its complete composition at 54:30.375.
        backdrop.transform.localScale = new Vector3(54f, 30.375f, 1f);
        var backgroundMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        backgroundMaterial.SetTexture("_BaseMap", texture);
        // Turquoise compositions get a 0.86 grey tint, "lunar-copper" a cool blue tint, and every
        // other arena 0.90 grey.
        backgroundMaterial.SetColor("_BaseColor", MM2TurquoiseComposition.Applies(backdropArena)
            ? new Color(0.86f, 0.86f, 0.86f, 1f)
            : (backdropArena == "lunar-copper"
                ? new Color(0.7f, 0.76f, 0.88f, 1f)
                : new Color(0.90f, 0.90f, 0.90f, 1f)));
        backdrop.GetComponent<Renderer>().sharedMaterial = backgroundMaterial;
        backdrop.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
        var contentFit = backdrop.AddComponent<MM2Backdrop>();
        contentFit.cameraRef = SceneCamera;
        contentFit.contentRect = MM2Backdrop.ContentRect(backdropArena, texture.width, texture.height);
        contentFit.ApplyContentUV();
        contentFit.widePlate = MM2TurquoiseComposition.UsesWidePlate(backdropArena, texture);
        if (MM2TurquoiseComposition.Applies(backdropArena)) {
            // Monitor geometry belongs to the HUD plate, not Unity's clear color.
            // The registration is parented under the pivot and never feeds
            // firing trees or projectile hit testing.
            backdrop.AddComponent<MM2TurquoiseRegistration>().Initialize(this, texture,
                contentFit.widePlate);
        }

        var focus = backdrop.AddComponent<MM2BackgroundFocus>();
        focus.Initialize(backdrop.GetComponent<Renderer>(), texture, backgroundMaterial);
    }

    readonly System.Collections.Generic.List<GameObject> carrierRoots = new();

    public GameObject CreateCarrier(CarrierKind kind, Vector3 position, bool faceRight) {
        // Destroyed or inactive roots are pruned first, so the list only holds carriers CarrierAt
        // can still match.
        carrierRoots.RemoveAll(item => item == null || !item.activeInHierarchy);
        var root = new GameObject(kind.ToString());
        root.transform.position = position;
        carrierRoots.Add(root);
        root.transform.rotation = Quaternion.Euler(0, faceRight ? 0 : 180, 0);
        var prefab = Resources.Load<GameObject>("Carriers/" + kind + "/model");
        if (prefab == null) throw new InvalidOperationException("Missing newly reconstructed Carrier: " + kind);
        var model = UnityEngine.Object.Instantiate(prefab, root.transform);
        model.name = "Carrier visual";
        model.transform.localRotation = Quaternion.Euler(0f, MM2Roster.Yaw(kind, faceRight), 0f)
            * model.transform.localRotation;
        var renderers = model.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) throw new InvalidOperationException("Carrier has no mesh: " + kind);
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        // For example, a roster height of 2 with a height scale of 1.5 renders 3 units tall; a
        // 6-unit mesh then scales by 0.5. The 0.01 floor avoids dividing by a flat mesh's zero
        // height.
        float renderedHeight = MM2Roster.Height(kind) * MM2CameraFraming.CarrierHeightScale;
        float scale = renderedHeight / Mathf.Max(0.01f, bounds.size.y);
        model.transform.localScale *= scale;
        // Renderer bounds are in world space, so they must be measured again after scaling before
        // aligning.
        bounds = renderers[0].bounds;
        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
        // Centers the model over the position in x and z and puts the bottom of its bounds at
        // position.y.
        model.transform.position += new Vector3(
            position.x - bounds.center.x,
            position.y - bounds.min.y,
            position.z - bounds.center.z);
        var material = Resources.Load<Material>("Carriers/" + kind + "/Surface");
        if (!material) throw new InvalidOperationException("Missing Carrier surface: " + kind);
        foreach (var renderer in renderers) {
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            var materials = renderer.sharedMaterials;
            // Every material slot on every renderer is replaced with the single carrier surface.
            for (int index = 0; index < materials.Length; index++) materials[index] = material;
            renderer.sharedMaterials = materials;
        }
        root.AddComponent<MM2CarrierReadability>().Initialize(model);
        Debug.Log("MM2_CARRIER " + kind + " height=" + renderedHeight + " meshHeight=" + bounds.size.y
            + " scale=" + model.transform.localScale);
        // Provisional carriers get no motion component.
        if (!MM2Roster.Provisional(kind)) {
            root.AddComponent<MM2CarrierMotion>().Initialize(kind, model,
                GetComponent<MM2Duel>(), Terrain);
        }
        RegisterCarrierPresentation(root);
        return root;
    }

    internal void RegisterCarrierPresentation(GameObject root) {
        // Without a visibility plane, carriers are created but not registered for visibility.
        if (visibility != null) visibility.Register(root);
    }
}
}
