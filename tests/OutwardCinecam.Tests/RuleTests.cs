/*
 * Covers the edge cases and error paths behind the features in JobTests, using its helpers and the
 * parsers in GameFolder. The cases are migration with both layouts present and a later second run,
 * spectating with one human player, director cuts by force, distance and blocked view, the
 * fallback shot when every weight is zero, the styling settings, the Escape rule, bad preset names
 * and files, AA None, the autofocus fallback, and additive versus single scene loads.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static OutwardCinecam.Tests.GameFolder;
using static OutwardCinecam.Tests.JobTests;

namespace OutwardCinecam.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Migration_KeepsTheNewKeyAndBacksUpOnlyOnce()
        {
            const string bothLayouts = "[02. Post-Processing: Color Grading]\n1. Enable Color Grading = true\n\n[07. Visuals: Color Grading]\nEnable Color Grading = false\n";
            using GameFolder game = new GameFolder(bothLayouts);
            // When the old and new keys are both present, the new value (false) wins, the old
            // numbered key is dropped, and nothing counts as migrated.
            Assert.Contains("Enable Color Grading = false\n", game.Read(Config));
            Assert.DoesNotContain("1. Enable Color Grading", game.Read(Config));
            Assert.DoesNotContain("Migrated", game.StartOutput);

            // A later old-layout file, loaded on a restart, migrates again, but the backup still
            // holds the first text, so an existing backup is not replaced.
            game.Write(Config, "[14. Debug]\n1. Log Load Timing = true\n");
            game.Start();
            Assert.Contains("Migrated 1 setting(s)", game.StartOutput);
            Assert.Equal(bothLayouts, game.Read(Config + ".before-1.24.0.bak"));
        }

        [Fact]
        public void Spectate_WithOnePlayerDoesNothing()
        {
            using GameFolder game = new GameFolder();
            // With the second character marked as AI, only one player is left, and spectating does
            // nothing.
            CharacterManager.Instance.Characters[1].IsAI = true;
            Assert.Equal("Main Camera", Field(game.Status("-", "LeftAlt RightBracket"), "view"));
        }

        [Fact]
        public void Director_CutsOnForceAndWhenTheTargetOutrunsTheLargestRadius()
        {
            using GameFolder game = new GameFolder();
            OnlyStaticShots(game);
            string first = game.Status("-", "LeftAlt X");
            // LeftAlt C forces a cut to a new position.
            string forced = game.Status("-", "LeftAlt C");
            Assert.NotEqual(Field(first, "pos"), Field(forced, "pos"));

            // Moving the player 60 m away takes it past the largest radius; the new shot must lie
            // 5 to 20 m from the player's new spot at z = -60, hence the +60 on cam.z.
            string chased = game.Status("move Player1 0 0 -60", "-");
            Vector3 cam = Vector(chased, "pos");
            Assert.InRange(new Vector3(cam.x, 0f, cam.z + 60f).magnitude, 5f, 20f);
        }

        [Fact]
        public void Director_CutsWhenTheWallBlocksTheTarget()
        {
            using GameFolder game = new GameFolder();
            OnlyStaticShots(game);
            // A fixed radius of 5 m and height of 1 m, with a 30-second switch time, leave a
            // blocked view as the only reason for a cut during the test.
            game.Run(Tuning + "Min Spawn Radius = 5", Tuning + "Max Spawn Radius = 5", Tuning + "Min Spawn Height = 1", Tuning + "Max Spawn Height = 1",
                "set 04. Director Mode/Auto-Switch Time = 30", "move Player1 0 0 12");
            string shot = game.Status("-", "LeftAlt X");
            Vector3 cam = Vector(shot, "pos");
            // A camera z under 14.5 keeps the camera on the player's side of the wall.
            Assert.True(cam.z < 14.5f, shot);
            Assert.Equal(Field(shot, "pos"), Field(game.Status("wait 1"), "pos"));

            // Straight behind the wall from the camera, under 10 m away so no distance cut.
            string hidden = game.Status(FormattableString.Invariant($"move Player1 {cam.x} 0 16.5"), "wait 0.25");
            // The shot survives 0.25 s with the target hidden but has cut by 0.45 s, so the view
            // must stay blocked for a while before a cut.
            Assert.Equal(Field(shot, "pos"), Field(hidden, "pos"));
            Assert.NotEqual(Field(shot, "pos"), Field(game.Status("wait 0.2"), "pos"));
        }

        [Fact]
        public void Director_AllWeightsZeroGivesTripodPans()
        {
            using GameFolder game = new GameFolder();
            OnlyStaticShots(game);
            // With the locked static weight zeroed too, every weight is zero, and the director
            // falls back to a tripod pan: a still camera that turns to follow.
            game.Run(Tuning + "Shot Weight: Locked Static = 0");
            string shot = game.Status("-", "LeftAlt X");
            string panned = game.Status("move Player1 3 0 0", "wait 2");
            Assert.Equal(Field(shot, "pos"), Field(panned, "pos"));
            AssertLooksAt(panned, new Vector3(3f, 1.5f, 0f));
        }

        [Fact]
        public void Director_LetterboxHudShakeAndPointerFollowTheirSettings()
        {
            using GameFolder game = new GameFolder();
            OnlyStaticShots(game);
            // By default there is no letterbox, the HUD stays as it was (2/3), a cube pointer is
            // shown and there is no shake, so fwd does not change over 0.5 s.
            string plain = game.Status("-", "LeftAlt X", "wait 0.5");
            Assert.Equal("off", Field(plain, "letterbox"));
            Assert.Equal("2/3", Field(plain, "hud"));
            Assert.StartsWith("Cube@", Field(plain, "shown"));
            Assert.Equal(Field(plain, "fwd"), Field(game.Status("wait 0.5"), "fwd"));

            game.Run("set 04. Director Mode/Letterboxing (2.35:1) = true", "set 04. Director Mode/Hide HUD = true",
                "set 04. Director Mode/Handheld Shake = true", Tuning + "Shake Intensity = 3", "set 04. Director Mode/Heading Indicator Size = 0");
            string styled = game.Status("-");
            Assert.Equal("on", Field(styled, "letterbox"));
            Assert.Equal("1/3", Field(styled, "hud"));
            Assert.Equal("none", Field(styled, "shown"));
            // Four samples taken 0.25 s apart must not all be equal once shake is on.
            string[] shaken = Enumerable.Range(0, 4).Select(i => Field(game.Status("wait 0.25"), "fwd")).ToArray();
            Assert.True(shaken.Distinct().Count() > 1);
            // The HUD toggle leaves the letterbox bars alone.
            Assert.Equal("on", Field(game.Status("F10"), "letterbox"));
            Assert.True(Find("CinecamLetterbox").GetComponent<Canvas>().enabled);
        }

        [Fact]
        public void Director_EscapeLeavesOnlyWhenTheCursorIsFreedWithinHalfASecond()
        {
            using GameFolder game = new GameFolder();
            game.Run("-", "LeftAlt X");
            // Freeing the cursor 0.6 s after Escape keeps Director Mode; freeing it in the same
            // step as Escape leaves it.
            Assert.Equal("Main Camera(Clone)", Field(game.Status("Escape", "wait 0.6", "cursor free", "-"), "view"));
            Assert.Equal("Main Camera", Field(game.Status("cursor locked", "-", "Escape", "cursor free", "-"), "view"));
        }

        [Fact]
        public void Presets_RefuseNoneAndIgnoreAnEmptyName()
        {
            using GameFolder game = new GameFolder();
            // The name None is refused with an error, and no None.json is written.
            string panel = game.Run("panel", "set 01. Presets & Quick Toggles/Save Preset As = None", "set 01. Presets & Quick Toggles/Save Now = true", "-", "panel");
            Assert.Contains("Status = ERROR: 'None' is reserved", panel);
            Assert.False(File.Exists(game.Path(Presets + "/None.json")));

            // An empty name saves nothing and leaves the status as the test set it.
            panel = game.Run("set 01. Presets & Quick Toggles/Status = Idle", "set 01. Presets & Quick Toggles/Save Preset As =",
                "set 01. Presets & Quick Toggles/Save Now = true", "-", "panel");
            Assert.Contains("Status = Idle\n", panel);
            Assert.Empty(Directory.GetFiles(game.Path(Presets)));
        }

        [Fact]
        public void Presets_CorruptedFileSetsAnErrorAndMissingFieldsKeepTheirValues()
        {
            using GameFolder game = new GameFolder();
            // Bad.json is cut off mid-object; Part.json has only cgTemp.
            game.Write(Presets + "/Bad.json", "{\"cgTemp\": 12");
            game.Write(Presets + "/Part.json", "{\"cgTemp\": 13}");
            // The broken file sets an error status and changes no setting, so the temperature
            // keeps its default of 0.
            string panel = game.Run("set 07. Visuals: Color Grading/Tint = 5", "panel", "click Bad", "panel");
            Assert.Contains("Status = ERROR: 'Bad.json' is corrupted or formatted incorrectly.", panel);
            Assert.Contains("Temperature = 0\n", panel);

            // Choosing the preset through the Load Preset setting loads like a click; the file
            // sets the temperature to 13, while tint, which the file lacks, keeps 5.
            panel = game.Run("set 01. Presets & Quick Toggles/Load Preset = Part", "panel");
            Assert.Contains("Temperature = 13\n", panel);
            Assert.Contains("Tint = 5\n", panel);
        }

        [Fact]
        public void VisualOverrides_AaNoneKeepsTheGamesOwn()
        {
            using GameFolder game = new GameFolder();
            // After TAA, the None setting returns the camera to its own FXAA instead of keeping
            // the last override.
            Assert.Contains("AA Main Camera = TemporalAntialiasing", game.Run("set 09. Visuals: Quality/AA Method = TemporalAntialiasing", "-", "fx"));
            Assert.Contains("AA Main Camera = FastApproximateAntialiasing", game.Run("set 09. Visuals: Quality/AA Method = None", "-", "fx"));
        }

        [Fact]
        public void Autofocus_FallsBackToTheSurfaceAndStopsDownOnlyForTheSharpZone()
        {
            using GameFolder game = new GameFolder();
            // With Player1 away, the centre hits the ground about 6.5 m along the view.
            string surface = game.Status("move Player1 50 0 0", "-", "LeftAlt BackQuote", "wait 1");
            Assert.InRange(Number(surface, "focus"), 6f, 7.2f);
            Assert.InRange(Number(surface, "aperture"), 2.3f, 2.8f);

            // With the minimum sharp zone at 0 the aperture is exactly 2, so the higher value
            // above comes from stopping down for the sharp zone.
            string raw = game.Status("set 03. Free Camera/Minimum Sharp Zone = 0", "wait 1");
            Assert.Equal(2f, Number(raw, "aperture"));
        }

        [Fact]
        public void SceneLoad_AdditiveKeepsTheCloneAndSingleDestroysIt()
        {
            using GameFolder game = new GameFolder();
            game.Run("-", "LeftAlt BackQuote", "-", "Escape");
            // The clone is held by reference so that the same object can be checked across both
            // loads.
            GameObject clone = Find("Main Camera(Clone)");
            game.Run("load Cave additive", "wait 0.2");
            // The tests use == here rather than Assert.Null, since only the operator can report a
            // destroyed object as null while the reference is still held.
            Assert.True(clone != null);
            Assert.Same(clone, Find("Main Camera(Clone)"));

            game.Run("load Town", "wait 0.2");
            Assert.True(clone == null);
        }
    }
}
