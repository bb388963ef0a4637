/*
 * Adds a free-flying cinematic camera and an automated Director Mode to the game as a BepInEx
 * plugin, and overlays a global post-processing volume whose effects are driven from config
 * entries. Awake moves old config names into the orphaned-entry table, binds every setting and
 * saves once. Start, and a delayed Invoke after each scene load, hook the main camera through
 * InitCamera, and Update retries that hook until it succeeds. Update reads most hotkeys and
 * decides Director Mode cuts and HUD visibility; LateUpdate moves a lazily built clone of the main
 * camera by the current shot type and copies its matrices onto the game's camera. The flags
 * m_active, m_isDirectorActive, m_isFrozen and m_currentShotType are shared by all these paths,
 * and SetCameraActive, DropCinematicCamera and OnSceneLoaded change them together.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace OutwardCinecam
{
    /// <summary>
    /// The version string here is what Info.Metadata.Version reports, so it also names the config
    /// backup made by BackupConfigBeforeMigration, for example a .cfg.before-1.24.0.bak file.
    /// </summary>
    [BepInPlugin("com.evraro.cinecam", "Cinematic Outward", "1.24.0")]
    public class CinemaCamera : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the end of Start, so it stays null during Awake and until the first Start has
        /// run.
        /// </summary>
        public static CinemaCamera Instance;

        /// <summary>
        /// Read only by ApplyFollow: the FOLLOW_POS states move the camera by the target's
        /// frame-to-frame displacement, the FOLLOW_ROT states turn it toward the target,
        /// FOLLOW_POSROT does both and NORMAL does neither. DropCinematicCamera picks NORMAL for
        /// locked static shots and FOLLOW_ROT otherwise; CastFollowCam uses FOLLOW_ROT.
        /// </summary>
        public enum VideoCamState { NORMAL, FOLLOW_ROT, FOLLOW_POS, FOLLOW_POSROT }
        /// <summary>
        /// DropCinematicCamera draws one of the first four by the configured weights; ActionCam is
        /// entered only from Update, when the framed character has a locked enemy and the combat
        /// action cam is enabled.
        /// </summary>
        public enum DirectorShotType { LockedStatic, TripodPan, Chase, Slider, ActionCam }

        //  Config

        private ConfigEntry<string> presetDropdown;
        /// <summary>
        /// presetDropdown holds the selected preset name, and Awake hooks its SettingChanged so
        /// choosing any name other than None loads that file. presetSaveName is the raw name typed
        /// by the user; SavePresetToJSON replaces characters not allowed in file names.
        /// </summary>
        private ConfigEntry<string> presetSaveName;
        /// <summary>
        /// Used as a push button: Update sees it ticked, clears it and then calls SavePresetToJSON,
        /// so one tick saves exactly once.
        /// </summary>
        private ConfigEntry<bool> savePresetBtn;
        /// <summary>
        /// Output only: save and load write a SUCCESS or ERROR message here for the settings panel
        /// to show.
        /// </summary>
        private ConfigEntry<string> presetStatus;
        /// <summary>
        /// When true, UpdatePostProcessing forces every effect's active flag off and puts both
        /// post-process layers back on the anti-aliasing mode recorded by InitCamera, while still
        /// copying the other values into the profile.
        /// </summary>
        private ConfigEntry<bool> globalPPBypass;

        /// <summary>
        /// Depth of field while the cinematic camera is off. The offset is added to the measured
        /// focus distance only in that mode, before the 1.8 minimum is applied.
        /// </summary>
        private ConfigEntry<bool> enableDofNormalPlay;
        private ConfigEntry<float> dofNormalAperture;
        private ConfigEntry<float> dofNormalFocalLength;
        private ConfigEntry<float> dofNormalOffset;

        /// <summary>
        /// Each effect group is a switch plus its values; UpdatePostProcessing copies the values
        /// into the profile only while the switch is on, so switching off leaves the last values in
        /// place.
        /// </summary>
        private ConfigEntry<bool> enableColorGrading;
        private ConfigEntry<float> cgTemperature, cgTint, cgPostExposure, cgSaturation, cgContrast;

        private ConfigEntry<bool> enableBloom;
        private ConfigEntry<float> bloomIntensity, bloomThreshold;

        private ConfigEntry<bool> enableVignette;
        private ConfigEntry<float> vignetteIntensity, vignetteSmoothness;

        private ConfigEntry<bool> enableChromatic;
        private ConfigEntry<float> chromaticIntensity;

        private ConfigEntry<bool> enableGrain;
        private ConfigEntry<float> grainIntensity, grainSize;

        private ConfigEntry<bool> enableAO;
        private ConfigEntry<float> aoIntensity;

        private ConfigEntry<bool> enableSSR;
        private ConfigEntry<ScreenSpaceReflectionPreset> ssrQuality;
        /// <summary>
        /// None means leave both layers at the anti-aliasing mode read in InitCamera; any other
        /// choice is written to the clone's layer and the main camera's layer every frame.
        /// </summary>
        private ConfigEntry<PostProcessLayer.Antialiasing> aaMode;

        /// <summary>
        /// Shortcuts are polled with IsDown each frame; aim teleport also uses IsUp to detect the
        /// release.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> toggleCamKey, autoCinematicKey, forceCutKey, toggleHudKey, aimTeleportKey, freezeCamKey;

        /// <summary>
        /// The auto-hide settings only add to the manual HUD toggle: Update hides the HUD if either
        /// the manual toggle or the rule for the active mode asks for it.
        /// </summary>
        private ConfigEntry<bool> hideHudInFreecam;
        private ConfigEntry<KeyboardShortcut> spectateNextKey, spectatePrevKey;

        /// <summary>
        /// Both in seconds; Update compares them with m_directorTimer and m_occlusionTimer to
        /// decide when to cut.
        /// </summary>
        private ConfigEntry<float> directorSwitchTime, occlusionCutTime;
        private ConfigEntry<bool> directorDynamicFOV;
        /// <summary>
        /// Gimbal smoothing scales the per-frame Slerp toward the target in ApplyFollow, and three
        /// times that in the action cam; tracking speed sets the chase SmoothDamp time to its
        /// reciprocal, so 3 gives about a third of a second.
        /// </summary>
        private ConfigEntry<float> gimbalSmoothing, trackingSpeed;
        private ConfigEntry<bool> hideHudInCinematic;

        /// <summary>
        /// Heading sync turns the game camera toward the cinematic camera's flat forward while
        /// frozen; the indicator size scales both the pointer mesh and its distance from the
        /// character, with 0.01 or less hiding it.
        /// </summary>
        private ConfigEntry<bool> syncCharacterHeading;
        private ConfigEntry<float> headingIndicatorSize;
        /// <summary>
        /// Spawn height and radius ranges for PickSpawnPosition; both ends pass through Min and Max
        /// there, so values entered in either order still give a valid range.
        /// </summary>
        private ConfigEntry<float> dirMinHeight, dirMaxHeight;
        private ConfigEntry<float> dirMinDistPlace, dirMaxDistPlace;
        /// <summary>
        /// Field-of-view limits and the slope used by ComputeDirectorFov; the limits are also
        /// reordered with Min and Max before use.
        /// </summary>
        private ConfigEntry<float> dirMinFov, dirMaxFov, dirZoomAggression;

        /// <summary>
        /// Relative shot frequencies; DropCinematicCamera draws an integer below their sum and maps
        /// it into consecutive bands of these widths, with an all-zero sum falling back to Tripod
        /// Pan.
        /// </summary>
        private ConfigEntry<int> weightStatic;
        private ConfigEntry<int> weightTripod;
        private ConfigEntry<int> weightChase;
        private ConfigEntry<int> weightSlider;

        /// <summary>
        /// Depth of field whenever the cinematic camera is active; in the free camera the aperture
        /// is only the widest value the autofocus starts from.
        /// </summary>
        private ConfigEntry<bool> enableDofDirector;
        private ConfigEntry<float> dofCineAperture;
        private ConfigEntry<float> dofCineFocalLength;

        /// <summary>
        /// Free-camera autofocus tuning, read every frame by UpdateFreecamAutofocus and
        /// FindFocusSubject.
        /// </summary>
        private ConfigEntry<float> freecamAutofocusRange;
        private ConfigEntry<bool> freecamPreferCharacters;
        private ConfigEntry<float> freecamSharpZone;
        private ConfigEntry<float> freecamFocusPullTime;
        private ConfigEntry<float> freecamFarPullTime;
        private ConfigEntry<float> freecamLostSubjectDelay;
        private ConfigEntry<float> freecamFarFocusDistance;
        private ConfigEntry<float> freecamFarFocusAperture;

        /// <summary>
        /// Update shows the letterbox canvas only while Director Mode is on and this is set.
        /// </summary>
        private ConfigEntry<bool> enableLetterboxing;

        /// <summary>
        /// When turned off, an action-cam shot already in progress is cut away from on the next
        /// Update.
        /// </summary>
        private ConfigEntry<bool> enableCombatActionCam;

        /// <summary>
        /// Shake intensity is in degrees; speed scales the time fed into the Perlin noise in
        /// LateUpdate.
        /// </summary>
        private ConfigEntry<bool> enableCameraShake;
        private ConfigEntry<float> shakeIntensity, shakeSpeed;

        /// <summary>
        /// When set, the Stopwatch timings reported through LogStep are written to the log; when
        /// not, those stopwatches are null and LogStep returns at once.
        /// </summary>
        private ConfigEntry<bool> logLoadTiming;

        // State

        public Transform CinemaCameraTrans;
        /// <summary>
        /// The cinematic camera: a clone of m_sourceCamera made by BuildCinematicCamera on first
        /// use and parented under this plugin. It is destroyed and set back to null on a
        /// single-mode scene load, then rebuilt on demand.
        /// </summary>
        private Camera m_camera;
        /// <summary>
        /// Main camera captured by the last successful InitCamera; it serves only as the template
        /// for the clone and is never moved by this code.
        /// </summary>
        private Camera m_sourceCamera;
        /// <summary>
        /// Post-process layer of the clone; UpdatePostProcessing rewrites its anti-aliasing mode
        /// each frame.
        /// </summary>
        private PostProcessLayer m_ppLayer;
        /// <summary>
        /// True while the clone is the active view, in free camera, director shots and aim-teleport
        /// casts alike.
        /// </summary>
        private bool m_active = false;
        /// <summary>
        /// Transform followed by ApplyFollow and its position at the previous follow step; the
        /// difference between the two is the displacement used for position following.
        /// </summary>
        private Transform m_targetTrans;
        private Vector3 m_targetLastPos;
        /// <summary>
        /// Smoothed free-camera velocity in local space, eased toward the key input in Movement.
        /// </summary>
        private Vector3 m_currentMovement = Vector3.zero;
        /// <summary>
        /// Smoothed mouse delta, eased toward the raw input in Look so rotation carries some
        /// inertia.
        /// </summary>
        private Vector2 m_rotInput = Vector2.zero;
        private VideoCamState m_state = VideoCamState.FOLLOW_ROT;

        private bool m_keyboardDisabled = false; // true only if we actually called CaptureKeyboardFromPlayer

        /// <summary>
        /// Character controlled by local player 0; looked up every frame in Update until found, and
        /// cleared on each scene load.
        /// </summary>
        private Character m_localPlayer;
        /// <summary>
        /// Character the camera frames. It equals m_localPlayer unless spectating, and falls back
        /// to m_localPlayer when it is lost, when the camera is turned off and on respawn.
        /// </summary>
        private Character m_cameraTarget;
        /// <summary>
        /// Dead state from the previous Update, so a change from dead to alive can hand the camera
        /// back to the local player.
        /// </summary>
        private bool m_wasDead = false;
        /// <summary>
        /// While frozen the camera takes no mouse or keyboard input in LateUpdate and only follows
        /// its target; director shots and aim-teleport casts set it, SetCameraActive clears it.
        /// </summary>
        private bool m_isFrozen = false;

        private bool m_cameraReady = false; // true once InitCamera has successfully hooked the main camera
        private bool m_initPending = false; // true while a retry is already scheduled, so we don't stack them
        private float m_nextInitAttempt = 0f; // earliest realtime for the next Update-loop retry attempt
        /// <summary>
        /// Main camera's post-process layer and the anti-aliasing mode it had before any override,
        /// restored whenever the AA setting is None, the bypass is on, or the plugin is destroyed.
        /// </summary>
        private PostProcessLayer m_mainPpLayer;
        private PostProcessLayer.Antialiasing m_mainOriginalAA;

        /// <summary>
        /// Free-camera speed in units per second (changed by the scroll wheel, never below 0), the
        /// mouse multiplier, and how much yaw input rolls the camera in Look.
        /// </summary>
        private float m_speed = 10f, m_mouseSens = 50f, m_rotationZ = 1f;
        /// <summary>
        /// Aim point above the target's transform position, used when facing the target in
        /// ApplyFollow and at the start of a director shot.
        /// </summary>
        private Vector3 m_lookAtOffset = new Vector3(0, 1.5f, 0f);
        /// <summary>
        /// Main camera field of view captured in InitCamera; restored when leaving the camera and
        /// used for director shots when dynamic FOV is off.
        /// </summary>
        private float m_originalFov = 50f;
        /// <summary>
        /// Player index owning mouse and keyboard, taken from ControlsInput when the camera is
        /// turned on. -1 means none was taken, and then every keyboard handoff helper does nothing.
        /// </summary>
        private int m_previousMouseOwner = -1;

        /// <summary>
        /// True from the aim-teleport key press until its release, during which PrepareCamCast runs
        /// every Update.
        /// </summary>
        private bool isCasting = false;
        /// <summary>
        /// Cyan sphere marking the aim point while casting; created on demand and destroyed on
        /// release or scene load.
        /// </summary>
        private GameObject m_indicatorObj;

        /// <summary>
        /// Golden pointer cube built on first use by UpdateHeadingIndicator and kept across scenes.
        /// </summary>
        private GameObject m_headingIndicator;

        /// <summary>
        /// Director Mode flag and its two timers: time since the last cut, and how long the target
        /// has been hidden or off-screen without a break.
        /// </summary>
        private bool m_isDirectorActive = false;
        private float m_directorTimer = 0f;
        private float m_occlusionTimer = 0f;

        /// <summary>
        /// Time since the locked enemy was lost during an action-cam shot; after
        /// ActionCamExitCooldown seconds Update cuts to a regular shot.
        /// </summary>
        private float m_actionCamExitTimer = 0f;
        private const float ActionCamExitCooldown = 2f;

        /// <summary>
        /// Shake rotation applied at the end of the previous LateUpdate; it is undone first thing
        /// in the next one, so shake never builds up in the real camera orientation.
        /// </summary>
        private Quaternion m_lastShake = Quaternion.identity;
        /// <summary>
        /// Local player position at the previous LateUpdate, used to estimate the player's speed
        /// for heading sync.
        /// </summary>
        private Vector3 m_lastPlayerPos = Vector3.zero;
        /// <summary>
        /// Set at each cut and whenever the player moves; heading sync runs only while it is set.
        /// </summary>
        private bool m_needsHeadingSync = false;

        /// <summary>
        /// After Esc in Director Mode, Update watches this window for the cursor to unlock, as when
        /// a menu opens, before leaving the camera.
        /// </summary>
        private float m_escPauseCheckTimer = 0f;
        private const float EscPauseCheckWindow = 0.5f;

        private GameObject m_letterboxCanvas;

        /// <summary>
        /// Set by OnSceneLoaded if Director Mode was on; Update consumes it once the new scene has
        /// a hooked camera and a target.
        /// </summary>
        private bool m_pendingDirectorRestore = false;
        /// <summary>
        /// Random multiplier drawn at each cut between 0.4 and 2.2, so successive shots zoom
        /// differently for the same distance.
        /// </summary>
        private float m_currentCutZoomFactor = 1.0f;

        /// <summary>
        /// Current shot type and per-shot motion state: the chase offset from the target, and the
        /// slider's fixed direction, speed and eased velocity.
        /// </summary>
        private DirectorShotType m_currentShotType = DirectorShotType.LockedStatic;
        private Vector3 m_chaseWorldOffset;
        private Vector3 m_chaseCurrentVel;
        private Vector3 m_sliderDirection;
        private float m_sliderSpeed;
        private Vector3 m_sliderCurrentVel;

        /// <summary>
        /// Rebuilt from all non-AI characters on every spectate key press.
        /// </summary>
        private List<Character> m_activePlayers = new List<Character>();

        /// <summary>
        /// m_hudManuallyHidden is the user's toggle, m_isUiGloballyHidden mirrors what SetUIVisible
        /// last applied, and m_hiddenCanvases lists the canvases it disabled, so only those are
        /// re-enabled.
        /// </summary>
        private bool m_hudManuallyHidden = false;
        private bool m_isUiGloballyHidden = false;
        private Canvas[] m_hiddenCanvases;

        /// <summary>
        /// Sampled in LateUpdate and read by the Esc handling in Update, so a press is judged by
        /// the lock state at the end of the previous frame.
        /// </summary>
        private bool m_cursorWasLockedLastFrame = true;

        /// <summary>
        /// Global volume, its runtime profile and the effect settings added to it in InitCamera;
        /// all stay null until the first successful InitCamera.
        /// </summary>
        private GameObject m_globalVolumeObj;
        private PostProcessProfile m_profile;
        private DepthOfField m_dof;
        private Bloom m_bloom;
        private ColorGrading m_colorGrading;
        private Vignette m_vignette;
        private ChromaticAberration m_chromatic;
        private Grain m_grain;
        private AmbientOcclusion m_ao;
        private ScreenSpaceReflections m_ssr;

        /// <summary>
        /// HasCamera means the clone exists; CanActivateCamera also accepts a hooked source camera,
        /// since the clone can then be built on demand.
        /// </summary>
        private bool HasCamera => m_camera != null && CinemaCameraTrans != null;
        private bool CanActivateCamera => HasCamera || m_sourceCamera != null;

        /// <summary>
        /// Autofocus tuning. Subject radius, ring span and stickiness are in viewport units (0 to 1
        /// across the screen); scan interval and retarget delay are seconds; sphere radius is in
        /// world units.
        /// </summary>
        private const float AfSubjectRadius = 0.28f;
        private const float AfSubjectScanInterval = 0.1f;
        private const float AfSubjectStickiness = 0.08f;
        private const float AfSphereRadius = 0.25f;
        private const float AfRingSpan = 0.08f;
        /// <summary>
        /// Two depths count as the same surface when the absolute log of their ratio is under 0.15,
        /// within about 16 percent: 10 m and 11 m match (log 1.1 is about 0.095), 10 m and 20 m do
        /// not.
        /// </summary>
        private const float AfSameSurface = 0.15f;
        private const float AfRetargetDelay = 0.12f;
        /// <summary>
        /// Circle of confusion in millimetres, used with the focal length in millimetres in the
        /// sharp-zone aperture calculation.
        /// </summary>
        private const float AfCircleOfConfusion = 0.03f;
        /// <summary>
        /// Autofocus filter state. Focus and aperture are smoothed as natural logs, each with its
        /// own SmoothDamp velocity; m_afSeeded false makes the next UpdateFreecamAutofocus
        /// reinitialise all of it from m_currentFocusDistance and m_currentAperture.
        /// </summary>
        private bool m_afSeeded;
        private float m_afLogFocus;
        private float m_afLogFocusVel;
        private float m_afLogAperture;
        private float m_afLogApertureVel;
        private float m_afTarget = 5f;
        private float m_afNoSubjectTimer;
        private Character m_afSubject;
        private float m_afScanTimer;
        private bool m_afHasTarget;
        private float m_afJumpDepth;
        private float m_afJumpTimer;
        /// <summary>
        /// Last focus distance and aperture written to the depth-of-field settings, shared by the
        /// director and normal-play focus path and the autofocus, so switching modes continues from
        /// the same values.
        /// </summary>
        private float m_currentFocusDistance = 5f;
        private float m_currentAperture = 2f;

        //  Config section names
        private const string S_Presets = "01. Presets & Quick Toggles";
        /// <summary>
        /// Section and key strings are the identity of each entry in the .cfg file; renaming one
        /// without a matching ConfigRenames entry orphans users' saved values and puts the setting
        /// back at its default.
        /// </summary>
        private const string S_Keys    = "02. Hotkeys";
        private const string S_Free    = "03. Free Camera";
        private const string S_Dir     = "04. Director Mode";
        private const string S_DirTune = "05. Director Mode: Fine Tuning";
        private const string S_Dof     = "06. Visuals: Depth of Field";
        private const string S_Color   = "07. Visuals: Color Grading";
        private const string S_Lens    = "08. Visuals: Lens Effects";
        private const string S_Quality = "09. Visuals: Quality";
        private const string S_Debug   = "10. Debug";

        //  Section names of the previous config layout
        private const string O_Preset  = "00. Preset Manager";
        /// <summary>
        /// Sections of the earlier layout, referenced only from ConfigRenames so their saved values
        /// can be found among the orphaned entries.
        /// </summary>
        private const string O_PPMaster = "01. Post-Processing: Master";
        private const string O_DofN    = "01. Post-Processing: Normal Play DoF";
        private const string O_CG      = "02. Post-Processing: Color Grading";
        private const string O_Bloom   = "03. Post-Processing: Bloom";
        private const string O_Vig     = "04. Post-Processing: Vignette";
        private const string O_Chrom   = "05. Post-Processing: Chromatic Aberration";
        private const string O_Grain   = "06. Post-Processing: Film Grain";
        private const string O_AO      = "07. Post-Processing: AO, Reflections & AA";
        private const string O_Keys    = "08. Hotkeys";
        private const string O_Rules   = "09. Cinematic Mode: Rules & Behavior";
        private const string O_Frame   = "10. Cinematic Mode: Framing & Zoom";
        private const string O_Weights = "11. Cinematic Mode: Shot Weights";
        private const string O_DofC    = "12. Cinematic Mode: Depth of Field";
        private const string O_Extras  = "13. Cinematic Mode: Extras";
        private const string O_Debug   = "14. Debug";

        //  Config migration
        // Settings saved under an older section/key name are carried over once to the current
        // name (see ConfigRenames). Never reuse a retired name, even for an unrelated setting.

        private bool m_presetApplying = false;

        /// <summary>
        /// With this false, OnSceneLoaded resets the camera for additive loads as well as single
        /// loads.
        /// </summary>
        private static readonly bool IgnoreAdditiveSceneLoads = false;

        /// <summary>
        /// Written into every saved preset. A loaded file without a presetVersion field keeps the 0
        /// set by LoadPresetFromJSON, which UpgradePreset then stamps over.
        /// </summary>
        private const int CurrentPresetVersion = 1;

        /// <summary>
        /// Serialized with JsonUtility, so only public fields are written and the field names are
        /// the JSON keys; renaming a field makes old preset files leave that setting at its current
        /// value. Enums are stored as their integer values.
        /// </summary>
        [Serializable]
        public class PresetData
        {
            /// <summary>
            /// Each field mirrors one config entry; BuildPresetFromCurrent and ApplyPreset must
            /// list the same set, and a field missing from either is never saved or never loaded.
            /// </summary>
            public int presetVersion;
            public bool globalBypass;
            public bool dofNormEnabled; public float dofNormAp, dofNormFocal, dofNormOffset;
            public bool cgEnabled; public float cgTemp, cgTint, cgExposure, cgSat, cgContrast;
            public bool bloomEnabled; public float bloomInt, bloomThresh;
            public bool vigEnabled; public float vigInt, vigSmooth;
            public bool chromEnabled; public float chromInt;
            public bool grainEnabled; public float grainInt, grainSize;
            public bool aoEnabled; public float aoInt;
            public bool ssrEnabled; public int ssrQual;
            public int aaMode;
            public float dirSwitchTime, occlCutTime, gimbalSmooth, trackSpeed;
            public bool dirDynFOV, hideHudCine;
            public bool syncHead;
            public float headingIndSize;
            public float dirMinH, dirMaxH, dirMinDistP, dirMaxDistP, dirMinF, dirMaxF, dirZoomAgg;
            public int wStatic, wTripod, wChase, wSlider;
            public bool dofDirEnabled; public float dofDirAp, dofDirFocal;
            public bool dirLetterbox, dirActionCam, dirShake; public float shakeInt, shakeSpd;
            public bool hideHudFree;
            public float fcRange, fcPullTime, fcFarPullTime, fcLostDelay, fcFarDist, fcFarAp;
            public bool fcPreferChars; public float fcSharpZone;
        }

        //  Unity

        private void Awake()
        {
            // Automatic saving is switched off while migrating and binding, so the many Bind calls
            // and the migrated values reach disk in a single Config.Save, and the flag is restored
            // even if binding throws.
            bool previousSaveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Migration has to come first: it writes old values into the orphaned-entry table
                // under the new names, and BepInEx's Bind takes an orphaned value for a newly
                // bound key in place of the default. Validation then checks the renames against
                // what was bound.
                ApplyConfigMigrations();
                BindAllSettings();
                ValidateConfigMigrations();
            }
            finally
            {
                Config.SaveOnConfigSet = previousSaveOnSet;
            }
            // One explicit save writes migrated values under their new keys; orphaned entries
            // removed during migration are not written back.
            Config.Save();
            // Selecting a preset name loads it; switching back to None loads nothing and leaves
            // the current values in place.
            presetDropdown.SettingChanged += (sender, args) =>
            {
                if (presetDropdown.Value != "None")
                    LoadPresetFromJSON(presetDropdown.Value);
            };

            // Unsubscribed in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Each Bind call takes the next, lower Order value, so moving a line here moves the
        /// setting in the panel. Keys and sections must stay in step with ConfigRenames.
        /// </summary>
        private void BindAllSettings()
        {
            // Drawn by DrawPresetList as one button per preset file in place of a text field.
            presetDropdown              = Bind(S_Presets, "Load Preset",  "None", "Click a preset to apply it instantly. 'None' leaves your settings as they are. Click the highlighted one again to re-apply it.", customDrawer: DrawPresetList);
            presetSaveName              = Bind(S_Presets, "Save Preset As", "MyNewPreset", "Name of the file to save.");
            savePresetBtn               = Bind(S_Presets, "Save Now", false, "Tick this box to export your current settings to a preset file.");
            presetStatus                = Bind(S_Presets, "Status", "Idle", "Shows the result of your last save/load action.");
            globalPPBypass              = Bind(S_Presets, "Disable All Visual Overrides", false, "Completely disables every visual effect from this mod and leaves the game's default visuals untouched.");

            // Defaults mostly pair a key with LeftAlt as a modifier; IsDown reports the press only
            // while the modifiers are held.
            toggleCamKey                = Bind(S_Keys, "Toggle Free Camera", new KeyboardShortcut(KeyCode.BackQuote, KeyCode.LeftAlt), "Enter or leave the free camera.");
            autoCinematicKey            = Bind(S_Keys, "Toggle Director Mode", new KeyboardShortcut(KeyCode.X, KeyCode.LeftAlt), "Enter or leave Director Mode.");
            forceCutKey                 = Bind(S_Keys, "Force Director Cut", new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt), "Immediately cut to a new director shot.");
            toggleHudKey                = Bind(S_Keys, "Toggle HUD", new KeyboardShortcut(KeyCode.F10), "Show or hide the game's HUD.");
            spectateNextKey             = Bind(S_Keys, "Spectate Next Player", new KeyboardShortcut(KeyCode.RightBracket, KeyCode.LeftAlt), "Switches the camera to the next player (works while alive or dead).");
            spectatePrevKey             = Bind(S_Keys, "Spectate Previous Player", new KeyboardShortcut(KeyCode.LeftBracket, KeyCode.LeftAlt), "Switches the camera to the previous player (works while alive or dead).");
            // KeyboardShortcut.Empty leaves the action unbound until the user assigns a key.
            aimTeleportKey              = Bind(S_Keys, "Aim Teleport", KeyboardShortcut.Empty, "Hold to aim, release to place the camera where you're pointing. Unbound by default.");
            freezeCamKey                = Bind(S_Keys, "Freeze Camera", KeyboardShortcut.Empty, "Freezes the free camera in place so you can control your character. Unbound by default.");
            hideHudInFreecam            = Bind(S_Free, "Auto-Hide HUD", true, "Hides the HUD while the free camera is active.");
            freecamAutofocusRange       = Bind(S_Free, "Autofocus Range", 50f, "How far (in metres) the free camera looks for something to focus on. Requires 'Enable DoF in Free/Director Cam' in Visuals: Depth of Field.", Rng(5f, 300f));
            freecamPreferCharacters     = Bind(S_Free, "Focus On Characters", true, "Like a camera's face detection: if a character is near the centre of the frame (and not hidden behind something), focus locks onto them and follows them. Turn off to focus only on whatever is under the crosshair.");
            // UpdateFreecamAutofocus turns this into a minimum f-number; see the worked example
            // there.
            freecamSharpZone            = Bind(S_Free, "Minimum Sharp Zone", 0.2f, "Guarantees the depth of the sharp area is at least this fraction of the focus distance, by stopping the aperture down only as much as needed. 0.2 means a subject 5 m away is sharp from about 4.5 m to 5.5 m. 0 = off (use the raw aperture, razor-thin focus up close).", Rng(0f, 1f));
            freecamFocusPullTime        = Bind(S_Free, "Focus Pull Time", 0.35f, "Seconds taken to shift focus onto a new subject. Higher = slower, softer rack focus.", Rng(0.05f, 3f));
            freecamFarPullTime          = Bind(S_Free, "Far Focus Pull Time", 1.5f, "Seconds taken to ease out to far focus when nothing is in range. Higher = gentler.", Rng(0.1f, 6f));
            // Compared with m_afNoSubjectTimer: focus holds on the last target until this many
            // seconds pass with nothing sampled.
            freecamLostSubjectDelay     = Bind(S_Free, "Lost Subject Delay", 0.5f, "How long focus holds on the last subject after it leaves the autofocus area, before easing out to far focus. Stops focus from flickering when something briefly drops out of view.", Rng(0f, 3f), advanced: true);
            freecamFarFocusDistance     = Bind(S_Free, "Far Focus Distance", 150f, "When nothing is within Autofocus Range, focus is set this far away (like focusing at infinity).", Rng(20f, 1000f), advanced: true);
            freecamFarFocusAperture     = Bind(S_Free, "Far Focus Aperture", 32f, "Aperture used when nothing is in range. Higher f-number = sharper background. 32 keeps everything in focus.", Rng(1f, 32f), advanced: true);

            // Checked every Update while Director Mode is on; see the lock-on handling there.
            enableCombatActionCam       = Bind(S_Dir, "Combat Action Cam", true, "Switches to a playable over-the-shoulder camera when you're locked onto an enemy.");
            directorSwitchTime          = Bind(S_Dir, "Auto-Switch Time", 10f, "Seconds between automatic camera cuts.", Rng(2f, 30f));
            directorDynamicFOV          = Bind(S_Dir, "Dynamic FOV", true, "Zooms in and out depending on how far the camera is from the character.");
            enableLetterboxing          = Bind(S_Dir, "Letterboxing (2.35:1)", false, "Adds cinematic black bars to the top and bottom of the screen during Director Mode.");
            enableCameraShake           = Bind(S_Dir, "Handheld Shake", false, "Adds subtle procedural shake for a documentary feel. Tune it under Fine Tuning.");
            hideHudInCinematic          = Bind(S_Dir, "Hide HUD", false, "Hides the HUD while Director Mode is active.");
            syncCharacterHeading        = Bind(S_Dir, "Sync Movement to Screen", true, "Aligns character movement inputs with the cinematic camera view when you stand still.");
            // Values of 0.01 or less hide the pointer entirely.
            headingIndicatorSize        = Bind(S_Dir, "Heading Indicator Size", 1f, "Draws a subtle golden pointer in front of you. Set to 0 to disable, or increase to make it larger.", Rng(0f, 3f));

            // Compared with m_occlusionTimer using a strict greater-than, so the target must stay
            // hidden slightly longer than this value.
            occlusionCutTime            = Bind(S_DirTune, "Occlusion Cut Timer", 0.3f, "Seconds the character can be blocked or off-screen before the camera cuts.", Rng(0.1f, 5f));
            gimbalSmoothing             = Bind(S_DirTune, "Gimbal Rotation Smoothing", 3f, "Lower = heavier/slower camera rotation.", Rng(0.5f, 15f), advanced: true);
            trackingSpeed               = Bind(S_DirTune, "Chase Tracking Speed", 3f, "How fast the chase camera catches up with the character.", Rng(0.5f, 15f), advanced: true);
            shakeIntensity              = Bind(S_DirTune, "Shake Intensity", 0.2f, "Strength, in degrees, of the handheld shake when Handheld Shake is on.", Rng(0.1f, 3f));
            shakeSpeed                  = Bind(S_DirTune, "Shake Speed", 1.5f, "How fast the handheld shake oscillates.", Rng(0.1f, 5f));

            // PickSpawnPosition adds this height directly to the target's transform position, as
            // the y of the spawn offset.
            dirMinHeight                = Bind(S_DirTune, "Min Spawn Height", 0.5f, "Lowest a random spawn can be placed, relative to your chest.", Rng(-2f, 10f), advanced: true);
            dirMaxHeight                = Bind(S_DirTune, "Max Spawn Height", 8f, "Highest a random spawn can be placed, relative to your chest.", Rng(0f, 15f), advanced: true);
            dirMinDistPlace             = Bind(S_DirTune, "Min Spawn Radius", 5f, "Closest a random spawn can be placed to your character.", Rng(2f, 25f), advanced: true);
            dirMaxDistPlace             = Bind(S_DirTune, "Max Spawn Radius", 20f, "Farthest a random spawn can be placed from your character.", Rng(5f, 40f), advanced: true);
            // ComputeDirectorFov starts from the wider limit and narrows with distance, clamped
            // between these two.
            dirMinFov                   = Bind(S_DirTune, "Min FOV (Tightest Zoom)", 25f, "Narrowest field of view the director can use, in degrees. Narrower = more zoomed in.", Rng(5f, 60f));
            dirMaxFov                   = Bind(S_DirTune, "Max FOV (Widest Zoom)", 75f, "Widest field of view the director can use, in degrees. Wider = more zoomed out.", Rng(40f, 120f));
            dirZoomAggression           = Bind(S_DirTune, "Zoom Aggression", 1f, "How strongly distance from the subject drives the zoom. Higher = zooms in/out more for a given distance.", Rng(0.1f, 5f));

            // Range 0 to 100 each; a weight of 0 removes that band from the draw.
            weightStatic                = Bind(S_DirTune, "Shot Weight: Locked Static", 25, "0 = Disabled. Higher number = appears more often.", new AcceptableValueRange<int>(0, 100));
            weightTripod                = Bind(S_DirTune, "Shot Weight: Tripod Pan", 25, "0 = Disabled. Higher number = appears more often.", new AcceptableValueRange<int>(0, 100));
            weightChase                 = Bind(S_DirTune, "Shot Weight: Chase Cam", 25, "0 = Disabled. Higher number = appears more often.", new AcceptableValueRange<int>(0, 100));
            weightSlider                = Bind(S_DirTune, "Shot Weight: Slider Track", 25, "0 = Disabled. Higher number = appears more often.", new AcceptableValueRange<int>(0, 100));

            enableDofNormalPlay         = Bind(S_Dof, "Enable DoF in Normal Play", false, "Background blur while playing normally.");
            // UpdatePostProcessing copies these into the depth-of-field settings on every frame
            // the matching mode is active.
            dofNormalAperture           = Bind(S_Dof, "Normal Play Aperture", 4f, "Lower = more blur.", Rng(0.1f, 16f));
            dofNormalFocalLength        = Bind(S_Dof, "Normal Play Focal Length", 35f, "", Rng(10f, 150f));
            dofNormalOffset             = Bind(S_Dof, "Normal Play Focus Offset", 0f, "Nudge the focal plane forward/backward if your character is slightly blurry.", Rng(-3f, 3f), advanced: true);
            enableDofDirector           = Bind(S_Dof, "Enable DoF in Free/Director Cam", true, "Background blur and autofocus while the free camera or Director Mode is active.");
            dofCineAperture             = Bind(S_Dof, "Free/Director Cam Aperture", 2f, "Lower = more blur.", Rng(0.1f, 16f));
            dofCineFocalLength          = Bind(S_Dof, "Free/Director Cam Focal Length", 50f, "", Rng(10f, 150f));

            enableColorGrading          = Bind(S_Color, "Enable Color Grading", false, "");
            cgTemperature               = Bind(S_Color, "Temperature", 0f, "-100 (Blue) to 100 (Orange)", Rng(-100f, 100f));
            cgTint                      = Bind(S_Color, "Tint", 0f, "-100 (Green) to 100 (Magenta)", Rng(-100f, 100f));
            cgPostExposure              = Bind(S_Color, "Post Exposure", 0f, "EV adjustment", Rng(-5f, 5f));
            cgSaturation                = Bind(S_Color, "Saturation", 0f, "-100 (B&W) to 100 (Vibrant)", Rng(-100f, 100f));
            cgContrast                  = Bind(S_Color, "Contrast", 0f, "-100 (Flat) to 100 (Harsh)", Rng(-100f, 100f));

            enableBloom                 = Bind(S_Lens, "Enable Bloom", false, "");
            bloomIntensity              = Bind(S_Lens, "Bloom Intensity", 1.5f, "", Rng(0f, 10f));
            bloomThreshold              = Bind(S_Lens, "Bloom Threshold", 1f, "Lower = more glow", Rng(0f, 5f));
            enableVignette              = Bind(S_Lens, "Enable Vignette", false, "");
            vignetteIntensity           = Bind(S_Lens, "Vignette Intensity", 0.35f, "", Rng(0f, 1f));
            vignetteSmoothness          = Bind(S_Lens, "Vignette Smoothness", 0.2f, "", Rng(0f, 1f));
            enableChromatic             = Bind(S_Lens, "Enable Chromatic Aberration", false, "");
            chromaticIntensity          = Bind(S_Lens, "Chromatic Intensity", 0.2f, "", Rng(0f, 1f));
            enableGrain                 = Bind(S_Lens, "Enable Film Grain", false, "");
            grainIntensity              = Bind(S_Lens, "Grain Intensity", 0.2f, "", Rng(0f, 1f));
            grainSize                   = Bind(S_Lens, "Grain Size", 1f, "", Rng(0.3f, 3f));

            // Applied to the clone's layer and the main camera's layer alike; None restores the
            // mode read in InitCamera.
            aaMode                      = Bind(S_Quality, "AA Method", PostProcessLayer.Antialiasing.None, "SMAA is sharp, TAA is smooth/cinematic, FXAA is fast. Applies to the free/director camera. In normal play, 'None' leaves the game's own AA untouched; any other choice overrides it.");
            enableAO                    = Bind(S_Quality, "Enable Ambient Occlusion", false, "Adds soft shadows into corners and crevices.");
            aoIntensity                 = Bind(S_Quality, "AO Intensity", 1f, "", Rng(0f, 4f));
            enableSSR                   = Bind(S_Quality, "Enable SSR", false, "High performance impact. Adds real-time wet surface reflections.");
            // Custom is not passed through; UpdatePostProcessing substitutes High for it.
            ssrQuality                  = Bind(S_Quality, "SSR Quality", ScreenSpaceReflectionPreset.Medium, "Higher settings drastically impact framerate. (Note: 'Custom' defaults to High)");

            // Read when each timed operation starts, so turning it on takes effect at the next
            // scene load, camera switch or HUD change.
            logLoadTiming               = Bind(S_Debug, "Log Load Timing", false, "Logs scene loads, camera setup, camera switching and HUD show/hide timings to the BepInEx log, to help track down long loads and freezes.", advanced: true);
        }

        // Old section/key -> current section/key.
        private static readonly ConfigRename[] ConfigRenames = new ConfigRename[]
        {
            new ConfigRename(O_Preset, "1. Load Preset", S_Presets, "Load Preset"),
            new ConfigRename(O_Preset, "2. Save Preset As:", S_Presets, "Save Preset As"),
            new ConfigRename(O_PPMaster, "1. Global Bypass", S_Presets, "Disable All Visual Overrides"),
            new ConfigRename(O_Keys, "1. Toggle Free Camera", S_Keys, "Toggle Free Camera"),
            new ConfigRename(O_Keys, "2. Toggle Director Mode", S_Keys, "Toggle Director Mode"),
            new ConfigRename(O_Keys, "3. Force Director Cut", S_Keys, "Force Director Cut"),
            new ConfigRename(O_Keys, "4. Toggle HUD UI", S_Keys, "Toggle HUD"),
            new ConfigRename(O_Keys, "6. Aim Teleport (Unbound)", S_Keys, "Aim Teleport"),
            new ConfigRename(O_Keys, "7. Freeze Camera (Unbound)", S_Keys, "Freeze Camera"),
            new ConfigRename(O_Keys, "8. Spectate Next Player", S_Keys, "Spectate Next Player"),
            new ConfigRename(O_Keys, "9. Spectate Prev Player", S_Keys, "Spectate Previous Player"),

            new ConfigRename(O_Keys, "5. Auto-Hide HUD in Freecam", S_Free, "Auto-Hide HUD"),
            new ConfigRename(O_Extras, "2. Enable Combat Action Cam", S_Dir, "Combat Action Cam"),
            new ConfigRename(O_Rules, "1. Auto-Switch Time", S_Dir, "Auto-Switch Time"),
            new ConfigRename(O_Rules, "3. Dynamic FOV", S_Dir, "Dynamic FOV"),
            new ConfigRename(O_Extras, "1. Enable 2.35:1 Letterboxing", S_Dir, "Letterboxing (2.35:1)"),
            new ConfigRename(O_Extras, "3. Enable Handheld Shake", S_Dir, "Handheld Shake"),
            new ConfigRename(O_Rules, "6. Hide HUD in Director", S_Dir, "Hide HUD"),
            new ConfigRename(O_Rules, "7. Sync Movement to Screen", S_Dir, "Sync Movement to Screen"),
            new ConfigRename(O_Rules, "8. Heading Indicator Size", S_Dir, "Heading Indicator Size"),

            new ConfigRename(O_Rules, "2. Occlusion Cut Timer", S_DirTune, "Occlusion Cut Timer"),
            new ConfigRename(O_Rules, "4. Gimbal Rotation Smoothing", S_DirTune, "Gimbal Rotation Smoothing"),
            new ConfigRename(O_Rules, "5. Chase Tracking Speed", S_DirTune, "Chase Tracking Speed"),
            new ConfigRename(O_Extras, "4. Shake Intensity", S_DirTune, "Shake Intensity"),
            new ConfigRename(O_Extras, "5. Shake Speed", S_DirTune, "Shake Speed"),

            new ConfigRename(O_Frame, "1. Min Spawn Height", S_DirTune, "Min Spawn Height"),
            new ConfigRename(O_Frame, "2. Max Spawn Height", S_DirTune, "Max Spawn Height"),
            new ConfigRename(O_Frame, "3. Min Spawn Radius", S_DirTune, "Min Spawn Radius"),
            new ConfigRename(O_Frame, "4. Max Spawn Radius", S_DirTune, "Max Spawn Radius"),
            new ConfigRename(O_Frame, "5. Min FOV (Tightest Zoom)", S_DirTune, "Min FOV (Tightest Zoom)"),
            new ConfigRename(O_Frame, "5. Min FOV (Tighest Zoom)", S_DirTune, "Min FOV (Tightest Zoom)"),
            new ConfigRename(O_Frame, "6. Max FOV (Widest Zoom)", S_DirTune, "Max FOV (Widest Zoom)"),
            new ConfigRename(O_Frame, "7. Zoom Aggression", S_DirTune, "Zoom Aggression"),

            new ConfigRename(O_Weights, "1. Locked Static Weight", S_DirTune, "Shot Weight: Locked Static"),
            new ConfigRename(O_Weights, "2. Tripod Pan Weight", S_DirTune, "Shot Weight: Tripod Pan"),
            new ConfigRename(O_Weights, "3. Chase Cam Weight", S_DirTune, "Shot Weight: Chase Cam"),
            new ConfigRename(O_Weights, "4. Slider Track Weight", S_DirTune, "Shot Weight: Slider Track"),

            new ConfigRename(O_DofN, "1. Enable Normal DoF", S_Dof, "Enable DoF in Normal Play"),
            new ConfigRename(O_DofN, "2. Normal Aperture", S_Dof, "Normal Play Aperture"),
            new ConfigRename(O_DofN, "3. Normal Focal Length", S_Dof, "Normal Play Focal Length"),
            new ConfigRename(O_DofN, "4. Focus Plane Offset", S_Dof, "Normal Play Focus Offset"),
            new ConfigRename(O_DofC, "1. Enable Cinematic DoF", S_Dof, "Enable DoF in Free/Director Cam"),
            new ConfigRename(O_DofC, "2. Cinematic Aperture", S_Dof, "Free/Director Cam Aperture"),
            new ConfigRename(O_DofC, "3. Cinematic Focal Length", S_Dof, "Free/Director Cam Focal Length"),

            new ConfigRename(O_CG, "1. Enable Color Grading", S_Color, "Enable Color Grading"),
            new ConfigRename(O_CG, "2. Temperature", S_Color, "Temperature"),
            new ConfigRename(O_CG, "3. Tint", S_Color, "Tint"),
            new ConfigRename(O_CG, "4. Post Exposure", S_Color, "Post Exposure"),
            new ConfigRename(O_CG, "5. Saturation", S_Color, "Saturation"),
            new ConfigRename(O_CG, "6. Contrast", S_Color, "Contrast"),

            new ConfigRename(O_Bloom, "1. Enable Bloom", S_Lens, "Enable Bloom"),
            new ConfigRename(O_Bloom, "2. Bloom Intensity", S_Lens, "Bloom Intensity"),
            new ConfigRename(O_Bloom, "3. Bloom Threshold", S_Lens, "Bloom Threshold"),
            new ConfigRename(O_Vig, "1. Enable Vignette", S_Lens, "Enable Vignette"),
            new ConfigRename(O_Vig, "2. Vignette Intensity", S_Lens, "Vignette Intensity"),
            new ConfigRename(O_Vig, "3. Vignette Smoothness", S_Lens, "Vignette Smoothness"),
            new ConfigRename(O_Chrom, "1. Enable Chromatic Aberration", S_Lens, "Enable Chromatic Aberration"),
            new ConfigRename(O_Chrom, "2. Chromatic Intensity", S_Lens, "Chromatic Intensity"),
            new ConfigRename(O_Grain, "1. Enable Film Grain", S_Lens, "Enable Film Grain"),
            new ConfigRename(O_Grain, "2. Grain Intensity", S_Lens, "Grain Intensity"),
            new ConfigRename(O_Grain, "3. Grain Size", S_Lens, "Grain Size"),

            new ConfigRename(O_AO, "1. Enable Ambient Occlusion", S_Quality, "Enable Ambient Occlusion"),
            new ConfigRename(O_AO, "2. AO Intensity", S_Quality, "AO Intensity"),
            new ConfigRename(O_AO, "3. Enable SSR", S_Quality, "Enable SSR"),
            new ConfigRename(O_AO, "4. SSR Quality", S_Quality, "SSR Quality"),
            new ConfigRename(O_AO, "5. AA Method", S_Quality, "AA Method"),

            new ConfigRename(O_Debug, "1. Log Load Timing", S_Debug, "Log Load Timing"),
        };

        //  Config migrations

        // Entries in the config file that no setting is bound to. Read through reflection;
        // returns null if that isn't possible.
        private Dictionary<ConfigDefinition, string> GetOrphanedEntries()
        {
            // Looks up the OrphanedEntries property by name whether public or not; any reflection
            // failure is logged and treated the same as a missing property.
            try
            {
                PropertyInfo prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop == null)
                    return null;
                // The as-cast yields null if the property exists with a different type, which
                // callers treat as migration not being possible.
                return prop.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Cinecam] Could not read orphaned config entries, old settings will not be migrated: {ex.Message}");
                return null;
            }
        }

        // Carries overrides the user already had over to the new section and key names, using the
        // raw strings from the orphaned entries. Nothing is deleted: retired entries go away on
        // their own the next time the config is saved.
        private void ApplyConfigMigrations()
        {
            // The returned dictionary is the same table BepInEx consults during Bind, so entries
            // added or removed here change what binding sees.
            Dictionary<ConfigDefinition, string> orphans = GetOrphanedEntries();
            if (orphans == null)
            {
                // When the table can't be read, whether a migration is needed is unknown, so the
                // file is backed up anyway and no values are carried over.
                BackupConfigBeforeMigration();
                return;
            }

            if (orphans.Count == 0)
                return; // Fresh install. Nothing to migrate or back up, the file doesn't exist yet.

            int migrated = 0;
            bool backedUp = false;
            // Renames run in array order. Where two old names map to the same new key, as the two
            // spellings of the Min FOV key do, the first one found supplies the value and the
            // later one sees the target already present and is only discarded.
            foreach (ConfigRename rename in ConfigRenames)
            {
                if (!orphans.TryGetValue(rename.From, out string rawValue))
                    continue;
                if (!backedUp)
                {
                    BackupConfigBeforeMigration(); // Only once a migration is actually needed.
                    backedUp = true;
                }
                // Removed before the duplicate check, so an old entry is dropped from the table,
                // and not saved again, even when its value goes unused.
                orphans.Remove(rename.From);
                if (orphans.ContainsKey(rename.To))
                    continue; // User already has both layouts around; the old one is only a leftover.

                try
                {
                    // An optional Convert rewrites the raw string for a setting whose format
                    // changed; if it throws, the warning is logged and the old value is lost,
                    // since it was already removed.
                    orphans[rename.To] = rename.Convert != null ? rename.Convert(rawValue) : rawValue;
                    migrated++;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[Cinecam] Could not convert old value '{rawValue}' for '{rename.From.Section}/{rename.From.Key}': {ex.Message}");
                }
            }

            // Only successful conversions are counted; renames skipped because the target already
            // existed add nothing.
            if (migrated > 0)
                Logger.LogInfo($"[Cinecam] Migrated {migrated} setting(s) from an older config layout.");
        }

        // Copies the mod's own .cfg aside before a migration rewrites it. The copy is named
        // after the current plugin version, and never overwrites an existing backup.
        private void BackupConfigBeforeMigration()
        {
            try
            {
                string cfgPath = Config.ConfigFilePath;
                // Example: a config at X.cfg with plugin version 1.24.0 is copied to
                // X.cfg.before-1.24.0.bak.
                string backupPath = cfgPath + ".before-" + Info.Metadata.Version?.ToString() + ".bak";
                // No file means nothing to keep; an existing backup for this version is never
                // overwritten, so the first pre-migration copy survives.
                if (!File.Exists(cfgPath) || File.Exists(backupPath))
                    return;
                File.Copy(cfgPath, backupPath);
                Logger.LogInfo($"[Cinecam] Backed up your old config to {backupPath}");
            }
            catch (Exception ex)
            {
                // A failed backup is only logged; the migration in ApplyConfigMigrations still
                // goes ahead.
                Logger.LogWarning($"[Cinecam] Could not back up old config: {ex.Message}");
            }
        }

        // Warns about retired names that are bound again, and about renames whose target
        // isn't bound at all.
        private void ValidateConfigMigrations()
        {
            // Runs after BindAllSettings, so Config.ContainsKey tells exactly which keys are
            // bound.
            foreach (ConfigRename rename in ConfigRenames)
            {
                // Warns when a retired key is bound; migration has already removed its orphaned
                // value by this point, so the rebound setting starts from its default.
                if (Config.ContainsKey(rename.From))
                {
                    Logger.LogWarning($"[Cinecam] Config migration: retired name '{rename.From.Section}/{rename.From.Key}' is bound again. Never reuse retired names.");
                }
                // A rename whose target is itself the source of another rename is a middle step of
                // a chain and is not expected to be bound, so it is exempt from the warning below.
                bool targetWillNotExist = true;
                foreach (ConfigRename other in ConfigRenames)
                    if (other.From.Equals(rename.To)) { targetWillNotExist = false; break; }
                if (targetWillNotExist && !Config.ContainsKey(rename.To))
                    Logger.LogWarning($"[Cinecam] Config migration: '{rename.From.Section}/{rename.From.Key}' -> '{rename.To.Section}/{rename.To.Key}' but nothing is bound there (typo, or setting removed?).");
            }
        }

        // Single choke point for binding config entries. Each entry gets a descending Order,
        // so the settings panel lists them in the order they are bound here.

        private int m_cfgOrder = 10000;

        /// <summary>
        /// Wraps Config.Bind so every entry gets the same attribute shape; accept may be a range
        /// such as Rng builds, and customDrawer replaces the panel's default editor for that entry.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueBase accept = null, bool advanced = false, Action<ConfigEntryBase> customDrawer = null)
        {
            // Order is post-decremented, so the first entry bound gets 10000, the next 9999, and
            // so on.
            ConfigurationManagerAttributes attrs = new ConfigurationManagerAttributes
            {
                IsAdvanced = advanced, Order = m_cfgOrder--, CustomDrawer = customDrawer
            };
            // A null description is replaced by an empty string.
            return Config.Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? string.Empty, accept, attrs));
        }

        /// <summary>
        /// Shorthand for a float range; BepInEx clamps values set on the entry to it.
        /// </summary>
        private static AcceptableValueRange<float> Rng(float min, float max) => new AcceptableValueRange<float>(min, max);

        /// <summary>
        /// InitCamera can return without hooking anything when no main camera exists yet; Update
        /// then retries it once a second.
        /// </summary>
        private void Start()
        {
            InitCamera();
            // CreateLetterboxUI destroys any canvas built earlier, so exactly one letterbox object
            // remains.
            CreateLetterboxUI();
            Instance = this;
        }

        //  Raycasts (alloc-free)

        private static readonly RaycastHit[] s_hitBuffer = new RaycastHit[128];

        /// <summary>
        /// Cached preset names and the realtime they were read; -100 makes the first request read
        /// the folder.
        /// </summary>
        private string[] m_presetNames;
        private float m_presetNamesTime = -100f;

        // Nearest hit that doesn't belong to a character - otherwise every look-at ray and
        // sphere cast would hit the spectated player and the camera could never aim past them.
        private static bool PickNearestWorldHit(int count, out RaycastHit result)
        {
            // NonAlloc queries return hits in no particular order, so the whole filled part of the
            // buffer is scanned for the smallest distance.
            result = default(RaycastHit);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = s_hitBuffer[i];
                // Any collider under a Character, child colliders included, is skipped, as are
                // null colliders.
                if (h.collider == null || h.collider.GetComponentInParent<Character>() != null)
                    continue;
                if (h.distance < nearest)
                {
                    nearest = h.distance;
                    result = h;
                    found = true;
                }
            }
            return found;
        }

        // Like Physics.Raycast(from, to): returns the nearest non-character hit between the
        // two points. Finds everything between once, takes the nearest non-character hit.
        private static bool TryRaycastWorld(Vector3 from, Vector3 to, out RaycastHit result)
        {
            result = default(RaycastHit);
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Points less than a millimetre apart count as no hit, which also avoids dividing by a
            // near-zero length.
            if (length < 0.001f)
                return false;
            Vector3 dir = delta / length;
            // At most 128 hits fit in the shared static buffer, so a result must be read before
            // the next cast; trigger colliders are ignored and the fixed layer mask is passed as
            // given.
            int count = Physics.RaycastNonAlloc(from, dir, s_hitBuffer, length, -5, QueryTriggerInteraction.Ignore);
            return PickNearestWorldHit(count, out result);
        }

        // Like Physics.SphereCast: a thick ray, so the camera can't slip through tight gaps
        // between terrain features that a plain ray threads between.
        private static bool TrySphereCastWorld(Vector3 origin, float radius, Vector3 direction, float distance, out RaycastHit result)
        {
            result = default(RaycastHit);
            // A zero distance or zero direction returns no hit without casting.
            if (distance < 0.001f || direction.sqrMagnitude < 0.0001f)
                return false;
            Vector3 dir = direction.normalized;
            // For colliders already overlapping the start sphere, Unity reports distance 0;
            // callers that need a real surface check for that.
            int count = Physics.SphereCastNonAlloc(origin, radius, dir, s_hitBuffer, distance, -5, QueryTriggerInteraction.Ignore);
            return PickNearestWorldHit(count, out result);
        }

        //  Shared frame helpers (aim point, look rotation, keyboard handoff)

        // Where the centre-of-screen ray hits the world, up to the far clip plane.
        private static bool TryGetAimPoint(Camera gameCam, out RaycastHit result)
        {
            // Viewport centre (0.5, 0.5) of the given camera; PrepareCamCast and CastFollowCam
            // pass the game's own camera here.
            Ray ray = gameCam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // Cast all the way to the far clip plane, so aiming at open sky gives no hit and
            // therefore no teleport.
            return TryRaycastWorld(ray.origin, ray.origin + ray.direction * gameCam.farClipPlane, out result);
        }

        // Rotation facing along a direction, unless the direction is too close to zero to
        // normalize - LookRotation produces garbage on a zero vector.
        private static bool TryLookRotation(Vector3 delta, out Quaternion rotation)
        {
            // A squared length of 0.0001 is a length of 0.01; shorter deltas leave the rotation at
            // identity and return false, and callers then keep their current rotation.
            if (delta.sqrMagnitude > 0.0001f)
            {
                rotation = Quaternion.LookRotation(delta);
                return true;
            }
            rotation = Quaternion.identity;
            return false;
        }

        /// <summary>
        /// Takes keyboard control away from the recorded owner while the free camera is flown.
        /// </summary>
        private void CaptureKeyboardFromPlayer()
        {
            // Idempotent: a second call while already captured, or with no recorded owner, does
            // nothing.
            if (m_previousMouseOwner == -1 || m_keyboardDisabled)
                return;
            ControlsInput.DisableKeyboardControl(m_previousMouseOwner);
            m_keyboardDisabled = true;
        }

        private void ReleaseKeyboardToPlayer(bool force = false)
        {
            // With force, control is reassigned even if m_keyboardDisabled is false; turning the
            // camera off and freezing rely on this to hand control back regardless.
            if (m_previousMouseOwner == -1)
                return;
            if (!m_keyboardDisabled && !force)
                return;
            // Gives mouse and keyboard back to the recorded player and clears the flag set by
            // CaptureKeyboardFromPlayer.
            ControlsInput.AssignMouseKeyboardToPlayer(m_previousMouseOwner);
            m_keyboardDisabled = false;
        }

        /// <summary>
        /// Spectate hotkeys land here; a successful switch always enters Director Mode with a fresh
        /// cut on the new target.
        /// </summary>
        private void TrySpectate(int direction)
        {
            // Requires a hooked camera or an existing clone.
            if (!CanActivateCamera)
                return;
            if (!CycleSpectatorTarget(direction))
                return;

            // Director Mode is set before the cut so the new shot becomes the director view.
            m_isDirectorActive = true;
            DropCinematicCamera();
        }

        private bool CycleSpectatorTarget(int direction)
        {
            // Without a character registry there is nothing to switch to.
            if (CharacterManager.Instance == null || CharacterManager.Instance.Characters == null)
                return false;

            // Only non-null, non-AI characters count as players; the list is rebuilt on each call
            // so joins and leaves are picked up.
            m_activePlayers = CharacterManager.Instance.Characters.Values.Where((Character c) => c != null && !c.IsAI).ToList();
            // With one player or none there is nothing to cycle to, and the caller leaves the
            // camera alone.
            if (m_activePlayers.Count <= 1)
                return false;

            // Starts from the current target, or from the local player if the target is no longer
            // listed. If neither is found idx stays -1, so +1 lands on the first player and -1
            // wraps to the last.
            int idx = m_activePlayers.IndexOf(m_cameraTarget);
            if (idx == -1) idx = m_activePlayers.IndexOf(m_localPlayer);

            // Wraps both ways: with three players, stepping forward from index 2 gives 0 and
            // stepping back from 0 gives 2.
            idx += direction;
            if (idx >= m_activePlayers.Count)
                idx = 0;
            else if (idx < 0)
                idx = m_activePlayers.Count - 1;

            m_cameraTarget = m_activePlayers[idx];
            return true;
        }

        /// <summary>
        /// Builds a screen-space overlay with a black bar at the top and bottom; Update shows or
        /// hides the whole canvas.
        /// </summary>
        private void CreateLetterboxUI()
        {
            if (m_letterboxCanvas != null) Destroy(m_letterboxCanvas);

            m_letterboxCanvas = new GameObject("CinecamLetterbox");
            // Kept across scene loads, so the canvas survives until this method rebuilds it or
            // OnDestroy removes it.
            DontDestroyOnLoad(m_letterboxCanvas);

            Canvas canvas = m_letterboxCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 9999 draws the bars over overlay canvases with lower orders.
            canvas.sortingOrder = 9999;

            CanvasScaler scaler = m_letterboxCanvas.AddComponent<CanvasScaler>();
            // Scales with screen size around a 1920x1080 reference, weighting width and height
            // equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Two 130-unit bars on a 1080-unit reference height leave 820 units of picture; 1920 /
            // 820 is about 2.34, matching the 2.35:1 ratio.
            float barHeight = 130f;

            GameObject topBar = new GameObject("TopBar");
            topBar.transform.SetParent(m_letterboxCanvas.transform, false);
            topBar.AddComponent<Image>().color = Color.black;
            RectTransform topRect = topBar.GetComponent<RectTransform>();
            // Stretched across the full width at the top edge with its pivot on the top border, so
            // sizeDelta.y sets the height downward from the edge.
            topRect.anchorMin = new Vector2(0, 1);
            topRect.anchorMax = new Vector2(1, 1);
            topRect.pivot = new Vector2(0.5f, 1f);
            topRect.sizeDelta = new Vector2(0, barHeight);
            topRect.anchoredPosition = Vector2.zero;

            GameObject botBar = new GameObject("BotBar");
            botBar.transform.SetParent(m_letterboxCanvas.transform, false);
            botBar.AddComponent<Image>().color = Color.black;
            RectTransform botRect = botBar.GetComponent<RectTransform>();
            // Same as the top bar, mirrored onto the bottom edge.
            botRect.anchorMin = new Vector2(0, 0);
            botRect.anchorMax = new Vector2(1, 0);
            botRect.pivot = new Vector2(0.5f, 0);
            botRect.sizeDelta = new Vector2(0, barHeight);
            botRect.anchoredPosition = Vector2.zero;

            // Starts hidden; Update shows it only during Director Mode with letterboxing on.
            m_letterboxCanvas.SetActive(false);
        }

        /// <summary>
        /// Turns the clone off without destroying it, so it stops rendering while no main camera is
        /// available.
        /// </summary>
        private void DeactivateOldCamera()
        {
            if (m_camera != null)
            {
                m_camera.enabled = false;
                m_camera.gameObject.SetActive(false);
            }
        }

        private void InitCamera()
        {
            // Every mode flag is reset first, so any view in progress ends whenever the camera is
            // re-hooked; the keyboard is released only if this code had captured it.
            m_initPending = false;
            m_cameraReady = false;
            m_active = false;
            m_isDirectorActive = false;
            m_isFrozen = false;
            m_lastShake = Quaternion.identity;
            ReleaseKeyboardToPlayer();

            // The letterbox canvas may have been destroyed, so it is rebuilt here as well as in
            // Start.
            if (m_letterboxCanvas == null)
                CreateLetterboxUI();

            Camera mainCam = Global.MainCamera;
            // Without a main camera m_cameraReady stays false and Update retries.
            if (mainCam == null)
            {
                DeactivateOldCamera();
                return;
            }
            // The stopwatch exists only when load timing is logged; LogStep ignores null.
            Stopwatch ltSw = logLoadTiming.Value ? Stopwatch.StartNew() : null;
            // Adds the depth texture flag without clearing flags the game set; depth of field and
            // other depth-based effects read it.
            mainCam.depthTextureMode |= DepthTextureMode.Depth;
            // Recorded from the main camera on each hook, before any cinematic FOV change.
            m_originalFov = mainCam.fieldOfView;

            PostProcessLayer layer = mainCam.GetComponent<PostProcessLayer>();
            if (layer != null)
            {
                // Adds the camera's own layer to the volume layer mask, since the global volume
                // below is placed on that same layer.
                layer.volumeLayer = layer.volumeLayer | (1 << mainCam.gameObject.layer);
                // Only from a fresh layer: if InitCamera already ran on this layer, its current
                // AA mode may be our own override, and reading it back as the "original" would
                // then never restore anything.
                if (layer != m_mainPpLayer)
                    m_mainOriginalAA = layer.antialiasingMode;
            }
            // Stored even when null, so UpdatePostProcessing and OnDestroy skip the main layer
            // when there is none.
            m_mainPpLayer = layer;

            // Created only once and parented under this plugin's object; later calls only move it
            // onto the current camera's layer.
            if (m_globalVolumeObj == null)
            {
                GameObject volObj = new GameObject("CinecamGlobalVolume");
                volObj.transform.SetParent(transform, false);
                PostProcessVolume volume = volObj.AddComponent<PostProcessVolume>();
                volume.isGlobal = true;
                // Global with priority 9999, so its overridden values win over lower-priority
                // volumes on the same layer.
                volume.priority = 9999f;

                // Profile created at runtime, owned by this plugin and destroyed with its settings
                // in OnDestroy.
                PostProcessProfile profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                volume.profile = profile;
                m_globalVolumeObj = volObj;
                m_profile = profile;

                // Each effect's parameters are marked overridden so the profile's values apply
                // whenever the effect is active; UpdatePostProcessing toggles active and writes
                // values every frame. Only DoF starts active, and the first UpdatePostProcessing
                // switches it off if disabled.
                m_dof = profile.AddSettings<DepthOfField>();
                m_dof.active = true;
                m_dof.focusDistance.overrideState = true;
                m_dof.aperture.overrideState = true;
                m_dof.focalLength.overrideState = true;

                m_bloom = profile.AddSettings<Bloom>();
                m_bloom.active = false;
                m_bloom.intensity.overrideState = true;
                m_bloom.threshold.overrideState = true;
                // Fast mode is overridden and forced off.
                m_bloom.fastMode.overrideState = true;
                m_bloom.fastMode.value = false;

                m_colorGrading = profile.AddSettings<ColorGrading>();
                m_colorGrading.active = false;
                m_colorGrading.temperature.overrideState = true;
                m_colorGrading.tint.overrideState = true;
                m_colorGrading.postExposure.overrideState = true;
                m_colorGrading.saturation.overrideState = true;
                m_colorGrading.contrast.overrideState = true;

                m_vignette = profile.AddSettings<Vignette>();
                m_vignette.active = false;
                m_vignette.intensity.overrideState = true;
                m_vignette.smoothness.overrideState = true;

                m_chromatic = profile.AddSettings<ChromaticAberration>();
                m_chromatic.active = false;
                m_chromatic.intensity.overrideState = true;

                m_grain = profile.AddSettings<Grain>();
                m_grain.active = false;
                m_grain.intensity.overrideState = true;
                m_grain.size.overrideState = true;

                m_ao = profile.AddSettings<AmbientOcclusion>();
                m_ao.active = false;
                m_ao.intensity.overrideState = true;

                m_ssr = profile.AddSettings<ScreenSpaceReflections>();
                m_ssr.active = false;
                m_ssr.preset.overrideState = true;
            }
            // Placed on the main camera's layer, matching the mask extended above.
            m_globalVolumeObj.layer = mainCam.gameObject.layer;
            // The clone is built lazily from this camera; marking ready stops the Update retry
            // loop.
            m_sourceCamera = mainCam;
            m_cameraReady = true;
            LogStep(ltSw, "InitCamera: base hooks ready");
        }

        /// <summary>
        /// Creates the cinematic camera by cloning the hooked main camera; later calls return at
        /// once while a clone exists.
        /// </summary>
        private void BuildCinematicCamera()
        {
            if (m_camera != null || m_sourceCamera == null)
                return;

            GameObject holder = new GameObject("CinecamCloneHolder");
            // The holder is inactive, so the clone is instantiated inactive in hierarchy and its
            // components don't start running while they are being stripped.
            holder.SetActive(false);
            m_camera = Instantiate(m_sourceCamera, holder.transform);
            m_camera.gameObject.SetActive(false);

            // The clone keeps its own PostProcessLayer, whose AA mode UpdatePostProcessing sets.
            m_ppLayer = m_camera.GetComponent<PostProcessLayer>();

            CameraShaker shaker = m_camera.GetComponent<CameraShaker>();
            // The shaker and character-camera components, and any post-process volumes, are
            // removed with DestroyImmediate so they are gone before the clone leaves the holder;
            // without the copied volumes, the global volume from InitCamera supplies this code's
            // effects.
            if (shaker != null)
                DestroyImmediate(shaker);

            CharacterCamera characterCam = m_camera.GetComponent<CharacterCamera>();
            if (characterCam != null)
                DestroyImmediate(characterCam);

            PostProcessVolume[] cloneVolumes = m_camera.GetComponents<PostProcessVolume>();
            foreach (PostProcessVolume v in cloneVolumes)
                DestroyImmediate(v);

            // Moved under this plugin, out of the holder, with its local transform reset; the
            // clone itself was set inactive above, so it stays off until a mode turns it on.
            CinemaCameraTrans = m_camera.transform;
            m_camera.transform.parent = transform;
            m_camera.transform.ResetLocal(true);

            // Only the empty holder is destroyed; the clone has already left it.
            Destroy(holder);
        }

        /// <summary>
        /// Maintains the pointer showing which way the player's controls face, only during an
        /// active director view of a living local player.
        /// </summary>
        private void UpdateHeadingIndicator()
        {
            // A size of 0.01 or less hides the pointer and never builds it.
            if (headingIndicatorSize.Value <= 0.01f)
            {
                if (m_headingIndicator != null && m_headingIndicator.activeSelf) m_headingIndicator.SetActive(false);
                return;
            }

            if (!m_active || !m_isDirectorActive || m_localPlayer == null || m_localPlayer.IsDead)
            {
                if (m_headingIndicator != null && m_headingIndicator.activeSelf) m_headingIndicator.SetActive(false);
                return;
            }

            if (m_headingIndicator == null)
            {
                // Built once as a cube without a collider, with shadows off, and kept across
                // scenes.
                m_headingIndicator = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(m_headingIndicator.GetComponent<Collider>());

                Renderer r = m_headingIndicator.GetComponent<Renderer>();
                // Assigning material.color gives this renderer its own material instance.
                r.material.color = new Color(1f, 0.8f, 0.2f, 0.8f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;

                DontDestroyOnLoad(m_headingIndicator);
            }

            m_headingIndicator.SetActive(true);

            float dialScale = headingIndicatorSize.Value;
            // Size 1 gives a 0.08 x 0.02 x 0.6 slab; size 2 doubles width and length but keeps the
            // thickness.
            m_headingIndicator.transform.localScale = new Vector3(0.08f * dialScale, 0.02f, 0.6f * dialScale);

            // Points along the game camera's forward when the player has one, otherwise the
            // character's own forward, flattened onto the ground plane; a vertical or zero result
            // falls back to world forward.
            Vector3 forwardDir = Vector3.forward;
            if (m_localPlayer.CharacterCamera != null)
            {
                forwardDir = m_localPlayer.CharacterCamera.transform.forward;
            }
            else
            {
                forwardDir = m_localPlayer.transform.forward;
            }
            forwardDir.y = 0f;
            if (forwardDir.sqrMagnitude > 0.001f)
                forwardDir.Normalize();
            else
                forwardDir = Vector3.forward;

            // The offset from the character grows with size: 0.8 units at size 1, 1.6 at size 3,
            // and the pointer sits 0.1 above the character's transform position.
            float distance = 0.4f + (0.4f * dialScale);
            m_headingIndicator.transform.position = m_localPlayer.transform.position + Vector3.up * 0.1f + forwardDir * distance;
            m_headingIndicator.transform.forward = forwardDir;
        }

        /// <summary>
        /// Runs before LateUpdate each frame and handles most hotkeys and all mode decisions,
        /// leaving camera motion to LateUpdate.
        /// </summary>
        private void Update()
        {
            // Handled first so a save captures the values before anything else this frame.
            if (savePresetBtn.Value)
            {
                savePresetBtn.Value = false;
                SavePresetToJSON();
            }

            // Runs every frame, camera hooked or not; it returns at once while no volume exists.
            UpdatePostProcessing();

            // Retry camera init once a second until it succeeds.
            if (!m_cameraReady && !m_initPending && Time.unscaledTime >= m_nextInitAttempt)
            {
                // The next attempt time is pushed forward before the camera check, so attempts
                // stay a second apart while none is found. m_initPending holds this loop off while
                // the delayed InitCamera from a scene load is still pending.
                m_nextInitAttempt = Time.unscaledTime + 1f;
                if (Global.MainCamera != null)
                {
                    InitCamera();
                }
            }

            // The letterbox follows Director Mode directly.
            if (m_letterboxCanvas != null)
                m_letterboxCanvas.SetActive(m_isDirectorActive && enableLetterboxing.Value);

            // Look the local player up every frame until one turns up - characters spawn in after
            // the scene finishes loading.
            if (m_localPlayer == null && Global.Lobby != null)
            {
                // Player 0 is the local player; setting m_lastPlayerPos here keeps the first speed
                // estimate in LateUpdate from seeing a jump.
                PlayerSystem sys = Global.Lobby.GetLocalPlayer(0);
                if (sys != null && sys.ControlledCharacter != null)
                {
                    m_localPlayer = sys.ControlledCharacter;
                    m_cameraTarget = m_localPlayer;
                    m_lastPlayerPos = m_localPlayer.transform.position;
                }
            }

            // The target becomes null when its character goes away; framing falls back to the
            // local player, and an active director view cuts to a new shot on it.
            if (m_cameraTarget == null && m_localPlayer != null)
            {
                m_cameraTarget = m_localPlayer;
                if (m_isDirectorActive && HasCamera)
                {
                    DropCinematicCamera();
                }
            }

            // On a dead-to-alive change, spectating another player ends and the director view
            // recuts on the local player.
            bool isDead = m_localPlayer != null && m_localPlayer.IsDead;
            if (m_wasDead && !isDead && m_cameraTarget != m_localPlayer)
            {
                m_cameraTarget = m_localPlayer;
                if (m_isDirectorActive && HasCamera)
                {
                    DropCinematicCamera();
                }
            }
            m_wasDead = isDead;

            // Next wins when both spectate keys go down in the same frame.
            if (spectateNextKey.Value.IsDown())
            {
                TrySpectate(1);
            }
            else if (spectatePrevKey.Value.IsDown())
            {
                TrySpectate(-1);
            }

            // Esc counts only if the cursor was locked at the end of the previous frame. The free
            // camera exits at once; Director Mode starts a half-second check, since the player may
            // still be controlling the character.
            if (Input.GetKeyDown(KeyCode.Escape) && m_active && m_cursorWasLockedLastFrame)
            {
                if (m_isDirectorActive)
                {
                    m_escPauseCheckTimer = EscPauseCheckWindow;
                }
                else
                {
                    SetCameraActive(false);
                }
            }

            if (m_escPauseCheckTimer > 0f)
            {
                m_escPauseCheckTimer -= Time.unscaledDeltaTime;
                // Stops watching if the view ended meanwhile; otherwise leaves Director Mode as
                // soon as the cursor unlocks within the window. If the window runs out without an
                // unlock the view keeps running.
                if (!m_active || !m_isDirectorActive)
                {
                    m_escPauseCheckTimer = 0f;
                }
                else if (Cursor.lockState != CursorLockMode.Locked)
                {
                    m_escPauseCheckTimer = 0f;
                    m_isDirectorActive = false;
                    SetCameraActive(false);
                }
            }

            // Turns the free camera on, or turns any active view off; leaving clears Director Mode
            // first so nothing restarts it.
            if (toggleCamKey.Value.IsDown())
            {
                if (m_active || CanActivateCamera)
                {
                    if (m_active) m_isDirectorActive = false;
                    SetCameraActive(!m_active);
                }
            }

            // Leaving Director Mode also shuts the camera off; entering turns the view on through
            // DropCinematicCamera, which returns early without a target or camera.
            if (autoCinematicKey.Value.IsDown())
            {
                if (m_isDirectorActive)
                {
                    m_isDirectorActive = false;
                    SetCameraActive(false);
                }
                else
                {
                    m_isDirectorActive = true;
                    m_directorTimer = 0f;
                    m_occlusionTimer = 0f;
                    DropCinematicCamera();
                }
            }

            // Held off until this scene's camera and target actually exist.
            if (m_pendingDirectorRestore && m_cameraReady && m_cameraTarget != null)
            {
                // The flag is cleared before cutting, so a cut that fails is not retried here.
                m_pendingDirectorRestore = false;
                m_isDirectorActive = true;
                m_directorTimer = 0f;
                m_occlusionTimer = 0f;
                DropCinematicCamera();
            }

            // Per-frame Director Mode logic: action-cam transitions first, then cut decisions for
            // regular shots, then field of view.
            if (m_isDirectorActive && HasCamera && m_cameraTarget != null)
            {
                // A locked enemy on the framed character drives the action cam.
                bool hasLockOn = m_cameraTarget.TargetingSystem != null && m_cameraTarget.TargetingSystem.LockedCharacter != null;

                if (enableCombatActionCam.Value)
                {
                    // Lock-on resets both timers every frame, and snaps to the action cam only on
                    // the change into it.
                    if (hasLockOn)
                    {
                        m_actionCamExitTimer = 0f;
                        m_occlusionTimer = 0f;
                        if (m_currentShotType != DirectorShotType.ActionCam)
                        {
                            m_currentShotType = DirectorShotType.ActionCam;
                            m_chaseCurrentVel = Vector3.zero;
                            SnapToActionCam();
                        }
                    }
                    else if (m_currentShotType == DirectorShotType.ActionCam)
                    {
                        // After lock-on ends the shot is held for up to two seconds, cutting at
                        // 2.0 s, or earlier once the target has been hidden longer than the
                        // occlusion time, or on the force-cut key.
                        m_actionCamExitTimer += Time.deltaTime;
                        if (IsTargetObstructed())
                            m_occlusionTimer += Time.deltaTime;
                        else
                            m_occlusionTimer = 0f;

                        if (m_actionCamExitTimer >= ActionCamExitCooldown || m_occlusionTimer > occlusionCutTime.Value || forceCutKey.Value.IsDown())
                        {
                            DropCinematicCamera();
                        }
                    }
                }
                else if (m_currentShotType == DirectorShotType.ActionCam)
                {
                    // Disabling the action cam while one is showing cuts away immediately.
                    DropCinematicCamera();
                }

                // Regular shots; also reached in the same frame as a cut away from the action cam,
                // since the shot type has already changed.
                if (m_currentShotType != DirectorShotType.ActionCam)
                {
                    // The occlusion timer builds up only over consecutive obstructed frames and
                    // returns to zero on any clear frame.
                    if (IsTargetObstructed())
                        m_occlusionTimer += Time.deltaTime;
                    else
                        m_occlusionTimer = 0f;

                    if (forceCutKey.Value.IsDown())
                    {
                        DropCinematicCamera();
                    }
                    else
                    {
                        // Cuts when the switch time elapses, the target gets too far away, or it
                        // stays hidden too long.
                        m_directorTimer += Time.deltaTime;
                        float distToPlayer = Vector3.Distance(m_camera.transform.position, m_cameraTarget.transform.position);
                        // The distance limit is the larger spawn radius plus five: with radii 5
                        // and 20 the shot cuts once the target is 25 units away.
                        float maxPlaceDist = Mathf.Max(dirMinDistPlace.Value, dirMaxDistPlace.Value) + 5f;

                        if (m_directorTimer >= directorSwitchTime.Value || distToPlayer >= maxPlaceDist || m_occlusionTimer > occlusionCutTime.Value)
                        {
                            DropCinematicCamera();
                        }
                    }
                }

                if (m_currentShotType == DirectorShotType.ActionCam)
                {
                    // The action cam eases toward a fixed 65 degree field of view at twice the
                    // frame time.
                    m_camera.fieldOfView = Mathf.Lerp(m_camera.fieldOfView, 65f, Time.deltaTime * 2f);
                }
                else if (directorDynamicFOV.Value)
                {
                    float distToPlayer = Vector3.Distance(m_camera.transform.position, m_cameraTarget.transform.position);
                    // With dynamic FOV, the field of view eases toward the distance-based value
                    // each frame instead of jumping.
                    float distanceFov = ComputeDirectorFov(distToPlayer);
                    m_camera.fieldOfView = Mathf.Lerp(m_camera.fieldOfView, distanceFov, Time.deltaTime * 2f);
                }
            }

            // Casting starts on the press and ends inside PrepareCamCast when the key is released.
            if (aimTeleportKey.Value.IsDown()) isCasting = true;
            if (isCasting) PrepareCamCast();

            if (toggleHudKey.Value.IsDown())
            {
                m_hudManuallyHidden = !m_hudManuallyHidden;
            }

            // Visible only if neither the manual toggle nor the active mode's auto-hide hides it;
            // with the camera off, only the manual toggle counts.
            bool finalHudVisibility = !m_hudManuallyHidden;

            if (m_active)
            {
                if (m_isDirectorActive && hideHudInCinematic.Value)
                {
                    finalHudVisibility = false;
                }
                if (!m_isDirectorActive && hideHudInFreecam.Value)
                {
                    finalHudVisibility = false;
                }
            }

            // Called every frame; SetUIVisible returns at once unless visibility actually changes.
            SetUIVisible(finalHudVisibility);

            // Runs last, after this frame's mode flags have settled.
            UpdateHeadingIndicator();
        }

        /// <summary>
        /// Moves the cinematic camera after game logic has run this frame: undoes last frame's
        /// shake, applies shot motion, manual control or following, reapplies shake and finally
        /// mirrors the camera onto the game's own camera.
        /// </summary>
        private void LateUpdate()
        {
            // Sampled before the early return so the Esc handling in Update always has a current
            // value.
            m_cursorWasLockedLastFrame = Cursor.lockState == CursorLockMode.Locked;

            if (!m_active || !HasCamera)
                return;

            // Removing last frame's shake first means the motion below, and the next shake, start
            // from the unshaken orientation.
            CinemaCameraTrans.rotation *= Quaternion.Inverse(m_lastShake);
            m_lastShake = Quaternion.identity;

            // Heading sync applies only while frozen and framing the local player.
            if (m_isFrozen && syncCharacterHeading.Value && m_cameraTarget == m_localPlayer && m_localPlayer != null)
            {
                if (m_localPlayer.CharacterCamera != null)
                {
                    // Speed from the position change since the last LateUpdate; the frame time is
                    // floored at 0.0001 so it never divides by zero.
                    float charMoveSpeed = Vector3.Distance(m_localPlayer.transform.position, m_lastPlayerPos) / Mathf.Max(Time.deltaTime, 0.0001f);

                    // Moving faster than 0.5 units per second re-arms the sync, so it runs again
                    // the next time the player stops.
                    if (charMoveSpeed > 0.5f)
                    {
                        m_needsHeadingSync = true;
                    }
                    else
                    {
                        // Only aligns while the player stands still, and stops once aligned or
                        // as soon as the mouse moves.
                        if (m_needsHeadingSync)
                        {
                            Vector3 targetHorizontalDir = CinemaCameraTrans.forward;
                            targetHorizontalDir.y = 0f;

                            if (targetHorizontalDir.sqrMagnitude > 0.001f)
                            {
                                Vector3 normalizedTargetDir = targetHorizontalDir.normalized;
                                // Lerps the game camera's forward toward the cinematic camera's
                                // flat forward at 15 times the frame time; syncing ends once
                                // within one degree, or on a mouse axis above 0.3.
                                m_localPlayer.CharacterCamera.transform.forward = Vector3.Lerp(
                                    m_localPlayer.CharacterCamera.transform.forward, normalizedTargetDir, Time.deltaTime * 15f
                                );

                                if (Vector3.Angle(m_localPlayer.CharacterCamera.transform.forward, normalizedTargetDir) < 1.0f
                                    || Mathf.Abs(Input.GetAxis("Mouse X")) > 0.3f
                                    || Mathf.Abs(Input.GetAxis("Mouse Y")) > 0.3f)
                                {
                                    m_needsHeadingSync = false;
                                }
                            }
                        }
                    }
                }
            }

            // Updated every frame after the speed check, so the next frame measures one frame of
            // movement.
            if (m_localPlayer != null) m_lastPlayerPos = m_localPlayer.transform.position;

            if (m_isDirectorActive && m_cameraTarget != null)
            {
                if (m_currentShotType == DirectorShotType.Chase)
                {
                    // Chase: the goal is the target plus the offset chosen at the cut, kept at
                    // least 0.5 above the target's transform height.
                    Vector3 playerPos = m_cameraTarget.transform.position;
                    Vector3 goalPos = playerPos + m_chaseWorldOffset;
                    float minTrackHeight = playerPos.y + 0.5f;
                    if (goalPos.y < minTrackHeight) goalPos.y = minTrackHeight;

                    Vector3 currentChasePos = CinemaCameraTrans.position;
                    Vector3 toGoal = goalPos - currentChasePos;
                    float toGoalLength = toGoal.magnitude;
                    RaycastHit chaseHit;
                    // A 0.4-radius sphere cast from the current position toward the goal stops the
                    // goal at the first obstacle, so the camera comes up against walls instead of
                    // passing through them.
                    if (toGoalLength > 0.01f && TrySphereCastWorld(currentChasePos, 0.4f, toGoal / toGoalLength, toGoalLength, out chaseHit))
                    {
                        goalPos = currentChasePos + (toGoal / toGoalLength) * chaseHit.distance;
                    }

                    // The smoothing time is the reciprocal of tracking speed: 3 gives about 0.33
                    // seconds, and lower speeds lag further behind.
                    CinemaCameraTrans.position = Vector3.SmoothDamp(CinemaCameraTrans.position, goalPos, ref m_chaseCurrentVel, 1f / trackingSpeed.Value);
                }
                else if (m_currentShotType == DirectorShotType.Slider)
                {
                    // Slider: constant direction and speed set at the cut.
                    Vector3 intendedVel = m_sliderDirection * m_sliderSpeed;

                    RaycastHit wallHit;
                    // Looks one frame of travel plus half a unit ahead with a 0.6 sphere; on a hit
                    // the direction is projected onto the wall plane, so the camera slides along
                    // it at the same speed.
                    if (TrySphereCastWorld(CinemaCameraTrans.position, 0.6f, m_sliderDirection, intendedVel.magnitude * Time.deltaTime + 0.5f, out wallHit))
                    {
                        intendedVel = Vector3.ProjectOnPlane(m_sliderDirection, wallHit.normal).normalized * m_sliderSpeed;
                    }

                    // Frame-rate independent easing with a 0.3 s time constant: at 60 fps dt is
                    // about 0.0167 and ease about 0.054 per frame.
                    float ease = 1f - Mathf.Exp(-Time.deltaTime / 0.3f);
                    m_sliderCurrentVel = Vector3.Lerp(m_sliderCurrentVel, intendedVel, ease);
                    CinemaCameraTrans.position += m_sliderCurrentVel * Time.deltaTime;
                }
                else if (m_currentShotType == DirectorShotType.ActionCam)
                {
                    // Action cam: position settles within about a tenth of a second, and rotation
                    // slerps at three times the gimbal smoothing rate, 9 times the frame time at
                    // the default 3.
                    GetActionCamPose(out Vector3 desiredPos, out Vector3 lookTarget);

                    CinemaCameraTrans.position = Vector3.SmoothDamp(CinemaCameraTrans.position, desiredPos, ref m_chaseCurrentVel, 0.1f);

                    Quaternion targetRot;
                    if (TryLookRotation(lookTarget - CinemaCameraTrans.position, out targetRot))
                    {
                        CinemaCameraTrans.rotation = Quaternion.Slerp(CinemaCameraTrans.rotation, targetRot, Time.deltaTime * gimbalSmoothing.Value * 3f);
                    }
                }
            }

            // Freeze toggle; FreezeFreeCam does nothing unless a mouse owner was recorded.
            if (freezeCamKey.Value.IsDown())
            {
                FreezeFreeCam();
            }

            // Frozen shots other than the action cam follow their target here; static shots use
            // NORMAL, so ApplyFollow only refreshes the last position for them.
            if (m_isFrozen && m_currentShotType != DirectorShotType.ActionCam)
            {
                ApplyFollow();
            }

            // Keeps the framed character's visuals enabled even if something else disabled them.
            if (m_cameraTarget != null && m_cameraTarget.Visuals != null)
            {
                if (!m_cameraTarget.Visuals.gameObject.activeSelf)
                    m_cameraTarget.Visuals.gameObject.SetActive(true);
            }

            // Manual flight only while the cursor is locked, so a menu that unlocks the cursor
            // stops camera input.
            if (Cursor.lockState == CursorLockMode.Locked && !m_isFrozen)
            {
                Look();
                Movement();

                if (m_targetTrans != null && m_currentShotType != DirectorShotType.ActionCam)
                {
                    ApplyFollow();
                }
            }

            if (enableCameraShake.Value)
            {
                // Perlin noise minus 0.5 gives offsets of roughly plus or minus half the
                // intensity: at 0.2 degrees, about 0.1 degrees of pitch and yaw and 0.05 of roll
                // either way.
                float pX = (Mathf.PerlinNoise(Time.time * shakeSpeed.Value, 0f) - 0.5f) * shakeIntensity.Value;
                float pY = (Mathf.PerlinNoise(0f, Time.time * shakeSpeed.Value) - 0.5f) * shakeIntensity.Value;
                float pZ = (Mathf.PerlinNoise(Time.time * shakeSpeed.Value, Time.time * shakeSpeed.Value) - 0.5f) * (shakeIntensity.Value * 0.5f);

                // Stored so the next LateUpdate can remove exactly this rotation.
                m_lastShake = Quaternion.Euler(pX, pY, pZ);
                CinemaCameraTrans.rotation *= m_lastShake;
            }

            // Mirrors the clone's view and projection matrices onto the game's own camera on every
            // frame the view is active; SetCameraActive(false) and SetGameCameraActive(true) reset
            // them.
            if (m_localPlayer != null && m_localPlayer.CharacterCamera != null && m_localPlayer.CharacterCamera.CameraScript != null)
            {
                Camera gameCam = m_localPlayer.CharacterCamera.CameraScript;
                gameCam.worldToCameraMatrix = m_camera.worldToCameraMatrix;
                gameCam.projectionMatrix = m_camera.projectionMatrix;
            }
        }

        //  Director Mode helpers

        private bool IsTargetObstructed()
        {
            // Obstructed means off-screen, behind the camera (negative depth), or with a
            // non-character collider between the camera and the target's centre; characters, the
            // target included, never count as blockers.
            Vector3 viewportPos = m_camera.WorldToViewportPoint(m_cameraTarget.CenterPosition);
            bool isOffScreen = viewportPos.z < 0 || viewportPos.x < 0 || viewportPos.x > 1 || viewportPos.y < 0 || viewportPos.y > 1;
            RaycastHit visHit;
            bool isObstructed = TryRaycastWorld(m_camera.transform.position, m_cameraTarget.CenterPosition, out visHit);
            return isOffScreen || isObstructed;
        }

        private float ComputeDirectorFov(float distToPlayer)
        {
            // The FOV starts at the wider limit and narrows linearly with distance. Example:
            // limits 25 and 75, aggression 1, cut factor 1: at 10 units 75 - 10 = 65; at 60 units
            // 15 clamps to 25. With a cut factor of 2.2 the 10-unit value is 53.
            float minF = Mathf.Min(dirMinFov.Value, dirMaxFov.Value);
            float maxF = Mathf.Max(dirMinFov.Value, dirMaxFov.Value);
            float fov = maxF - (distToPlayer * dirZoomAggression.Value * m_currentCutZoomFactor);
            return Mathf.Clamp(fov, minF, maxF);
        }

        private void LogStep(Stopwatch sw, string label)
        {
            // Logs the time since the previous step and restarts the stopwatch, so each label
            // times only its own step.
            if (sw == null) return;
            Logger.LogInfo($"[Cinecam] {label}: {sw.ElapsedMilliseconds} ms");
            sw.Reset();
            sw.Start();
        }

        /// <summary>
        /// Hides or restores HUD canvases, doing work only on a real change of state.
        /// </summary>
        private void SetUIVisible(bool show)
        {
            // Called every frame from Update, so this early return limits the canvas scan to
            // actual transitions.
            if (show == !m_isUiGloballyHidden) return;
            m_isUiGloballyHidden = !show;
            Stopwatch ltSw = logLoadTiming.Value ? Stopwatch.StartNew() : null;

            if (show)
            {
                // Re-enables exactly the canvases this code disabled, skipping any destroyed
                // since, because a destroyed Unity object compares equal to null.
                if (m_hiddenCanvases != null)
                {
                    int restored = m_hiddenCanvases.Length;
                    foreach (Canvas c in m_hiddenCanvases)
                    {
                        if (c != null) c.enabled = true;
                    }
                    m_hiddenCanvases = null;
                    LogStep(ltSw, $"HUD show: re-enabled {restored} canvases");
                }
            }
            else
            {
                // FindObjectsOfType finds only active objects; canvases already disabled are
                // skipped below and so stay disabled on restore.
                Canvas[] allCanvases = FindObjectsOfType<Canvas>();
                List<Canvas> toHide = new List<Canvas>();
                foreach (Canvas c in allCanvases)
                {
                    // The canvases named ConfigurationManager and CinecamLetterbox are left
                    // visible.
                    if (c.enabled && c.gameObject.name != "ConfigurationManager" && c.gameObject.name != "CinecamLetterbox")
                    {
                        c.enabled = false;
                        toHide.Add(c);
                    }
                }
                m_hiddenCanvases = toHide.ToArray();
                LogStep(ltSw, $"HUD hide: scanned {allCanvases.Length} canvases, hid {toHide.Count}");
            }
        }

        /// <summary>
        /// Pushes config values into the global profile every frame, choosing depth-of-field values
        /// and focus by mode.
        /// </summary>
        private void UpdatePostProcessing()
        {
            if (m_globalVolumeObj == null) return;
            // Also handles the bypass entry not being bound yet.
            bool globalBypass = globalPPBypass != null && globalPPBypass.Value;

            if (m_dof != null)
            {
                // The free/director switch governs DoF while the camera is active, the normal-play
                // switch otherwise.
                bool dofOn = false;
                if (!m_active)
                    dofOn = enableDofNormalPlay.Value;
                else
                    dofOn = enableDofDirector.Value;
                // The bypass forces the effect off, but the values below are still kept current so
                // nothing jumps when it is switched back.
                m_dof.active = (!globalBypass && dofOn);

                if (dofOn)
                {
                    if (!m_active)
                    {
                        m_dof.aperture.value = dofNormalAperture.Value;
                        m_dof.focalLength.value = dofNormalFocalLength.Value;
                    }
                    else
                    {
                        m_dof.aperture.value = dofCineAperture.Value;
                        m_dof.focalLength.value = dofCineFocalLength.Value;
                    }

                    // The free camera uses autofocus; director shots and normal play focus on a
                    // character.
                    if (m_active && !m_isDirectorActive)
                    {
                        UpdateFreecamAutofocus();
                    }
                    else
                    {
                        m_afSeeded = false;
                        // Focus on the locked enemy in the action cam, otherwise on the
                        // followed character's chest.
                        float focusTargetDist = 5f;
                        // The action cam focuses on the locked enemy's centre, measured along the
                        // camera's forward axis and floored at 1.8.
                        if (m_active && m_isDirectorActive && m_currentShotType == DirectorShotType.ActionCam && m_cameraTarget != null && m_cameraTarget.TargetingSystem != null && m_cameraTarget.TargetingSystem.LockedCharacter != null)
                        {
                            Vector3 targetDir = m_cameraTarget.TargetingSystem.LockedCharacter.CenterPosition - m_camera.transform.position;
                            focusTargetDist = Mathf.Max(1.8f, Vector3.Dot(targetDir, m_camera.transform.forward));
                        }
                        else
                        {
                            // Otherwise focuses 1.2 above the framed character's transform
                            // position, measured as depth along the viewing axis of the cinematic
                            // camera, or in normal play of the game's camera with the main camera
                            // as fallback. A point 6 units ahead and 2 to the side gives 6.
                            Character target = m_active ? m_cameraTarget : m_localPlayer;
                            if (target != null)
                            {
                                Camera gameCam = m_active ? m_camera : (m_localPlayer != null && m_localPlayer.CharacterCamera != null ? m_localPlayer.CharacterCamera.CameraScript : Global.MainCamera);
                                if (gameCam != null)
                                {
                                    focusTargetDist = Vector3.Dot(target.transform.position + new Vector3(0, 1.2f, 0) - gameCam.transform.position, gameCam.transform.forward);
                                    // Normal play adds the user offset; the 1.8 floor applies
                                    // after it, so large negative offsets stop at 1.8.
                                    if (!m_active)
                                        focusTargetDist += dofNormalOffset.Value;
                                    focusTargetDist = Mathf.Max(1.8f, focusTargetDist);
                                }
                            }
                        }

                        // Focus eases toward the target at ten times the frame time, and the
                        // aperture is recorded so autofocus can seed from it later.
                        m_currentFocusDistance = Mathf.Lerp(m_currentFocusDistance, focusTargetDist, Time.deltaTime * 10f);
                        m_dof.focusDistance.value = m_currentFocusDistance;
                        m_currentAperture = m_dof.aperture.value;
                    }
                }
                else
                {
                    m_afSeeded = false; // so re-enabling later reseeds instead of easing from deep history
                }
            }

            // Each effect below follows the same pattern: active only if enabled and not bypassed,
            // values copied only while enabled.
            if (m_colorGrading != null)
            {
                m_colorGrading.active = (!globalBypass && enableColorGrading.Value);
                if (enableColorGrading.Value)
                {
                    m_colorGrading.temperature.value = cgTemperature.Value;
                    m_colorGrading.tint.value = cgTint.Value;
                    m_colorGrading.postExposure.value = cgPostExposure.Value;
                    m_colorGrading.saturation.value = cgSaturation.Value;
                    m_colorGrading.contrast.value = cgContrast.Value;
                }
            }

            if (m_bloom != null)
            {
                m_bloom.active = (!globalBypass && enableBloom.Value);
                if (enableBloom.Value)
                {
                    m_bloom.intensity.value = bloomIntensity.Value;
                    m_bloom.threshold.value = bloomThreshold.Value;
                }
            }

            if (m_vignette != null)
            {
                m_vignette.active = (!globalBypass && enableVignette.Value);
                if (enableVignette.Value)
                {
                    m_vignette.intensity.value = vignetteIntensity.Value;
                    m_vignette.smoothness.value = vignetteSmoothness.Value;
                }
            }

            if (m_chromatic != null)
            {
                m_chromatic.active = (!globalBypass && enableChromatic.Value);
                if (enableChromatic.Value) m_chromatic.intensity.value = chromaticIntensity.Value;
            }

            if (m_grain != null)
            {
                m_grain.active = (!globalBypass && enableGrain.Value);
                if (enableGrain.Value)
                {
                    m_grain.intensity.value = grainIntensity.Value;
                    m_grain.size.value = grainSize.Value;
                }
            }

            if (m_ao != null)
            {
                m_ao.active = (!globalBypass && enableAO.Value);
                if (enableAO.Value) m_ao.intensity.value = aoIntensity.Value;
            }

            if (m_ssr != null)
            {
                m_ssr.active = (!globalBypass && enableSSR.Value);
                if (enableSSR.Value)
                {
                    // Custom maps to High.
                    if (ssrQuality.Value == ScreenSpaceReflectionPreset.Custom)
                    {
                        m_ssr.preset.value = ScreenSpaceReflectionPreset.High;
                    }
                    else
                    {
                        m_ssr.preset.value = ssrQuality.Value;
                    }
                }
            }

            // Both layers use the chosen AA unless it is None or the bypass is on, in which case
            // both go back to the mode recorded from the main layer.
            if (m_ppLayer != null) m_ppLayer.antialiasingMode = (!globalBypass && aaMode.Value != PostProcessLayer.Antialiasing.None) ? aaMode.Value : m_mainOriginalAA;
            if (m_mainPpLayer != null) m_mainPpLayer.antialiasingMode = (!globalBypass && aaMode.Value != PostProcessLayer.Antialiasing.None) ? aaMode.Value : m_mainOriginalAA;
        }

        // Picks the visible character in range closest to the centre of the frame, or null.
        private Character FindFocusSubject(float range)
        {
            // Scans every active character; without a registry there is no subject.
            if (CharacterManager.Instance == null || CharacterManager.Instance.Characters == null)
                return null;
            Vector3 from = m_camera.transform.position;
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                if (c == null || !c.gameObject.activeInHierarchy)
                    continue;
                // view.z is depth in front of the camera in world units; subjects nearer than 0.5
                // or beyond the range are ignored.
                Vector3 point = c.CenterPosition;
                Vector3 view = m_camera.WorldToViewportPoint(point);
                if (view.z < 0.5f || view.z > range)
                    continue;

                // Like a real camera's face detection: bigger gate for nearer subjects, since a
                // nearby character fills more of the frame.
                float threshold = AfSubjectRadius / (1f + view.z / 15f);
                // The gate narrows with depth: about 0.28 viewport units at depth 0, 0.14 at 15
                // and 0.07 at 45.
                float dx = view.x - 0.5f;
                float dy = view.y - 0.5f;
                // Distance from the screen centre in viewport units, without correcting for aspect
                // ratio.
                float screenDist = Mathf.Sqrt(dx * dx + dy * dy);
                if (screenDist > threshold)
                    continue;

                // Keeps autofocus on the same character instead of hopping between two that
                // are almost equally close to the centre.
                if (c == m_afSubject)
                    screenDist -= AfSubjectStickiness;

                RaycastHit hit;
                // The line-of-sight ray runs only for a candidate that would beat the current
                // best, and any non-character collider in between disqualifies it.
                if (screenDist >= bestDist || TryRaycastWorld(from, point, out hit))
                    continue;
                best = c;
                bestDist = screenDist;
            }
            return best;
        }

        // Depth of the surface at screen centre: a sphere cast down the centre first, then the
        // nearest of eight rays in a small ring around the centre.
        private bool TrySampleFreecamSurface(float range, out float depth)
        {
            // Returns depth along the camera's forward axis, not the ray distance.
            depth = 0f;
            Transform cam = m_camera.transform;
            Ray centerRay = m_camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            RaycastHit hit;
            // A 0.25 sphere cast comes first; hits at 0.01 or less, including colliders
            // overlapping the start sphere, are ignored.
            if (TrySphereCastWorld(centerRay.origin, AfSphereRadius, centerRay.direction, range, out hit) && hit.distance > 0.01f)
            {
                float centerDepth = Vector3.Dot(hit.point - cam.position, cam.forward);
                // Surfaces less than 0.3 deep are ignored, here and in the ring below.
                if (centerDepth > 0.3f)
                {
                    depth = centerDepth;
                    return true;
                }
            }
            float nearest = float.MaxValue;
            // Eight rays 45 degrees apart, 0.08 viewport units from the centre; the nearest valid
            // depth wins, and with none the sample fails.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Ray ray = m_camera.ViewportPointToRay(new Vector3(
                    0.5f + Mathf.Cos(angle) * AfRingSpan,
                    0.5f + Mathf.Sin(angle) * AfRingSpan,
                    0f));
                if (TryRaycastWorld(ray.origin, ray.origin + ray.direction * range, out hit))
                {
                    float d = Vector3.Dot(hit.point - cam.position, cam.forward);
                    if (d > 0.3f && d < nearest)
                        nearest = d;
                }
            }
            if (nearest == float.MaxValue)
                return false;
            depth = nearest;
            return true;
        }

        // Autofocus for the free camera: focuses on a character near the centre of the frame or
        // on the surface under the crosshair, eases focus and aperture in log space, and eases
        // out to far focus once nothing has been in range for a while. The aperture is stopped
        // down just enough to keep a sharp zone of the configured size.
        private void UpdateFreecamAutofocus()
        {
            if (m_camera == null)
                return;

            // This is the configured free/director aperture UpdatePostProcessing wrote just before
            // calling here, so it is the widest aperture the autofocus uses while a target is in
            // range.
            float aperture = m_dof.aperture.value;
            float focalLength = m_dof.focalLength.value;
            float range = freecamAutofocusRange.Value;
            float dt = Time.deltaTime;

            // Seeded from the last focus and aperture written by any mode, so entering the free
            // camera continues from the current focus instead of jumping.
            if (!m_afSeeded)
            {
                m_afLogFocus = Mathf.Log(Mathf.Max(m_currentFocusDistance, 0.5f));
                m_afLogAperture = Mathf.Log(Mathf.Max(m_currentAperture, 0.1f));
                m_afLogFocusVel = 0f;
                m_afLogApertureVel = 0f;
                m_afNoSubjectTimer = 0f;
                m_afTarget = Mathf.Max(m_currentFocusDistance, 0.5f);
                m_afHasTarget = false;
                m_afJumpTimer = 0f;
                m_afSubject = null;
                m_afScanTimer = 0f;
                m_afSeeded = true;
            }

            if (freecamPreferCharacters.Value)
            {
                // The character search runs every 0.1 s; between scans the last subject is kept.
                m_afScanTimer -= dt;
                if (m_afScanTimer <= 0f)
                {
                    m_afScanTimer = AfSubjectScanInterval;
                    m_afSubject = FindFocusSubject(range);
                }
            }
            else
            {
                m_afSubject = null;
            }

            float hitDistance = 0f;
            bool have = false;
            bool fresh = false;

            // The subject's depth is re-measured every frame, even between scans; one that has
            // left the depth range falls through to surface sampling.
            if (m_afSubject != null)
            {
                Vector3 view = m_camera.WorldToViewportPoint(m_afSubject.CenterPosition);
                if (view.z >= 0.5f && view.z <= range)
                {
                    hitDistance = view.z;
                    have = true;
                    fresh = true;
                }
            }
            if (!have)
            {
                have = TrySampleFreecamSurface(range, out hitDistance);
            }

            float target, stopDownTo, pullTime;
            if (have)
            {
                m_afNoSubjectTimer = 0f;
                // A character, or the first sample after the target was dropped, is adopted at
                // once.
                if (fresh || !m_afHasTarget)
                {
                    m_afTarget = hitDistance;
                    m_afHasTarget = true;
                    m_afJumpTimer = 0f;
                }
                else if (Mathf.Abs(Mathf.Log(hitDistance / m_afTarget)) < AfSameSurface)
                {
                    // Same surface, within about 16 percent: the target tracks it directly, as
                    // with a target of 10 and a sample of 11.
                    m_afTarget = hitDistance;
                    m_afJumpTimer = 0f;
                }
                else
                {
                    // A different depth is only trusted once it holds steady for
                    // AfRetargetDelay, so brief flicker doesn't pull focus.
                    if (m_afJumpTimer > 0f && Mathf.Abs(Mathf.Log(hitDistance / m_afJumpDepth)) < AfSameSurface)
                        m_afJumpTimer += dt;
                    else
                        m_afJumpTimer = dt;
                    // A different depth, such as 20 against a target of 10, starts a timer that
                    // keeps running while consecutive samples stay within 16 percent of each
                    // other, and retargets after 0.12 s, about eight frames at 60 fps.
                    m_afJumpDepth = hitDistance;
                    if (m_afJumpTimer >= AfRetargetDelay)
                    {
                        m_afTarget = hitDistance;
                        m_afJumpTimer = 0f;
                    }
                }
                target = m_afTarget;
                // Starts from the configured aperture and only ever raises the f-number.
                stopDownTo = aperture;
                if (freecamSharpZone.Value > 0.001f)
                {
                    // Stops down only as far as needed for the minimum sharp zone; never opens
                    // up wider than the configured aperture.
                    float hyperfocal = hitDistance * 1000f;
                    // The focus distance is converted to millimetres. Example: sharp zone 0.2,
                    // focal length 50, subject at 5 m gives 0.2 x 2500 / (0.03 x 5000) = 3.33, so
                    // an aperture of 2 stops down to about 3.3; a subject at 20 m needs about 0.83
                    // and keeps 2.
                    float stopFor = freecamSharpZone.Value * focalLength * focalLength / (AfCircleOfConfusion * hyperfocal);
                    stopDownTo = Mathf.Max(stopDownTo, stopFor);
                }
                // Character subjects pull in within at most 0.2 s; surfaces use the configured
                // pull time.
                pullTime = fresh ? Mathf.Min(freecamFocusPullTime.Value, 0.2f) : freecamFocusPullTime.Value;
            }
            else
            {
                // Nothing sampled: hold the last target and aperture until the delay passes, then
                // ease out to the far focus distance and far aperture over the far pull time.
                m_afNoSubjectTimer += dt;
                // Holds on the last target for the lost-subject delay before easing out to far focus.
                m_afJumpTimer = 0f;
                if (m_afNoSubjectTimer < freecamLostSubjectDelay.Value)
                {
                    target = m_afTarget;
                    stopDownTo = aperture;
                    pullTime = freecamFocusPullTime.Value;
                }
                else
                {
                    // Dropping the target means the next sample is adopted immediately.
                    m_afHasTarget = false;
                    target = freecamFarFocusDistance.Value;
                    stopDownTo = freecamFarFocusAperture.Value;
                    pullTime = freecamFarPullTime.Value;
                }
            }

            // A 0.02 s floor keeps SmoothDamp's smooth time positive.
            pullTime = Mathf.Max(pullTime, 0.02f);
            // Smoothing logs makes equal ratios take equal time: 1 to 2 m moves as fast as 50 to
            // 100 m. Focus is floored at 0.5 and the aperture clamped to 0.1 through 32 before
            // taking the log.
            m_afLogFocus = Mathf.SmoothDamp(m_afLogFocus, Mathf.Log(Mathf.Max(target, 0.5f)), ref m_afLogFocusVel, pullTime);
            m_afLogAperture = Mathf.SmoothDamp(m_afLogAperture, Mathf.Log(Mathf.Clamp(stopDownTo, 0.1f, 32f)), ref m_afLogApertureVel, pullTime);

            float currentFocus = Mathf.Exp(m_afLogFocus);
            float currentAperture = Mathf.Clamp(Mathf.Exp(m_afLogAperture), 0.1f, 32f);

            // Stored as the shared current values and written straight into the depth-of-field
            // settings.
            m_currentFocusDistance = currentFocus;
            m_currentAperture = currentAperture;
            m_dof.focusDistance.value = currentFocus;
            m_dof.aperture.value = currentAperture;
        }

        //  Presets

        private static string[] GetPresetNames()
        {
            // Creates the presets folder on first use so listing works on a fresh install.
            string dir = Path.Combine(Paths.ConfigPath, "OutwardCinecam", "Presets");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // File names without .json, leaving out any file named None, sorted
            // case-insensitively, with None always first.
            IEnumerable<string> names = Directory.GetFiles(dir, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => n != "None")
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            return new[] { "None" }.Concat(names).ToArray();
        }

        // Shows or hides the game's own camera; its matrices are reset when it comes back.
        private void SetGameCameraActive(bool on)
        {
            // Hides the game camera while the clone renders and brings it back afterwards; without
            // a player or its camera it does nothing.
            if (m_localPlayer == null || m_localPlayer.CharacterCamera == null)
                return;
            Camera gameCam = m_localPlayer.CharacterCamera.CameraScript;
            if (gameCam == null)
                return;
            gameCam.gameObject.SetActive(on);
            if (on)
            {
                // Matrices are reset on reactivation because LateUpdate overwrote them with the
                // clone's.
                gameCam.ResetWorldToCameraMatrix();
                gameCam.ResetProjectionMatrix();
            }
        }

        /// <summary>
        /// Snapshot of every setting PresetData covers, stamped with the current preset version;
        /// loading also uses it as the base that file values overwrite.
        /// </summary>
        private PresetData BuildPresetFromCurrent()
        {
            return new PresetData
            {
                presetVersion = CurrentPresetVersion,
                globalBypass = globalPPBypass.Value,
                dofNormEnabled = enableDofNormalPlay.Value, dofNormAp = dofNormalAperture.Value, dofNormFocal = dofNormalFocalLength.Value, dofNormOffset = dofNormalOffset.Value,
                cgEnabled = enableColorGrading.Value, cgTemp = cgTemperature.Value, cgTint = cgTint.Value, cgExposure = cgPostExposure.Value, cgSat = cgSaturation.Value, cgContrast = cgContrast.Value,
                bloomEnabled = enableBloom.Value, bloomInt = bloomIntensity.Value, bloomThresh = bloomThreshold.Value,
                vigEnabled = enableVignette.Value, vigInt = vignetteIntensity.Value, vigSmooth = vignetteSmoothness.Value,
                chromEnabled = enableChromatic.Value, chromInt = chromaticIntensity.Value,
                grainEnabled = enableGrain.Value, grainInt = grainIntensity.Value, grainSize = grainSize.Value,
                aoEnabled = enableAO.Value, aoInt = aoIntensity.Value,
                ssrEnabled = enableSSR.Value, ssrQual = (int)ssrQuality.Value,
                aaMode = (int)aaMode.Value,
                dirSwitchTime = directorSwitchTime.Value, occlCutTime = occlusionCutTime.Value, dirDynFOV = directorDynamicFOV.Value, gimbalSmooth = gimbalSmoothing.Value, trackSpeed = trackingSpeed.Value, hideHudCine = hideHudInCinematic.Value,
                syncHead = syncCharacterHeading.Value,
                headingIndSize = headingIndicatorSize.Value,
                dirMinH = dirMinHeight.Value, dirMaxH = dirMaxHeight.Value,
                dirMinDistP = dirMinDistPlace.Value, dirMaxDistP = dirMaxDistPlace.Value,
                dirMinF = dirMinFov.Value, dirMaxF = dirMaxFov.Value, dirZoomAgg = dirZoomAggression.Value,
                wStatic = weightStatic.Value, wTripod = weightTripod.Value, wChase = weightChase.Value, wSlider = weightSlider.Value,
                dofDirEnabled = enableDofDirector.Value, dofDirAp = dofCineAperture.Value, dofDirFocal = dofCineFocalLength.Value,
                dirLetterbox = enableLetterboxing.Value, dirActionCam = enableCombatActionCam.Value, dirShake = enableCameraShake.Value, shakeInt = shakeIntensity.Value, shakeSpd = shakeSpeed.Value,
                hideHudFree = hideHudInFreecam.Value,
                fcRange = freecamAutofocusRange.Value, fcPullTime = freecamFocusPullTime.Value, fcFarPullTime = freecamFarPullTime.Value, fcLostDelay = freecamLostSubjectDelay.Value, fcFarDist = freecamFarFocusDistance.Value, fcFarAp = freecamFarFocusAperture.Value, fcPreferChars = freecamPreferCharacters.Value, fcSharpZone = freecamSharpZone.Value,
            };
        }

        /// <summary>
        /// Writes every field back to its config entry; each assignment can fire SettingChanged,
        /// and out-of-range values are clamped by the entry. Callers suspend auto-save so the file
        /// is written once.
        /// </summary>
        private void ApplyPreset(PresetData data)
        {
            globalPPBypass.Value = data.globalBypass;
            enableDofNormalPlay.Value = data.dofNormEnabled; dofNormalAperture.Value = data.dofNormAp; dofNormalFocalLength.Value = data.dofNormFocal; dofNormalOffset.Value = data.dofNormOffset;
            enableColorGrading.Value = data.cgEnabled; cgTemperature.Value = data.cgTemp; cgTint.Value = data.cgTint; cgPostExposure.Value = data.cgExposure; cgSaturation.Value = data.cgSat; cgContrast.Value = data.cgContrast;
            enableBloom.Value = data.bloomEnabled; bloomIntensity.Value = data.bloomInt; bloomThreshold.Value = data.bloomThresh;
            enableVignette.Value = data.vigEnabled; vignetteIntensity.Value = data.vigInt; vignetteSmoothness.Value = data.vigSmooth;
            enableChromatic.Value = data.chromEnabled; chromaticIntensity.Value = data.chromInt;
            enableGrain.Value = data.grainEnabled; grainIntensity.Value = data.grainInt; grainSize.Value = data.grainSize;
            enableAO.Value = data.aoEnabled; aoIntensity.Value = data.aoInt;
            enableSSR.Value = data.ssrEnabled; ssrQuality.Value = (ScreenSpaceReflectionPreset)data.ssrQual;
            aaMode.Value = (PostProcessLayer.Antialiasing)data.aaMode;
            directorSwitchTime.Value = data.dirSwitchTime; occlusionCutTime.Value = data.occlCutTime; directorDynamicFOV.Value = data.dirDynFOV;
            gimbalSmoothing.Value = data.gimbalSmooth; trackingSpeed.Value = data.trackSpeed; hideHudInCinematic.Value = data.hideHudCine;
            syncCharacterHeading.Value = data.syncHead;
            headingIndicatorSize.Value = data.headingIndSize;
            dirMinHeight.Value = data.dirMinH; dirMaxHeight.Value = data.dirMaxH;
            dirMinDistPlace.Value = data.dirMinDistP; dirMaxDistPlace.Value = data.dirMaxDistP;
            dirMinFov.Value = data.dirMinF; dirMaxFov.Value = data.dirMaxF; dirZoomAggression.Value = data.dirZoomAgg;
            weightStatic.Value = data.wStatic; weightTripod.Value = data.wTripod; weightChase.Value = data.wChase; weightSlider.Value = data.wSlider;
            enableDofDirector.Value = data.dofDirEnabled; dofCineAperture.Value = data.dofDirAp; dofCineFocalLength.Value = data.dofDirFocal;
            enableLetterboxing.Value = data.dirLetterbox; enableCombatActionCam.Value = data.dirActionCam; enableCameraShake.Value = data.dirShake; shakeIntensity.Value = data.shakeInt; shakeSpeed.Value = data.shakeSpd;
            hideHudInFreecam.Value = data.hideHudFree;
            freecamAutofocusRange.Value = data.fcRange; freecamFocusPullTime.Value = data.fcPullTime; freecamFarPullTime.Value = data.fcFarPullTime; freecamLostSubjectDelay.Value = data.fcLostDelay; freecamFarFocusDistance.Value = data.fcFarDist; freecamFarFocusAperture.Value = data.fcFarAp; freecamPreferCharacters.Value = data.fcPreferChars; freecamSharpZone.Value = data.fcSharpZone;
        }

        private void InvalidatePresetList()
        {
            // Forces the next CurrentPresetNames call to read the folder.
            m_presetNames = null;
        }

        private string[] CurrentPresetNames()
        {
            // The drawer runs on every GUI event, so the folder is re-read at most every two
            // seconds, or at once after invalidation.
            if (m_presetNames == null || Time.realtimeSinceStartup - m_presetNamesTime > 2f)
            {
                try
                {
                    m_presetNames = GetPresetNames();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[Cinecam] Could not read the presets folder: {ex.Message}");
                    // On error the previous list is kept, or None alone if there was none.
                    if (m_presetNames == null)
                        m_presetNames = new[] { "None" };
                }
                // Stamped on failure too, so a failing folder is retried every two seconds and not
                // on every event.
                m_presetNamesTime = Time.realtimeSinceStartup;
            }
            return m_presetNames;
        }

        // Preset selector drawn as a list of buttons instead of a dropdown menu: the stock
        // SettingChanged hook still does the actual load, so this never has to guess when a
        // value finished changing. Clicking the one already loaded loads it again.
        private void DrawPresetList(ConfigEntryBase entry)
        {
            // Immediate-mode drawing: one full-width button per name, the selected one tinted
            // green.
            string[] names = CurrentPresetNames();
            string current = presetDropdown.Value;
            string clicked = null;
            Color defaultBg = GUI.backgroundColor;
            GUILayout.BeginVertical();
            foreach (string name in names)
            {
                GUI.backgroundColor = name == current ? new Color(0.55f, 0.95f, 0.55f) : defaultBg;
                if (GUILayout.Button(name, GUILayout.ExpandWidth(true)))
                    clicked = name;
            }
            GUILayout.EndVertical();
            // The background colour is restored so the rest of the panel draws unaffected.
            GUI.backgroundColor = defaultBg;
            if (clicked == null)
                return;
            // A different name goes through the setting, which fires SettingChanged and loads it.
            if (clicked != current)
            {
                presetDropdown.Value = clicked; // fires SettingChanged, which loads it.
            }
            else if (clicked != "None")
            {
                // Clicking the selected name fires no change event, so it is reloaded directly;
                // None is never loaded.
                LoadPresetFromJSON(clicked);
            }
        }

        // Filesystem-safe names via invalid char filter
        private void SavePresetToJSON()
        {
            // An empty name does nothing and leaves the status untouched.
            if (string.IsNullOrEmpty(presetSaveName.Value)) return;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Each invalid character becomes an underscore, so a:b becomes a_b.
            string cleanName = string.Join("_", presetSaveName.Value.Split(invalidChars));

            // None is reserved for the empty choice in the list.
            if (cleanName == "None")
            {
                presetStatus.Value = "ERROR: 'None' is reserved, please pick another name.";
                return;
            }

            // Pretty-printed JSON; an existing file with the same name is overwritten.
            string json = JsonUtility.ToJson(BuildPresetFromCurrent(), true);
            string dir = Path.Combine(Path.Combine(Paths.ConfigPath, "OutwardCinecam"), "Presets");
            string path = Path.Combine(dir, cleanName + ".json");
            File.WriteAllText(path, json);
            Logger.LogInfo($"Successfully saved preset to: {path}");
            // The cached list is dropped so the new file appears, and selecting it fires
            // SettingChanged, which loads the file just written with the same values.
            InvalidatePresetList();
            presetDropdown.Value = cleanName;
            presetStatus.Value = $"SUCCESS: Saved '{cleanName}.json'!";
        }

        // Applies a preset with saving deferred until every value is set.
        // Missing fields keep their current values
        private void LoadPresetFromJSON(string fileName)
        {
            // A name without a file is ignored silently.
            string path = Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "OutwardCinecam"), "Presets"), fileName + ".json");
            if (!File.Exists(path)) return;

            // Auto-save is suspended so applying dozens of values writes the file once, in the
            // finally block.
            bool previousSaveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Version 0 marks "predates versioning" for the upgrade step below.
                PresetData defaults = BuildPresetFromCurrent();
                // Defaults come from the current values, so any field absent from the file keeps
                // the current setting.
                defaults.presetVersion = 0;
                // FromJsonOverwrite replaces only fields present in the JSON.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), defaults);
                UpgradePreset(defaults);
                ApplyPreset(defaults);
                Logger.LogInfo($"Successfully loaded preset: {fileName}");
                presetStatus.Value = $"SUCCESS: Loaded '{fileName}' preset!";
            }
            catch (Exception ex)
            {
                // A file that fails to parse is logged and reported in the status, and settings
                // stay as they were because ApplyPreset only runs after parsing.
                Logger.LogError($"Failed to load preset '{fileName}': {ex.Message}");
                presetStatus.Value = $"ERROR: '{fileName}.json' is corrupted or formatted incorrectly.";
            }
            finally
            {
                Config.SaveOnConfigSet = previousSaveOnSet;
                // The save runs on success and failure alike.
                Config.Save();
            }
        }

        // Brings a preset saved by an older version up to the current preset version.
        private static void UpgradePreset(PresetData data)
        {
            // Stamps the current version onto the loaded data before it is applied.
            data.presetVersion = CurrentPresetVersion;
        }

        //  Director Mode shot selection and placement

        // Over-the-shoulder pose behind the followed character, looking at the locked enemy
        // (or ahead of the character when nothing is locked).
        private void GetActionCamPose(out Vector3 desiredPos, out Vector3 lookTarget)
        {
            // Starts from the character's facing, with a look point five units ahead of its
            // centre.
            Character host = m_cameraTarget;
            Vector3 vizFacing = host.transform.forward;
            lookTarget = host.CenterPosition + vizFacing * 5f;

            Character lockedEnemy = host.TargetingSystem != null ? host.TargetingSystem.LockedCharacter : null;
            if (lockedEnemy != null)
            {
                // With a lock, faces from the character toward the enemy and looks at the enemy's
                // centre.
                vizFacing = (lockedEnemy.CenterPosition - host.CenterPosition).normalized;
                lookTarget = lockedEnemy.CenterPosition;
            }

            // Flattened so the camera stays upright.
            vizFacing.y = 0f;
            // If flattening leaves nothing, as with an enemy straight above or below, falls back
            // to the character's flat forward, then to world forward.
            if (vizFacing.sqrMagnitude < 0.0001f)
            {
                vizFacing = host.transform.forward;
                vizFacing.y = 0f;
                if (vizFacing.sqrMagnitude < 0.0001f)
                {
                    vizFacing = Vector3.forward;
                }
            }
            vizFacing.Normalize();
            // The right-hand side comes from up crossed with the facing.
            Vector3 rightDir = Vector3.Cross(Vector3.up, vizFacing).normalized;
            // Pose relative to the character's centre: 2.5 back, 1.25 to the right and 0.6 up.
            desiredPos = host.CenterPosition - vizFacing * 2.5f + rightDir * 1.25f + new Vector3(0f, 0.6f, 0f);

            // Pull the camera in front of any wall between the shoulder and the desired spot.
            Vector3 shoulderAnchor = host.CenterPosition + Vector3.up * 0.5f;
            // A 0.3 sphere cast from half a unit above the centre to the pose; on a hit the camera
            // is placed at the hit distance along that line.
            Vector3 toCam = desiredPos - shoulderAnchor;
            float toCamLength = toCam.magnitude;
            if (toCamLength > 0.01f)
            {
                Vector3 dir = toCam / toCamLength;
                RaycastHit wallHit;
                if (TrySphereCastWorld(shoulderAnchor, 0.3f, dir, toCamLength, out wallHit))
                    desiredPos = shoulderAnchor + dir * wallHit.distance;
            }
        }

        /// <summary>
        /// Jumps straight to the action-cam pose without smoothing, building the clone if needed
        /// and resetting motion state and timers.
        /// </summary>
        private void SnapToActionCam()
        {
            if (m_cameraTarget == null) return;
            if (m_camera == null) BuildCinematicCamera();
            if (!HasCamera) return;

            GetActionCamPose(out Vector3 desiredPos, out Vector3 lookTarget);

            CinemaCameraTrans.position = desiredPos;
            Quaternion lookRot;
            if (TryLookRotation(lookTarget - desiredPos, out lookRot))
                CinemaCameraTrans.rotation = lookRot;

            // Clears shake and velocities so the shot's first LateUpdate starts from rest.
            m_lastShake = Quaternion.identity;
            m_chaseCurrentVel = Vector3.zero;
            m_sliderCurrentVel = Vector3.zero;

            m_directorTimer = 0f;
            m_occlusionTimer = 0f;
            m_needsHeadingSync = true;
        }
        /// <summary>
        /// Tries up to six random spots around the target and returns the one with the clearest
        /// line from a point one unit above the target, along with the raw offset chosen for it.
        /// </summary>
        private Vector3 PickSpawnPosition(Vector3 playerPos, out Vector3 rawOffset)
        {
            // Range ends are reordered so reversed settings still work.
            float minH = Mathf.Min(dirMinHeight.Value, dirMaxHeight.Value);
            float maxH = Mathf.Max(dirMinHeight.Value, dirMaxHeight.Value);
            float minD = Mathf.Min(dirMinDistPlace.Value, dirMaxDistPlace.Value);
            float maxD = Mathf.Max(dirMinDistPlace.Value, dirMaxDistPlace.Value);

            Vector3 shoulder = playerPos + Vector3.up * 1f;

            Vector3 bestPos = playerPos;
            Vector3 bestOffset = Vector3.zero;
            // Starts at -1 so the first attempt is always kept.
            float bestClearance = -1f;

            for (int attempt = 0; attempt < 6; attempt++)
            {
                float randomH = UnityEngine.Random.Range(minH, maxH);
                float randomD = UnityEngine.Random.Range(minD, maxD);
                float hAngle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                // Offset on a cylinder: random angle around the target, random horizontal radius,
                // random height.
                Vector3 offset = new Vector3(Mathf.Sin(hAngle) * randomD, randomH, Mathf.Cos(hAngle) * randomD);
                Vector3 candidatePos = playerPos + offset;

                Vector3 delta = candidatePos - shoulder;
                float deltaLength = delta.magnitude;
                Vector3 currentDir = deltaLength > 0.001f ? delta / deltaLength : Vector3.forward;
                float clearanceAlongDir = deltaLength;
                Vector3 safePos = candidatePos;

                RaycastHit hit;
                // A blocked candidate is replaced by a point before the hit, backed off by the
                // smaller of 1 unit and half the hit distance: a hit at 4 backs off 1, a hit at 1
                // backs off 0.5.
                if (TryRaycastWorld(shoulder, candidatePos, out hit))
                {
                    clearanceAlongDir = hit.distance;
                    safePos = hit.point - currentDir * Mathf.Min(1f, hit.distance * 0.5f);
                }

                // Keep the candidate with the most open line of sight from the shoulder, and
                // stop early once one is clear enough.
                if (clearanceAlongDir > bestClearance)
                {
                    bestClearance = clearanceAlongDir;
                    bestPos = safePos;
                    bestOffset = offset;
                }
                // Stops early once the line is clear for at least 3 units, or for its full length
                // if that is shorter.
                if (clearanceAlongDir >= Mathf.Min(3f, deltaLength))
                    break;
            }

            // The raw offset is returned even if the position was pulled in; the chase shot uses
            // it as its target-relative offset.
            rawOffset = bestOffset;
            return bestPos;
        }

        /// <summary>
        /// Starts a new director shot: draws a shot type, places and aims the camera, and hands the
        /// character back to the player. Returns early without a target or camera.
        /// </summary>
        private void DropCinematicCamera()
        {
            if (m_cameraTarget == null) return;
            if (m_camera == null) BuildCinematicCamera();
            if (!HasCamera) return;

            m_directorTimer = 0f;
            m_occlusionTimer = 0f;
            m_needsHeadingSync = true;
            // Fresh per-cut zoom multiplier for ComputeDirectorFov.
            m_currentCutZoomFactor = UnityEngine.Random.Range(0.4f, 2.2f);
            m_sliderCurrentVel = Vector3.zero;
            m_chaseCurrentVel = Vector3.zero;
            m_lastShake = Quaternion.identity;

            int wStatic = weightStatic.Value;
            int wTripod = weightTripod.Value;
            int wChase = weightChase.Value;
            int wSlider = weightSlider.Value;

            int totalWeight = wStatic + wTripod + wChase + wSlider;

            // All weights at zero fall back to Tripod Pan.
            if (totalWeight <= 0)
            {
                m_currentShotType = DirectorShotType.TripodPan;
            }
            else
            {
                // Bands as wide as each weight. With 25 each: 0-24 static, 25-49 tripod, 50-74
                // chase, 75-99 slider.
                int rand = UnityEngine.Random.Range(0, totalWeight);

                if (rand < wStatic)
                {
                    m_currentShotType = DirectorShotType.LockedStatic;
                }
                else if (rand < wStatic + wTripod)
                {
                    m_currentShotType = DirectorShotType.TripodPan;
                }
                else if (rand < wStatic + wTripod + wChase)
                {
                    m_currentShotType = DirectorShotType.Chase;
                }
                else
                {
                    m_currentShotType = DirectorShotType.Slider;
                }
            }

            Vector3 playerPos = m_cameraTarget.transform.position;
            Vector3 desiredRawOffset;
            Vector3 finalSpawnPos = PickSpawnPosition(playerPos, out desiredRawOffset);

            // Chase keeps the chosen offset; the slider gets a random flat direction and a speed
            // between 0.5 and 3.5.
            if (m_currentShotType == DirectorShotType.Chase)
            {
                m_chaseWorldOffset = desiredRawOffset;
            }
            else if (m_currentShotType == DirectorShotType.Slider)
            {
                float randomAngle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                m_sliderDirection = new Vector3(Mathf.Sin(randomAngle), 0, Mathf.Cos(randomAngle)).normalized;
                m_sliderSpeed = UnityEngine.Random.Range(0.5f, 3.5f);
            }

            // The player keeps control of the character while Director Mode runs.
            ReleaseKeyboardToPlayer();

            // Frozen: the camera takes no manual input while the player controls the character.
            m_active = true;
            m_isFrozen = true;

            m_camera.enabled = true;
            m_camera.gameObject.SetActive(true);

            CinemaCameraTrans.position = finalSpawnPos;

            // Follow bookkeeping starts from the target's current position.
            m_targetTrans = m_cameraTarget.transform;
            m_targetLastPos = m_targetTrans.position;

            Quaternion targetRot;
            // Aims at the point above the target immediately, before any follow smoothing.
            if (TryLookRotation((m_targetTrans.position + m_lookAtOffset) - finalSpawnPos, out targetRot))
                CinemaCameraTrans.rotation = targetRot;

            // The field of view is set outright at the cut, from the spawn distance or the
            // original FOV.
            m_camera.fieldOfView = directorDynamicFOV.Value ? ComputeDirectorFov(Vector3.Distance(finalSpawnPos, playerPos)) : m_originalFov;

            // Locked static shots never turn; every other regular shot turns toward the target in
            // ApplyFollow.
            if (m_currentShotType == DirectorShotType.LockedStatic)
            {
                m_state = VideoCamState.NORMAL;
            }
            else
            {
                m_state = VideoCamState.FOLLOW_ROT;
            }

            // Hides the game's camera and clears its look-at target while the clone renders.
            if (m_localPlayer != null && m_localPlayer.CharacterCamera != null)
            {
                SetGameCameraActive(false);
                m_localPlayer.CharacterCamera.LookAtTransform = null;
            }

            if (m_cameraTarget != null && m_cameraTarget.Visuals != null)
            {
                m_cameraTarget.Visuals.gameObject.SetActive(true);
            }
        }

        //  Cast / Freeze

        private void PrepareCamCast()
        {
            // Stops casting and removes the marker when there is no player camera or nothing to
            // turn on.
            if (m_localPlayer == null || m_localPlayer.CharacterCamera == null || m_localPlayer.CharacterCamera.CameraScript == null || !CanActivateCamera)
            {
                if (m_indicatorObj != null) Destroy(m_indicatorObj);
                isCasting = false;
                return;
            }

            // The marker sphere is built once per cast, without a collider.
            if (m_indicatorObj == null)
            {
                m_indicatorObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(m_indicatorObj.GetComponent<Collider>());
                m_indicatorObj.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                Renderer r = m_indicatorObj.GetComponent<Renderer>();
                if (r != null) r.material.color = Color.cyan;
            }

            RaycastHit aimHit;
            // The marker follows the aim point while the key is held; with no hit it stays where
            // it was.
            if (TryGetAimPoint(m_localPlayer.CharacterCamera.CameraScript, out aimHit))
                m_indicatorObj.transform.position = aimHit.point;

            // Release places the camera and ends casting.
            if (aimTeleportKey.Value.IsUp())
            {
                CastFollowCam(true);
                if (m_indicatorObj != null) Destroy(m_indicatorObj);
                isCasting = false;
            }
        }

        /// <summary>
        /// With true, places a frozen follow camera at the aim point or at atPos; with false, turns
        /// the view off.
        /// </summary>
        private void CastFollowCam(bool _active, Transform atPos = null)
        {
            if (_active)
            {
                if (m_localPlayer == null || m_localPlayer.CharacterCamera == null || m_localPlayer.CharacterCamera.CameraScript == null) return;
                if (m_camera == null) BuildCinematicCamera();
                if (!HasCamera) return;

                RaycastHit hit;
                // Nothing happens unless the centre ray hits something.
                if (TryGetAimPoint(m_localPlayer.CharacterCamera.CameraScript, out hit))
                {
                    // Frozen like a director shot: the player keeps control of the character.
                    ReleaseKeyboardToPlayer();

                    m_active = true;
                    m_isFrozen = true;
                    m_lastShake = Quaternion.identity;

                    m_camera.enabled = true;
                    m_camera.gameObject.SetActive(true);

                    // Follows the framed character, or the local player if none.
                    m_targetTrans = (m_cameraTarget != null ? m_cameraTarget : m_localPlayer).transform;
                    m_targetLastPos = m_targetTrans.position;
                    m_state = VideoCamState.FOLLOW_ROT;

                    SetGameCameraActive(false);

                    // atPos overrides the aim point, though the aim ray must still have hit.
                    if (atPos != null)
                    {
                        CinemaCameraTrans.position = atPos.position;
                    }
                    else
                    {
                        CinemaCameraTrans.position = hit.point;
                    }

                    if (m_localPlayer.Visuals != null)
                    {
                        m_localPlayer.Visuals.gameObject.SetActive(true);
                    }

                    m_localPlayer.CharacterCamera.LookAtTransform = null;
                }
            }
            else
            {
                SetCameraActive(false);
            }
        }

        /// <summary>
        /// The one place where the free view is switched on or off; on entry it records the mouse
        /// owner and captures the keyboard, on exit it resets modes, matrices and the framed
        /// character.
        /// </summary>
        private void SetCameraActive(bool _active)
        {
            Stopwatch ltSw = logLoadTiming.Value ? Stopwatch.StartNew() : null;
            if (ltSw != null) Logger.LogInfo($"[Cinecam] SetCameraActive({_active}) begin");
            if (_active && m_camera == null) BuildCinematicCamera();
            LogStep(ltSw, "build cinematic camera (if needed)");
            // Turning on without a clone does nothing; turning off always proceeds.
            if (_active && !HasCamera) return;

            m_active = _active;
            // Every switch clears freezing, so the free camera starts under manual control.
            m_isFrozen = false;
            m_lastShake = Quaternion.identity;

            if (!_active)
            {
                m_isDirectorActive = false;
                // A director shot type must not outlive the mode, or a later frozen camera skips
                // its follow as if the action cam were aiming.
                m_currentShotType = DirectorShotType.LockedStatic;

                // Field of view goes back to the main camera's value, and the game camera's
                // matrices back to Unity's defaults.
                if (HasCamera)
                {
                    m_camera.fieldOfView = m_originalFov;
                }
                if (m_localPlayer != null && m_localPlayer.CharacterCamera != null && m_localPlayer.CharacterCamera.CameraScript != null)
                {
                    m_localPlayer.CharacterCamera.CameraScript.ResetWorldToCameraMatrix();
                    m_localPlayer.CharacterCamera.CameraScript.ResetProjectionMatrix();
                }
            }
            LogStep(ltSw, "matrix reset");

            if (HasCamera)
            {
                m_camera.enabled = _active;
                m_camera.gameObject.SetActive(_active);
            }
            LogStep(ltSw, "toggle cinematic camera object");

            // Leaving drops the follow target and returns framing to the local player, with the
            // game camera placed behind the player.
            if (!_active)
            {
                m_targetTrans = null;
                m_cameraTarget = m_localPlayer;
                if (m_localPlayer != null && m_localPlayer.CharacterCamera != null)
                {
                    m_localPlayer.CharacterCamera.SetCameraBehindPlayer();
                }
            }

            LogStep(ltSw, "SetCameraBehindPlayer");

            if (m_localPlayer != null)
            {
                if (m_localPlayer.CharacterCamera != null)
                {
                    // The clone takes the game camera's pose on both entry and exit, so entering
                    // starts exactly where the player was looking.
                    if (HasCamera)
                    {
                        CinemaCameraTrans.position = m_localPlayer.CharacterCamera.CameraScript.transform.position;
                        CinemaCameraTrans.forward = m_localPlayer.CharacterCamera.CameraScript.transform.forward;
                    }

                    SetGameCameraActive(!_active);
                    LogStep(ltSw, "game camera + audio listener toggle");
                }
                else if (HasCamera)
                {
                    // Without a game camera the clone starts at the character's centre, facing its
                    // forward.
                    CinemaCameraTrans.position = m_localPlayer.CenterPosition;
                    CinemaCameraTrans.forward = m_localPlayer.transform.forward;
                }

                if (m_localPlayer.Visuals != null)
                {
                    m_localPlayer.Visuals.gameObject.SetActive(true);
                }
                if (m_localPlayer.CharacterCamera != null)
                {
                    m_localPlayer.CharacterCamera.LookAtTransform = null;
                }

                // The owner is recorded only on entry; exiting reuses that value to hand control
                // back.
                if (_active)
                {
                    m_previousMouseOwner = ControlsInput.GetMouseOwner();
                }
            }
            LogStep(ltSw, "visuals / look-at / mouse owner");

            // Capture on entry; on exit the forced release returns control even if the flag says
            // it was never taken.
            if (m_previousMouseOwner != -1)
            {
                if (_active)
                {
                    CaptureKeyboardFromPlayer();
                }
                else
                {
                    ReleaseKeyboardToPlayer(force: true);
                }
            }
            LogStep(ltSw, "keyboard handoff");
        }

        private void FreezeFreeCam()
        {
            if (m_previousMouseOwner == -1)
                return; // Nothing captured, nothing to hand off - see CaptureKeyboardFromPlayer/ReleaseKeyboardToPlayer.

            // Toggles between flying, where the camera owns the keyboard, and frozen, where the
            // player owns it.
            if (m_isFrozen)
            {
                // Unfreezing: the camera takes the keyboard back from the player.
                CaptureKeyboardFromPlayer();
                m_isFrozen = false;
            }
            else
            {
                // Freezing, full handoff back to the player.
                ReleaseKeyboardToPlayer(force: true);
                m_isFrozen = true;
            }
        }

        private void ApplyFollow()
        {
            // Moves and turns the camera by the rules of m_state, then records the target
            // position.
            if (m_targetTrans == null) return;

            // Adds only the target's movement since the last call: a target that moved 0.2 forward
            // moves the camera 0.2 forward.
            if (m_state == VideoCamState.FOLLOW_POS || m_state == VideoCamState.FOLLOW_POSROT)
                CinemaCameraTrans.position += m_targetTrans.position - m_targetLastPos;

            if (m_state == VideoCamState.FOLLOW_ROT || m_state == VideoCamState.FOLLOW_POSROT)
            {
                Quaternion targetRot;
                // Turns toward the point above the target by gimbal smoothing times frame time,
                // 0.05 per frame for 3 at 60 fps.
                if (TryLookRotation((m_targetTrans.position + m_lookAtOffset) - CinemaCameraTrans.position, out targetRot))
                {
                    CinemaCameraTrans.rotation = Quaternion.Slerp(CinemaCameraTrans.rotation, targetRot, Time.deltaTime * gimbalSmoothing.Value);
                }
            }

            // Updated on every call; skipping it would make the next position follow apply all the
            // movement since then at once.
            m_targetLastPos = m_targetTrans.position;
        }

        //  Input

        private void Look()
        {
            // Raw mouse delta times 50, smoothed toward at twice the frame time, so turns keep
            // drifting briefly after the mouse stops.
            Vector2 input = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * m_mouseSens;
            m_rotInput = Vector2.Lerp(m_rotInput, input, 2f * Time.deltaTime);

            // Pitch about the camera's own right axis, yaw about world up, and a small roll
            // proportional to yaw.
            CinemaCameraTrans.Rotate(Vector3.right, -m_rotInput.y * Time.deltaTime, Space.Self);
            CinemaCameraTrans.Rotate(Vector3.up, m_rotInput.x * Time.deltaTime, Space.World);
            CinemaCameraTrans.Rotate(Vector3.forward, -m_rotInput.x * m_rotationZ * Time.deltaTime, Space.Self);

            // Roll is then eased back to zero at ten times the frame time, so turns bank briefly
            // and level out.
            Vector3 euler = CinemaCameraTrans.rotation.eulerAngles;
            euler.z = 0f;
            CinemaCameraTrans.rotation = Quaternion.Lerp(CinemaCameraTrans.rotation, Quaternion.Euler(euler), 10f * Time.deltaTime);
        }

        private void Movement()
        {
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // Alt plus scroll zooms 20 degrees per scroll unit, clamped to 10 through 120; plain
            // scroll changes speed by 1.5 per unit, never below zero.
            if (scroll != 0f)
            {
                if (Input.GetKey(KeyCode.LeftAlt))
                {
                    if (m_camera != null)
                    {
                        m_camera.fieldOfView -= scroll * 20f;
                        m_camera.fieldOfView = Mathf.Clamp(m_camera.fieldOfView, 10f, 120f);
                    }
                }
                else
                {
                    m_speed += scroll * 1.5f;
                    if (m_speed < 0f)
                        m_speed = 0f;
                }
            }

            Vector3 input = Vector3.zero;
            // WASD, Space and Left Control add speed along the camera's local axes.
            if (Input.GetKey(KeyCode.W)) input.z += m_speed;
            if (Input.GetKey(KeyCode.S)) input.z -= m_speed;
            if (Input.GetKey(KeyCode.A)) input.x -= m_speed;
            if (Input.GetKey(KeyCode.D)) input.x += m_speed;

            if (Input.GetKey(KeyCode.Space)) input.y += m_speed;
            if (Input.GetKey(KeyCode.LeftControl)) input.y -= m_speed;

            // Diagonals are clamped: W and D together give (10, 0, 10), about 14.1 long, which
            // becomes 10.
            input = Vector3.ClampMagnitude(input, m_speed);

            // Eased at twice the frame time and applied in local space, so the camera glides to a
            // stop after keys are released.
            m_currentMovement = Vector3.Lerp(m_currentMovement, input, 2f * Time.deltaTime);
            CinemaCameraTrans.Translate(m_currentMovement * Time.deltaTime, Space.Self);
        }

        //  Scene

        // Resets the camera state on every scene load and re-initializes shortly after.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are handled like single loads while IgnoreAdditiveSceneLoads is
            // false.
            if (IgnoreAdditiveSceneLoads && mode == LoadSceneMode.Additive)
                return;

            if (logLoadTiming.Value)
                Logger.LogInfo($"[Cinecam] sceneLoaded '{scene.name}' ({mode}) at {Time.realtimeSinceStartup:F2}s");

            // The game camera is shown again before state is cleared, while m_localPlayer still
            // refers to the old character.
            if (m_active)
            {
                SetGameCameraActive(true);
            }

            // Remember whether Director Mode was on, and restore it once the new scene's
            // camera and target are ready.
            m_pendingDirectorRestore |= m_isDirectorActive;
            // Every view ends; OR-ing into the pending flag keeps the restore request through
            // several loads in a row.
            m_isDirectorActive = false;

            m_active = false;
            m_isFrozen = false;
            m_cameraReady = false;
            m_lastShake = Quaternion.identity;
            // A cast in progress is abandoned and its marker removed.
            isCasting = false;
            if (m_indicatorObj != null) Destroy(m_indicatorObj);

            ReleaseKeyboardToPlayer();

            // A single-mode load replaces the scene; the clone is rebuilt on demand.
            DeactivateOldCamera();
            // After a single load the clone is destroyed and rebuilt on demand; after an additive
            // load it is only turned off.
            if (mode == LoadSceneMode.Single && m_camera != null)
            {
                Destroy(m_camera.gameObject);
                m_camera = null;
            }

            // The HUD is restored and the manual toggle cleared, so the new scene starts with the
            // HUD visible.
            SetUIVisible(true);
            m_hudManuallyHidden = false;
            // Player and target are looked up again by Update.
            m_cameraTarget = null;
            m_localPlayer = null;
            m_wasDead = false;

            // Any earlier delayed InitCamera is cancelled before a new one is scheduled 0.1 s out;
            // m_initPending blocks the Update retry until that call runs.
            CancelInvoke("InitCamera");
            m_initPending = true;
            Invoke("InitCamera", 0.1f);
        }

        /// <summary>
        /// Puts back what this plugin changed on the game's objects and destroys its own runtime
        /// objects.
        /// </summary>
        private void OnDestroy()
        {
            if (m_active)
            {
                SetGameCameraActive(true);
            }

            ReleaseKeyboardToPlayer();

            SceneManager.sceneLoaded -= OnSceneLoaded;
            SetUIVisible(true);
            // The main layer returns to its recorded AA mode.
            if (m_mainPpLayer != null) m_mainPpLayer.antialiasingMode = m_mainOriginalAA;
            if (m_globalVolumeObj != null)
            {
                Destroy(m_globalVolumeObj);
            }
            if (m_profile != null)
            {
                // The effect settings were created at runtime by AddSettings, so each is destroyed
                // along with the profile.
                foreach (PostProcessEffectSettings settings in m_profile.settings)
                {
                    if (settings != null)
                    {
                        Destroy(settings);
                    }
                }
                Destroy(m_profile);
            }
            if (m_letterboxCanvas != null) Destroy(m_letterboxCanvas);
            if (m_indicatorObj != null) Destroy(m_indicatorObj);
            if (m_headingIndicator != null) Destroy(m_headingIndicator);
        }
    }
}
