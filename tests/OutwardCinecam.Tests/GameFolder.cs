/*
 * Gives each test its own game folder. It creates a unique temporary directory, optionally writes
 * an old config into it, makes it the current directory and sends Console output into a buffer,
 * then starts the Host. Start and Run note the buffer length before they act and return only the
 * text added after it. Field, Number and Vector read name=value pairs out of the status line.
 * Dispose must run, through using, to undo the process-wide directory and console changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CinecamHost;
using UnityEngine;
using Xunit;

// The stand-ins share static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutwardCinecam.Tests
{
    /// <summary>
    /// The example host started in a fresh temporary game folder; Run feeds it command lines and
    /// returns what it printed.
    /// </summary>
    internal sealed class GameFolder : IDisposable
    {
        public const string Config = "BepInEx/config/com.evraro.cinecam.cfg";
        public const string Presets = "BepInEx/config/OutwardCinecam/Presets";

        private readonly string m_previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter m_previousOut = Console.Out;
        private readonly StringBuilder m_output = new StringBuilder();
        private Host m_host;

        public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cinecam-" + Guid.NewGuid().ToString("N"));

        public GameFolder(string oldConfig = null)
        {
            Directory.CreateDirectory(Folder);
            // The old config is written before the host starts, so the host finds it on its first
            // load. Write builds full paths, so it works before the folder becomes the current
            // directory.
            if (oldConfig != null)
                Write(Config, oldConfig);
            Directory.SetCurrentDirectory(Folder);
            // The redirect is in place before Start, so anything the host prints while loading
            // lands in StartOutput.
            Console.SetOut(new StringWriter(m_output));
            Start();
        }

        public string StartOutput { get; private set; }

        /// <summary>A new host in the same folder, as when the game starts again.</summary>
        public void Start()
        {
            int from = m_output.Length;
            m_host = new Host();
            StartOutput = m_output.ToString(from, m_output.Length - from);
        }

        public string Run(params string[] lines)
        {
            int from = m_output.Length;
            foreach (string line in lines)
                m_host.Run(line);
            // Run gives the output of all the lines together; Status below keeps only the last
            // non-empty line of it.
            return m_output.ToString(from, m_output.Length - from);
        }

        /// <summary>The status line printed after the last of these lines.</summary>
        public string Status(params string[] lines) => Run(lines).TrimEnd().Split('\n').Last().Trim();

        public string Path(string relative) => System.IO.Path.Combine(Folder, relative);

        public string Read(string relative) => File.ReadAllText(Path(relative));

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path(relative)));
            File.WriteAllText(Path(relative), text);
        }

        /// <summary>
        /// Searches every object, active or not, and returns the first whose name matches, or null.
        /// </summary>
        public static GameObject Find(string name) => StandInLoop.Objects.FirstOrDefault(g => g.name == name);

        /// <summary>
        /// Takes the value after name= lazily, up to the next " word=" or the end, so a value
        /// holding spaces stays whole. For example, pos in "pos=(0.00,2.50,-4.00) fov=60.00" gives
        /// "(0.00,2.50,-4.00)". A name that is absent gives an empty string.
        /// </summary>
        public static string Field(string status, string name) => Regex.Match(status, $@"\b{Regex.Escape(name)}=(.+?)(?= \w+=|$)").Groups[1].Value;

        /// <summary>
        /// Invariant culture keeps the dot as the decimal point on any machine; an absent field
        /// gives an empty string, and float.Parse throws on it.
        /// </summary>
        public static float Number(string status, string name) => float.Parse(Field(status, name), CultureInfo.InvariantCulture);

        public static Vector3 Vector(string status, string name)
        {
            // Expects a parenthesised triple such as (0.00,2.50,-4.00); fewer than three parts
            // throw when indexed.
            float[] v = Field(status, name).Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        public void Dispose()
        {
            // Restores the console writer and the working directory that the constructor replaced,
            // then deletes the folder together with everything the host wrote into it.
            Console.SetOut(m_previousOut);
            Directory.SetCurrentDirectory(m_previousFolder);
            Directory.Delete(Folder, true);
        }
    }
}
