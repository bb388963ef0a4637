/*
 * End-to-end tests of the plug-in's main features. Each test starts a fresh host in its own
 * GameFolder, sends it command lines and checks what comes back: status-line fields, the config
 * file, the settings panel or the fx listing. The helpers declared here are shared with RuleTests
 * through using static. Tuning prefixes fine-tuning settings, Player1Look is the point cameras are
 * expected to aim at for the first player, and OnlyStaticShots zeroes three shot weights so that
 * Director Mode picks among the rest.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static OutwardCinecam.Tests.GameFolder;

namespace OutwardCinecam.Tests
{
    /// <summary>One test a job of the plug-in, driven through the example host.</summary>
    public class JobTests
    {
        internal const string Tuning = "set 05. Director Mode: Fine Tuning/";
        /// <summary>
        /// The tests expect this point to move with the player: after "move Player1 3 0 0" they aim
        /// at (3, 1.5, 0).
        /// </summary>
        internal static readonly Vector3 Player1Look = new Vector3(0f, 1.5f, 0f);

        /// <summary>
        /// Passes when the angle between the camera's fwd and the line from its pos to the point is
        /// under the tolerance; the status line serves as the failure message. For example, a
        /// camera at (0,2.5,-4) aiming at (0,1.5,0) needs fwd tilted about 14 degrees below
        /// horizontal, since atan(1/4) is 14.04.
        /// </summary>
        internal static void AssertLooksAt(string status, Vector3 point, float degrees = 3f) =>
            Assert.True(Vector3.Angle(Vector(status, "fwd"), point - Vector(status, "pos")) < degrees, status);

        /// <summary>
        /// Zeroes the pan, chase and slider weights, so in these tests a placed shot keeps the
        /// camera still until the next cut.
        /// </summary>
        internal static void OnlyStaticShots(GameFolder game) =>
            game.Run(Tuning + "Shot Weight: Tripod Pan = 0", Tuning + "Shot Weight: Chase Cam = 0", Tuning + "Shot Weight: Slider Track = 0");

        [Fact]
        public void Load_BindsEverySettingAndBuildsVolumeAndLetterbox()
        {
            using GameFolder game = new GameFolder();
            string panel = game.Run("panel");
            string cfg = game.Read(Config);
            string[] sections =
            {
                "01. Presets & Quick Toggles", "02. Hotkeys", "03. Free Camera", "04. Director Mode", "05. Director Mode: Fine Tuning",
                "06. Visuals: Depth of Field", "07. Visuals: Color Grading", "08. Visuals: Lens Effects", "09. Visuals: Quality", "10. Debug",
            };
            // Counts lines that contain " = " and start with neither # nor [, that is, one per
            // bound setting; adding or removing a setting means changing 76.
            Assert.Equal(76, Regex.Matches(cfg, @"^(?![#\[]).+ = ", RegexOptions.Multiline).Count);
            // Both the file and the panel must list the ten sections in this order.
            Assert.Equal(sections, Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            Assert.Equal(sections, Regex.Matches(panel, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            // With no preset files yet, the load choice offers only None.
            Assert.Contains("Load Preset = None  buttons: None\n", panel);
            // Neither loading nor opening the panel may print a warning.
            Assert.DoesNotContain("[Warning:", game.StartOutput + panel);

            Assert.Equal("off", Field(game.Status("-"), "dof"));
            // The letterbox object is built at load, although nothing has switched it on.
            Assert.NotNull(Find("CinecamLetterbox"));
        }

        [Fact]
        public void Migration_CarriesOldNamesOverAndBacksUp()
        {
            // The old layout uses other section names and numbered keys; both entries must be
            // carried over, which makes the count of 2.
            const string oldLayout = "[08. Hotkeys]\n1. Toggle Free Camera = F9 + LeftAlt\n\n[02. Post-Processing: Color Grading]\n2. Temperature = 30\n";
            using GameFolder game = new GameFolder(oldLayout);
            Assert.Contains("[Cinecam] Migrated 2 setting(s)", game.StartOutput);
            // The backup keeps the old text byte for byte, under a name with a version suffix.
            Assert.Equal(oldLayout, game.Read(Config + ".before-1.24.0.bak"));
            string cfg = game.Read(Config);
            Assert.DoesNotContain("[08. Hotkeys]", cfg);
            Assert.DoesNotContain("Post-Processing", cfg);
            Assert.Contains("Temperature = 30\n", cfg);
            // The migrated hotkey F9 + LeftAlt must still toggle the free camera, which shows as
            // the clone becoming the view.
            Assert.Equal("Main Camera(Clone)", Field(game.Status("-", "LeftAlt F9"), "view"));
        }

        [Fact]
        public void FreeCamera_MovesTurnsZoomsAndGivesBack()
        {
            using GameFolder game = new GameFolder();
            string on = game.Status("-", "LeftAlt BackQuote");
            Assert.Equal("Main Camera(Clone)", Field(on, "view"));
            // The free camera starts at a fixed spot, takes over the keyboard and hides one of the
            // three enabled canvases (hud 1/3).
            Assert.Equal("(0.00,2.50,-4.00)", Field(on, "pos"));
            Assert.Equal("camera", Field(on, "keyboard"));
            Assert.Equal("1/3", Field(on, "hud"));

            Vector3 start = Vector(on, "pos");
            Vector3 step = Vector(game.Status("W x60"), "pos") - start;
            Assert.True(step.magnitude > 1f && Vector3.Angle(step, Vector(on, "fwd")) < 1f);
            Vector3 rested = Vector(game.Status("wait 3"), "pos");
            // Scrolling without a modifier raises the speed. The same 60 frames, measured from the
            // position after the wait, must cover at least 1.3 times the first distance.
            Vector3 faster = Vector(game.Status("scroll=4", "W x60"), "pos") - rested;
            Assert.True(faster.magnitude > step.magnitude * 1.3f);
            // A horizontal mouse motion held for 30 frames must turn the view by more than 5
            // degrees.
            Assert.True(Vector3.Angle(Vector(game.Status("- mouse=2,0 x30"), "fwd"), Vector(on, "fwd")) > 5f);
            // With LeftAlt held, scrolling changes the field of view instead and is clamped:
            // scroll 5 reaches the 10-degree floor and scroll -10 the 120-degree ceiling.
            Assert.Equal(10f, Number(game.Status("LeftAlt scroll=5"), "fov"));
            Assert.Equal(120f, Number(game.Status("LeftAlt scroll=-10"), "fov"));

            // Escape leaves the free camera, gives the keyboard back and restores the two canvases
            // (2/3).
            string off = game.Status("Escape");
            Assert.Equal("Main Camera", Field(off, "view"));
            Assert.Equal("player", Field(off, "keyboard"));
            Assert.Equal("2/3", Field(off, "hud"));
            // Toggling on and then off again with the hotkey also ends on the game's own camera.
            Assert.Equal("Main Camera", Field(game.Status("-", "LeftAlt BackQuote", "-", "LeftAlt BackQuote"), "view"));
        }

        [Fact]
        public void DirectorMode_PlacesShotsAndCutsAfterSwitchTime()
        {
            using GameFolder game = new GameFolder();
            OnlyStaticShots(game);
            // A 2-second switch time brackets the checks below: the shot is unchanged after 1.9 s
            // and has cut by 2.1 s.
            game.Run("set 04. Director Mode/Auto-Switch Time = 2");
            string shot = game.Status("-", "LeftAlt X");
            Vector3 cam = Vector(shot, "pos");
            // The shot must stand 5 to 20 m from the player horizontally, 0.5 to 8 m up, aim at
            // the player within 1 degree and leave the keyboard to the player.
            Assert.InRange(new Vector3(cam.x, 0f, cam.z).magnitude, 5f, 20f);
            Assert.InRange(cam.y, 0.5f, 8f);
            AssertLooksAt(shot, Player1Look, 1f);
            Assert.InRange(Number(shot, "fov"), 25f, 75f);
            Assert.Equal("player", Field(shot, "keyboard"));

            Assert.Equal(Field(shot, "pos"), Field(game.Status("wait 1.9"), "pos"));
            Assert.NotEqual(Field(shot, "pos"), Field(game.Status("wait 0.2"), "pos"));
            // Pressing the Director Mode hotkey again returns to the game's camera.
            Assert.Equal("Main Camera", Field(game.Status("LeftAlt X"), "view"));
        }

        [Fact]
        public void ActionCam_FramesTheLockedEnemyOverTheShoulderThenCutsBack()
        {
            using GameFolder game = new GameFolder();
            // Locking onto Bandit switches to the action cam at this fixed offset, looking at
            // (0,1,8). After 3 s its field of view has settled near 65.
            string action = game.Status("-", "LeftAlt X", "lock Bandit", "-");
            Assert.Equal("(1.25,1.60,-2.50)", Field(action, "pos"));
            AssertLooksAt(action, new Vector3(0f, 1f, 8f), 1f);
            Assert.InRange(Number(game.Status("wait 3"), "fov"), 64.9f, 65.05f);

            // After unlocking, the action shot holds for at least 1.5 s and has cut back to a
            // director shot within the next second.
            Assert.Equal("(1.25,1.60,-2.50)", Field(game.Status("unlock", "wait 1.5"), "pos"));
            Assert.NotEqual("(1.25,1.60,-2.50)", Field(game.Status("wait 1"), "pos"));
        }

        [Fact]
        public void Spectate_CyclesPlayersBothWaysAndReturnsOnRevive()
        {
            using GameFolder game = new GameFolder();
            // The second player's aim point; RightBracket and LeftBracket step through the two
            // players forward and backward, and each press alternates between them.
            Vector3 player2Look = new Vector3(4f, 1.5f, 0f);
            AssertLooksAt(game.Status("-", "LeftAlt RightBracket"), player2Look);
            AssertLooksAt(game.Status("-", "LeftAlt RightBracket"), Player1Look);
            AssertLooksAt(game.Status("-", "LeftAlt LeftBracket"), player2Look);
            AssertLooksAt(game.Status("-", "LeftAlt LeftBracket"), Player1Look);

            // Once the first player has died, spectating goes to the second; revive brings the
            // view back to the first without any key press.
            AssertLooksAt(game.Status("die", "-", "LeftAlt RightBracket"), player2Look);
            AssertLooksAt(game.Status("revive", "-"), Player1Look);
        }

        [Fact]
        public void HudToggle_HidesAndRestoresExactlyTheEnabledCanvases()
        {
            using GameFolder game = new GameFolder();
            // F10 hides the HUD canvas but leaves the configuration manager's canvas shown, which
            // leaves 1/3.
            Assert.Equal("1/3", Field(game.Status("-", "F10"), "hud"));
            Assert.False(Find("HUD").GetComponent<Canvas>().enabled);
            Assert.True(Find("ConfigurationManager").GetComponent<Canvas>().enabled);

            // The second F10 re-enables only the canvases it hid, so Inventory, disabled from the
            // start, stays off and the count is back at 2/3.
            Assert.Equal("2/3", Field(game.Status("-", "F10"), "hud"));
            Assert.True(Find("HUD").GetComponent<Canvas>().enabled);
            Assert.False(Find("Inventory").GetComponent<Canvas>().enabled);
        }

        [Fact]
        public void AimTeleport_ShowsTheMarkerThenPlacesAFrozenFollowingCamera()
        {
            using GameFolder game = new GameFolder();
            // While G is held, a sphere marker shows the aimed spot; the next frame without G
            // places the camera there and hides the marker.
            game.Run("set 02. Hotkeys/Aim Teleport = G");
            Assert.Equal("Sphere@(0.00,0.00,2.67)", Field(game.Status("-", "G x5"), "shown"));

            string placed = game.Status("-");
            Assert.Equal("Main Camera(Clone)", Field(placed, "view"));
            Assert.Equal("(0.00,0.00,2.67)", Field(placed, "pos"));
            // The placed camera does not take over the keyboard.
            Assert.Equal("player", Field(placed, "keyboard"));
            Assert.Equal("none", Field(placed, "shown"));

            // The camera keeps its spot but turns, within 10 degrees, toward the player's new
            // position.
            string follow = game.Status("move Player1 3 0 0", "wait 1");
            Assert.Equal("(0.00,0.00,2.67)", Field(follow, "pos"));
            AssertLooksAt(follow, new Vector3(3f, 1.5f, 0f), 10f);

            // A camera placed after leaving Director Mode from the action cam still follows.
            game.Run("LeftAlt BackQuote", "LeftAlt X", "lock Bandit", "-", "LeftAlt X", "unlock", "G x5", "-");
            // The long Run just above leaves Director Mode from the action cam and places a new
            // camera; moving the player the other way must turn it too.
            AssertLooksAt(game.Status("move Player1 -3 0 0", "wait 1"), new Vector3(-3f, 1.5f, 0f), 10f);
        }

        [Fact]
        public void Freeze_HandsTheKeyboardOverAndBack()
        {
            using GameFolder game = new GameFolder();
            game.Run("set 02. Hotkeys/Freeze Camera = F");
            // Freezing gives the keyboard back to the player, so W leaves the camera where it is.
            string frozen = game.Status("-", "LeftAlt BackQuote", "F");
            Assert.Equal("player", Field(frozen, "keyboard"));
            Assert.Equal(Field(frozen, "pos"), Field(game.Status("W x30"), "pos"));

            // Unfreezing hands the keyboard back to the camera, and W moves it again.
            string unfrozen = game.Status("F");
            Assert.Equal("camera", Field(unfrozen, "keyboard"));
            Assert.NotEqual(Field(unfrozen, "pos"), Field(game.Status("W x30"), "pos"));
        }

        [Fact]
        public void VisualOverrides_FollowTheirSettingsAndTheBypass()
        {
            using GameFolder game = new GameFolder();
            game.Run("set 06. Visuals: Depth of Field/Enable DoF in Normal Play = true", "set 06. Visuals: Depth of Field/Normal Play Aperture = 3",
                "set 07. Visuals: Color Grading/Enable Color Grading = true", "set 07. Visuals: Color Grading/Temperature = 25",
                "set 08. Visuals: Lens Effects/Enable Bloom = true", "set 08. Visuals: Lens Effects/Bloom Intensity = 2",
                "set 08. Visuals: Lens Effects/Enable Vignette = true", "set 08. Visuals: Lens Effects/Enable Chromatic Aberration = true",
                "set 08. Visuals: Lens Effects/Enable Film Grain = true", "set 09. Visuals: Quality/Enable Ambient Occlusion = true",
                "set 09. Visuals: Quality/Enable SSR = true", "set 09. Visuals: Quality/SSR Quality = Custom",
                "set 09. Visuals: Quality/AA Method = SubpixelMorphologicalAntialiasing");
            // The intensities this test never set (vignette 0.35, chromatic aberration and grain
            // 0.20, occlusion 1.00) are the defaults of those settings.
            string fx = game.Run("-", "fx");
            Assert.Contains("DepthOfField active=on", fx);
            // In normal play the focal length is 35; the free camera uses 50, as checked below.
            Assert.Contains("aperture=3.00 focalLength=35.00", fx);
            Assert.Contains("ColorGrading active=on temperature=25.00", fx);
            Assert.Contains("Bloom active=on intensity=2.00", fx);
            Assert.Contains("Vignette active=on intensity=0.35", fx);
            Assert.Contains("ChromaticAberration active=on intensity=0.20", fx);
            Assert.Contains("Grain active=on intensity=0.20", fx);
            Assert.Contains("AmbientOcclusion active=on intensity=1.00", fx);
            Assert.Contains("ScreenSpaceReflections active=on preset=High", fx);
            Assert.Contains("AA Main Camera = SubpixelMorphologicalAntialiasing", fx);

            fx = game.Run("LeftAlt BackQuote", "-", "fx");
            Assert.Contains("focalLength=50.00", fx);
            // The anti-aliasing method is applied to the free camera's clone as well as to the
            // main camera.
            Assert.Contains("AA Main Camera(Clone) = SubpixelMorphologicalAntialiasing", fx);

            // The bypass switches off every effect and puts both cameras back on FXAA, the game's
            // own method as VisualOverrides_AaNoneKeepsTheGamesOwn shows.
            fx = game.Run("set 01. Presets & Quick Toggles/Disable All Visual Overrides = true", "-", "fx");
            Assert.DoesNotContain("active=on", fx);
            Assert.Contains("AA Main Camera = FastApproximateAntialiasing", fx);
            Assert.Contains("AA Main Camera(Clone) = FastApproximateAntialiasing", fx);
        }

        [Fact]
        public void Autofocus_FocusesTheCharacterThenEasesOutToFarFocus()
        {
            using GameFolder game = new GameFolder();
            // Player1's centre is 4.27 m along the view; 0.2 * 50² / (0.03 * 4270) is about f/3.9.
            string focused = game.Status("-", "LeftAlt BackQuote", "wait 1");
            Assert.InRange(Number(focused, "focus"), 4.2f, 4.35f);
            Assert.InRange(Number(focused, "aperture"), 3.8f, 4.0f);

            // After the view is turned away with mouse 0,6 for 60 frames, focus eases out over 6 s
            // to about 150 m and the aperture to near f/32.
            string far = game.Status("- mouse=0,6 x60", "wait 6");
            Assert.InRange(Number(far, "focus"), 145f, 150f);
            Assert.InRange(Number(far, "aperture"), 31f, 32f);
        }

        [Fact]
        public void Presets_SaveListAndLoad()
        {
            using GameFolder game = new GameFolder();
            // The panel is opened first. The slash in "My/Look" is saved as an underscore, and the
            // temperature is written as the JSON field cgTemp.
            game.Run("panel", "set 07. Visuals: Color Grading/Temperature = 42",
                "set 01. Presets & Quick Toggles/Save Preset As = My/Look", "set 01. Presets & Quick Toggles/Save Now = true", "-");
            Assert.Contains("\"cgTemp\": 42.0", game.Read(Presets + "/My_Look.json"));

            // Once the file exists, the panel lists it as a load button; clicking it brings the
            // temperature back to 42 and reports success.
            string panel = game.Run("set 07. Visuals: Color Grading/Temperature = 0", "panel");
            Assert.Contains("buttons: None | My_Look\n", panel);
            Assert.Contains("Temperature = 0\n", panel);
            panel = game.Run("click My_Look", "panel");
            Assert.Contains("Temperature = 42\n", panel);
            Assert.Contains("Status = SUCCESS: Loaded 'My_Look' preset!", panel);
        }

        [Fact]
        public void SceneChange_ResetsThenBringsDirectorModeBack()
        {
            using GameFolder game = new GameFolder();
            game.Run("-", "LeftAlt X", "-");
            // A single scene load drops Director Mode at once; the view stays on the game's camera
            // at 0.05 s and is back on the director clone by 0.2 s.
            Assert.Equal("Main Camera", Field(game.Status("load Town"), "view"));
            Assert.Equal("Main Camera", Field(game.Status("wait 0.05"), "view"));
            Assert.Equal("Main Camera(Clone)", Field(game.Status("wait 0.15"), "view"));
        }

        [Fact]
        public void Unload_GivesBackCameraHudAndAaAndRemovesObjects()
        {
            using GameFolder game = new GameFolder();
            game.Run("set 09. Visuals: Quality/AA Method = TemporalAntialiasing", "-", "LeftAlt BackQuote", "-");
            // Quitting with the free camera on and TAA set must restore the view, keyboard,
            // canvases and FXAA, and destroy all three objects the plug-in made.
            string closed = game.Status("quit");
            Assert.Equal("Main Camera", Field(closed, "view"));
            Assert.Equal("player", Field(closed, "keyboard"));
            Assert.Equal("2/3", Field(closed, "hud"));
            Assert.Contains("AA Main Camera = FastApproximateAntialiasing", game.Run("fx"));
            Assert.Null(Find("CinecamLetterbox"));
            Assert.Null(Find("CinecamGlobalVolume"));
            Assert.Null(Find("Main Camera(Clone)"));
        }

        [Fact]
        public void LoadTimingLog_LogsSwitchingAndLoadingSteps()
        {
            using GameFolder game = new GameFolder();
            // With the debug setting off, switching cameras logs nothing.
            Assert.DoesNotContain("[Cinecam]", game.Run("-", "LeftAlt BackQuote", "-", "LeftAlt BackQuote"));

            game.Run("set 10. Debug/Log Load Timing = true", "-");
            string switching = game.Run("LeftAlt BackQuote");
            Assert.Contains("[Cinecam] SetCameraActive(True) begin", switching);
            Assert.Matches(@"\[Cinecam\] keyboard handoff: \d+ ms", switching);
            string loading = game.Run("load Town", "wait 0.2");
            // The timing lines carry the scene name, the load mode and elapsed times.
            Assert.Matches(@"\[Cinecam\] sceneLoaded 'Town' \(Single\) at \d+\.\d\ds", loading);
            Assert.Matches(@"\[Cinecam\] InitCamera: base hooks ready: \d+ ms", loading);
        }
    }
}
