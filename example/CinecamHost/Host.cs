/*
 * Drives the CinemaCamera plug-in without the game. The constructor builds a world of ground, a
 * wall, three characters, a main camera with a character camera and three canvases, then adds the
 * plug-in to a loader object that is kept across scene loads. Run takes one command line and does
 * one of three things: it changes game state, goes through the plug-in's Config as the settings
 * panel would (Set, Panel), or turns the words into held keys, mouse and scroll that
 * StandInLoop.RunFrame is fed for a number of frames. After each non-blank command it prints
 * Status, one line built from StandInLoop.Objects: the view camera, canvases, letterbox, depth of
 * field and rendered objects. BuildWorld is also handed to StandInLoop as its scene builder, and
 * each time it runs it makes a new CharacterManager and Lobby.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using OutwardCinecam;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace CinecamHost
{
    /// <summary>
    /// Plays the loader's and the game's part: builds a small world, adds the plug-in to a loader
    /// object as BepInEx does, runs one command a line and prints what the screen would show.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Every number parsed from a command or printed in the status line goes through this
        /// culture, so "wait 0.5" and the printed positions use a dot as the decimal separator on
        /// any machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The canvases BuildWorld creates, by object name; Status counts the enabled ones among
        /// objects with these names, and since Inventory starts disabled, one fresh world reads
        /// hud=2/3.
        /// </summary>
        private static readonly string[] GameCanvases = { "HUD", "Inventory", "ConfigurationManager" };

        /// <summary>
        /// The object the plug-in lives on, kept through scene loads by DontDestroyOnLoad; quit
        /// destroys it, and the plug-in with it.
        /// </summary>
        private readonly GameObject m_loader;
        private readonly CinemaCamera m_plugin;

        /// <summary>
        /// Set only by quit; Program stops reading input once it is true.
        /// </summary>
        public bool Closed { get; private set; }

        public Host()
        {
            StandInLoop.Reset();
            // The builder ignores the scene name, so whatever scene is loaded, the world it is
            // given is the one BuildWorld makes.
            StandInLoop.SceneBuilder = sceneName => BuildWorld();
            // The run starts as a game would, with the cursor locked and player 0 owning mouse and
            // keyboard, so the status reads keyboard=player until something disables that control.
            Cursor.lockState = CursorLockMode.Locked;
            ControlsInput.AssignMouseKeyboardToPlayer(0);
            // The world exists before AddComponent, so the main camera, lobby and characters are
            // already in place for whatever the plug-in reads when it is added.
            BuildWorld();
            m_loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(m_loader);
            m_plugin = m_loader.AddComponent<CinemaCamera>();
        }

        /// <summary>
        /// Player 0 of the lobby that BuildWorld last filled; lock, unlock, die and revive all act
        /// on this character.
        /// </summary>
        private static Character LocalPlayer => Global.Lobby.GetLocalPlayer(0).ControlledCharacter;

        private static void BuildWorld()
        {
            // The box is centred half a unit below the origin and is one unit tall, so its top
            // face is at y=0, where the characters' feet stand.
            AddBox(new GameObject("Ground"), new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            GameObject wall = new GameObject("Wall");
            // The box centre is the object's position, so the wall spans x -10..10, y 0..4 and z
            // 14.5..15.5, which puts it behind the Bandit at z 8 as seen from the player.
            wall.transform.position = new Vector3(0f, 2f, 15f);
            AddBox(wall, Vector3.zero, new Vector3(20f, 4f, 1f));

            // A new manager each time, so after a reload only the freshly made characters are
            // listed under ids 0 to 2.
            CharacterManager.Instance = new CharacterManager();
            Character player = AddCharacter("Player1", 0, false, Vector3.zero);
            AddCharacter("Player2", 1, false, new Vector3(4f, 0f, 0f));
            AddCharacter("Bandit", 2, true, new Vector3(0f, 0f, 8f));

            GameObject camObj = new GameObject("Main Camera");
            Camera cam = camObj.AddComponent<Camera>();
            cam.fieldOfView = 50f;
            // FXAA is set here so that fx has a known anti-aliasing mode to print before anything
            // changes it.
            camObj.AddComponent<PostProcessLayer>().antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
            camObj.AddComponent<CameraShaker>();
            CharacterCamera characterCam = camObj.AddComponent<CharacterCamera>();
            characterCam.CameraScript = cam;
            characterCam.Character = player;
            player.CharacterCamera = characterCam;
            // The player stands at the origin facing +z, so the camera goes to (0,2.5,-4) and
            // looks at the player's centre (0,1,0).
            characterCam.SetCameraBehindPlayer();
            Global.MainCamera = cam;
            Global.Lobby = new Lobby();
            Global.Lobby.LocalPlayers.Add(new PlayerSystem { ControlledCharacter = player });

            // Only Inventory starts with its canvas off, which is why a fresh world reports
            // hud=2/3.
            foreach (string name in GameCanvases)
                new GameObject(name).AddComponent<Canvas>().enabled = name != "Inventory";
        }

        private static void AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        /// <summary>
        /// The body box is 0.6 wide and 2 tall with its centre one unit above the feet, so it spans
        /// from the feet to two units above them. Registering under id replaces any character that
        /// already had that id.
        /// </summary>
        private static Character AddCharacter(string name, int id, bool isAI, Vector3 feet)
        {
            GameObject go = new GameObject(name);
            go.transform.position = feet;
            AddBox(go, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f));
            GameObject visuals = new GameObject("Visuals");
            visuals.transform.SetParent(go.transform, false);
            // Parenting without keeping world position and then setting the world position puts
            // the Visuals child exactly at the feet.
            visuals.transform.position = feet;
            Character c = go.AddComponent<Character>();
            c.IsAI = isAI;
            c.Visuals = visuals.AddComponent<CharacterVisuals>();
            c.TargetingSystem = new TargetingSystem();
            CharacterManager.Instance.Characters[id] = c;
            return c;
        }

        public void Run(string line)
        {
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps; a
            // blank line returns here, before Status, so it prints nothing.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            // Everything after the first word, trimmed: "set A/B = 2" gives "A/B = 2".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    // Seconds become frames at 60 a second, rounded: wait 0.5 runs 30 frames with
                    // nothing held, and wait 0.51 runs 31 (30.6 rounded).
                    case "wait": RunFrames(new KeyCode[0], 0f, 0f, 0f, (int)Math.Round(float.Parse(rest, Inv) * 60f)); break;
                    case "set": Set(rest); break;
                    case "panel": Panel(null); break;
                    case "click": Panel(rest); break;
                    // FindCharacter throws InvalidOperationException for a name no character has;
                    // Run reports it and the lock stays as it was.
                    case "lock": LocalPlayer.TargetingSystem.LockedCharacter = FindCharacter(rest); break;
                    case "unlock": LocalPlayer.TargetingSystem.LockedCharacter = null; break;
                    // move NAME X Y Z puts that character's feet at the given point; with fewer
                    // than four words after move, the array index fails with
                    // IndexOutOfRangeException, which Run reports.
                    case "move": FindCharacter(words[1]).transform.position = new Vector3(float.Parse(words[2], Inv), float.Parse(words[3], Inv), float.Parse(words[4], Inv)); break;
                    case "die": LocalPlayer.IsDead = true; break;
                    case "revive": LocalPlayer.IsDead = false; break;
                    // Any argument other than "free" locks the cursor.
                    case "cursor": Cursor.lockState = rest == "free" ? CursorLockMode.None : CursorLockMode.Locked; break;
                    // The scene loads additively only when the third word is exactly "additive";
                    // otherwise it replaces the current scene.
                    case "load": SceneManager.LoadScene(words[1], words.Length > 2 && words[2] == "additive" ? LoadSceneMode.Additive : LoadSceneMode.Single); break;
                    case "fx": Fx(); break;
                    case "quit": UnityEngine.Object.Destroy(m_loader); Closed = true; break;
                    // Any other first word is taken as the start of a frame line, so "W LeftShift
                    // x10" holds both keys for ten frames.
                    default: FrameLine(words); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is IndexOutOfRangeException)
            {
                // Only the listed exception types print an error and let the run go on; any other
                // exception leaves Run before the status line is printed.
                Console.WriteLine($"error: {ex.Message}");
            }
            // Printed after every non-blank command, including one that just reported an error.
            Console.WriteLine(Status());
        }

        /// <summary>
        /// First throws InvalidOperationException when no character has that name; the null check
        /// skips ids whose character is gone.
        /// </summary>
        private static Character FindCharacter(string name) =>
            CharacterManager.Instance.Characters.Values.First(c => c != null && c.name == name);

        // KEY KEY ... [mouse=DX,DY] [scroll=V] [xN]; "-" alone is a frame with nothing held.
        private static void FrameLine(string[] words)
        {
            List<KeyCode> held = new List<KeyCode>();
            float mouseX = 0f, mouseY = 0f, scroll = 0f;
            int count = 1;
            // The first word is parsed too, since Run passes the whole line. Each word is tried as
            // "-", mouse=, scroll=, x followed by an integer, and otherwise as a KeyCode name.
            // That name match is case-sensitive, and an unknown name throws ArgumentException,
            // which Run reports. A lone "x" falls through to the KeyCode parse.
            foreach (string word in words)
            {
                // A lone dash adds nothing, so "- x30" runs thirty frames with nothing held.
                if (word == "-")
                    continue;
                // "mouse=3,-2" gives X 3 and Y -2; a later mouse= or scroll= word replaces an
                // earlier one.
                if (word.StartsWith("mouse="))
                {
                    string[] axes = word.Substring(6).Split(',');
                    mouseX = float.Parse(axes[0], Inv);
                    mouseY = float.Parse(axes[1], Inv);
                }
                else if (word.StartsWith("scroll="))
                    scroll = float.Parse(word.Substring(7), Inv);
                else if (word.Length > 1 && word[0] == 'x' && int.TryParse(word.Substring(1), out int n))
                    count = n;
                else
                    held.Add((KeyCode)Enum.Parse(typeof(KeyCode), word));
            }
            // Every frame gets the same held keys, mouse delta and scroll; a count of 0 or less
            // runs no frame.
            RunFrames(held, mouseX, mouseY, scroll, count);
        }

        private static void RunFrames(IEnumerable<KeyCode> held, float mouseX, float mouseY, float scroll, int count)
        {
            for (int i = 0; i < count; i++)
                StandInLoop.RunFrame(held, mouseX, mouseY, scroll);
        }

        // What the settings panel does: "SECTION/KEY = VALUE" set from its text form.
        private void Set(string text)
        {
            // The '=' is searched for only after the slash. "A/B = 2" gives section A, key B and
            // value " 2", and SetSerializedValue trims the value. Without a slash the check below
            // throws.
            int slash = text.IndexOf('/');
            int eq = text.IndexOf('=', slash + 1);
            if (slash < 0 || eq < 0)
                throw new FormatException("expected SECTION/KEY = VALUE");
            ConfigDefinition key = new ConfigDefinition(text.Substring(0, slash).Trim(), text.Substring(slash + 1, eq - slash - 1).Trim());
            // An unbound key throws KeyNotFoundException and an unreadable value throws
            // FormatException, both reported by Run; the value goes through the entry's own
            // setter, so clamping and change events apply as in the panel.
            m_plugin.Config[key].SetSerializedValue(text.Substring(eq + 1));
        }

        // Lists every setting as the panel does and runs custom drawers; with a click, only the
        // drawers run, with that button clicked.
        private void Panel(string click)
        {
            // Click stays set for the whole pass and is reset to null at the end, so no later
            // drawer call sees a click.
            GUILayout.Click = click;
            // The keys are copied first, so a drawer that binds new entries during the pass does
            // not change the dictionary being enumerated.
            IEnumerable<ConfigEntryBase> entries = m_plugin.Config.Keys.ToList().Select(k => m_plugin.Config[k]);
            // Sections are sorted ordinally, so upper-case names come before lower-case ones.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                if (click == null)
                    Console.WriteLine($"[{section.Key}]");
                // A higher Order comes first, and a missing Order counts as 0; entries with equal
                // Order keep the key collection's order, because OrderByDescending is stable.
                foreach (ConfigEntryBase entry in section.OrderByDescending(e => Attribute<int?>(e, "Order") ?? 0))
                {
                    // The text is taken before the drawer runs, so a line shows the value from
                    // before any click the drawer handles.
                    string text = $"{entry.Definition.Key} = {entry.GetSerializedValue()}";
                    Action<ConfigEntryBase> drawer = Attribute<Action<ConfigEntryBase>>(entry, "CustomDrawer");
                    if (drawer != null)
                    {
                        // Drawn is cleared per entry, so the printed buttons belong to this entry
                        // only.
                        GUILayout.Drawn.Clear();
                        drawer(entry);
                        text += "  buttons: " + string.Join(" | ", GUILayout.Drawn);
                    }
                    if (Attribute<bool?>(entry, "IsAdvanced") == true)
                        text += "  (advanced)";
                    if (click == null)
                        Console.WriteLine(text);
                }
            }
            GUILayout.Click = null;
        }

        // The panel reads the plug-in's ConfigurationManagerAttributes from the description's tags.
        private static T Attribute<T>(ConfigEntryBase entry, string field)
        {
            // The attributes object is matched by type name, not by type, and its fields are read
            // by reflection.
            object tag = entry.Description.Tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
            // A missing tag or missing field gives null for the nullable and delegate types asked
            // for, so an absent Order becomes 0 and an absent IsAdvanced or CustomDrawer has no
            // effect.
            return tag == null ? default(T) : (T)tag.GetType().GetField(field)?.GetValue(tag);
        }

        private static void Fx()
        {
            // Only the first volume found is listed; with no volume, the effect loop prints
            // nothing.
            PostProcessVolume volume = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().FirstOrDefault();
            foreach (PostProcessEffectSettings effect in volume?.profile.settings ?? new List<PostProcessEffectSettings>())
            {
                // Fields whose type derives from a generic base are the effect's parameter
                // overrides; each one's "value" field is printed, with floats given two decimals,
                // as in aperture=5.60.
                IEnumerable<string> values = effect.GetType().GetFields()
                    .Where(f => f.FieldType.BaseType != null && f.FieldType.BaseType.IsGenericType)
                    .Select(f => f.Name + "=" + Format(f.FieldType.GetField("value").GetValue(f.GetValue(effect))));
                Console.WriteLine($"{effect.GetType().Name} active={(effect.active ? "on" : "off")} {string.Join(" ", values)}");
            }
            // One line for each object in StandInLoop.Objects that carries a PostProcessLayer,
            // with its anti-aliasing mode.
            foreach (PostProcessLayer layer in StandInLoop.Objects.SelectMany(g => g.GetComponents<PostProcessLayer>()))
                Console.WriteLine($"AA {layer.gameObject.name} = {layer.antialiasingMode}");
        }

        /// <summary>
        /// Floats get two decimals and anything else its invariant text, so a bool prints as True
        /// or False.
        /// </summary>
        private static string Format(object value) => value is float f ? f.ToString("F2", Inv) : Convert.ToString(value, Inv);

        private static string Format(Vector3 v) => FormattableString.Invariant($"({v.x:F2},{v.y:F2},{v.z:F2})");

        private static string Status()
        {
            // The view is the last enabled camera on an active object, in StandInLoop.Objects
            // order, so a camera listed after Main Camera takes the view.
            Camera view = StandInLoop.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Camera>()).LastOrDefault(c => c.enabled);
            string viewText = view == null ? "view=none" : FormattableString.Invariant(
                $"view={view.gameObject.name} pos={Format(view.transform.position)} fwd={Format(view.transform.forward)} fov={view.fieldOfView:F1}");
            List<Canvas> canvases = StandInLoop.Objects.Where(g => GameCanvases.Contains(g.name)).Select(g => g.GetComponent<Canvas>()).ToList();
            // The letterbox counts as on only when the object's own active flag is set, whatever
            // its parents are.
            GameObject letterbox = StandInLoop.Objects.FirstOrDefault(g => g.name == "CinecamLetterbox");
            DepthOfField dof = UnityEngine.Object.FindObjectsOfType<PostProcessVolume>().FirstOrDefault()?.profile.settings.OfType<DepthOfField>().FirstOrDefault();
            string dofText = dof == null ? "dof=none" : FormattableString.Invariant(
                $"dof={(dof.active ? "on" : "off")} focus={dof.focusDistance.value:F2} aperture={dof.aperture.value:F1}");
            // Active objects with a Renderer, each as name@position; BuildWorld adds no Renderer
            // itself, so its world alone prints shown=none.
            string[] shown = StandInLoop.Objects.Where(g => g.activeInHierarchy && g.GetComponent<Renderer>() != null)
                .Select(g => g.name + "@" + Format(g.transform.position)).ToArray();
            // Reads keyboard=camera once player keyboard control has been turned off.
            return FormattableString.Invariant($"t={Time.time:F2} {viewText} keyboard={(ControlsInput.KeyboardControlEnabled ? "player" : "camera")} ") +
                $"hud={canvases.Count(c => c.enabled)}/{canvases.Count} letterbox={(letterbox != null && letterbox.activeSelf ? "on" : "off")} {dofText} " +
                $"shown={(shown.Length == 0 ? "none" : string.Join(",", shown))}";
        }
    }
}
