// Test helpers: every test starts a fresh game on the example host's save, with the mod loaded
// as the game loads it, and finds on-screen elements by their text as a player would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StoragePP.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The mod keeps static state (its patches, StoragePPManager.Instance), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoragePP.Tests
{
    public static class TestGame
    {
        public static readonly string ConfigRoot =
            Path.Combine(Path.GetTempPath(), "storagepp-tests-" + Environment.ProcessId);

        private static Game s_current;

        // The mod writes its settings under the user's config folder; point that at a temporary
        // folder before any of the mod's types load.
        [ModuleInitializer]
        internal static void PointConfigAtTemp()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigRoot);
            Directory.CreateDirectory(ConfigRoot);
        }

        // The folders the mod itself names.
        public static string StorageSettingsDir => (string)typeof(StoragePPManager)
            .GetField("MachineStorageSettingsDir", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        public static string SettingsDir => Path.GetDirectoryName(StorageSettingsDir);

        /// <summary>
        /// A new game as after a fresh start of the process: the previous game's mod disposed, the
        /// frame loop and the Overlord's shared state emptied, and the settings folder wiped
        /// unless keepSettings (to load a second time what a first game saved).
        /// </summary>
        public static Game Start(string saveName = "Test Save", bool keepSettings = false)
        {
            s_current?.Mod.Dispose();
            s_current = null;
            EngineLoop.Reset();
            foreach (string key in new[] { "CyleRio_Overlord_Window", "CyleRio_Overlord_Button", "CyleRio_Overlord_Tabs",
                         "CyleRio_Overlord_Profiles", "CyleRio_Overlord_ExtraSize", "CyleRio_Overlord_DragActive",
                         "CyleRio_Overlord_ResizeHandlers" })
                AppDomain.CurrentDomain.SetData(key, null);
            if (!keepSettings)
            {
                if (Directory.Exists(ConfigRoot)) Directory.Delete(ConfigRoot, true);
                Directory.CreateDirectory(ConfigRoot);
                StoragePPManager.MachineStorageBonusPct = 0;
            }
            s_current = new Game(saveName, Path.Combine(ConfigRoot, "Mods", "StoragePP"));
            return s_current;
        }

        /// <summary>The number ("show" numbering) of the first element whose text contains the
        /// given text, after the element numbered 'after'.</summary>
        public static int Find(this Game game, string text, int after = 0)
        {
            List<VisualElement> shown = game.ListElements();
            for (int i = after; i < shown.Count; i++)
                if (Text(shown[i]).Contains(text, StringComparison.Ordinal)) return i + 1;
            throw new Xunit.Sdk.XunitException("Nothing on screen shows \"" + text + "\":\n" + game.Show());
        }

        public static VisualElement Element(this Game game, int number) => game.ListElements()[number - 1];

        public static string Text(VisualElement e) => e switch
        {
            TextElement t => t.text,
            TextField f => f.value + " " + f.textEdition.placeholder,
            Toggle t => t.label,
            UnityEngine.UIElements.Slider s => s.label,
            DropdownField d => string.Join(",", d.choices),
            _ => e.tooltip ?? "",
        };

        public static void Click(this Game game, string text, int after = 0) => game.Execute("click " + game.Find(text, after));

        /// <summary>Sets one building's own capacity from its inspector's Custom Capacity panel.</summary>
        public static void SetOwnCapacity(this Game game, int id, string value)
        {
            game.Execute("inspect " + id);
            if (!game.Show().Contains("Enter capacity...")) game.Click("Custom Capacity");
            int field = game.Find("Enter capacity...");
            game.Execute("type " + field + " " + value);
            game.Click("Set", field);
        }

        /// <summary>Types into the row's "New..." field of the row named 'row'.</summary>
        public static void TypeInRow(this Game game, string row, string value, string field = "New...")
        {
            game.Execute("type " + game.Find(field, game.Find(row)) + " " + value);
        }
    }

    /// <summary>
    /// The example host in a process of its own, for the mods that stay loaded once seen
    /// (Cheat++, KeybindFramework): commands on stdin, what it prints read back one command at a
    /// time. Its settings live in ConfigRoot, wiped unless keepSettings (a second start of the game).
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        public static string ConfigRoot => Path.Combine(TestGame.ConfigRoot, "host");
        private readonly Process _process;

        public HostProcess(string withMod, bool keepSettings = false)
        {
            if (!keepSettings && Directory.Exists(ConfigRoot)) Directory.Delete(ConfigRoot, true);
            Directory.CreateDirectory(ConfigRoot);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "StoragePP.Example.dll"), "Host Save", "--with", withMod })
                start.ArgumentList.Add(arg);
            start.Environment["XDG_CONFIG_HOME"] = ConfigRoot;
            _process = Process.Start(start);
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
            ReadUntil(line => line.StartsWith("Loaded save", StringComparison.Ordinal));
        }

        /// <summary>Carries out one command line; returns what the host printed for it.</summary>
        public string Execute(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.WriteLine("help");
            return ReadUntil(line => line.StartsWith("Commands: ", StringComparison.Ordinal));
        }

        /// <summary>The "show" number of the first element whose line contains the text.</summary>
        public int Find(string text)
        {
            string screen = Execute("show");
            foreach (string line in screen.Split('\n'))
            {
                string item = line.Trim();
                int close = item.IndexOf("] ", StringComparison.Ordinal);
                if (item.StartsWith("[", StringComparison.Ordinal) && close > 0 && item.Substring(close).Contains(text, StringComparison.Ordinal))
                    return int.Parse(item.Substring(1, close - 1));
            }
            throw new Xunit.Sdk.XunitException("The host shows nothing with \"" + text + "\":\n" + screen);
        }

        private string ReadUntil(Func<string, bool> last)
        {
            var lines = new List<string>();
            var reading = _process.StandardOutput.ReadLineAsync();
            while (reading.Wait(TimeSpan.FromSeconds(30)) && reading.Result != null && !last(reading.Result))
            {
                lines.Add(reading.Result);
                reading = _process.StandardOutput.ReadLineAsync();
            }
            if (!reading.IsCompleted || reading.Result == null)
                throw new Xunit.Sdk.XunitException("The host stopped answering after:\n" + string.Join("\n", lines));
            return string.Join("\n", lines);
        }

        public void Dispose()
        {
            try { _process.StandardInput.WriteLine("quit"); } catch (IOException) { }
            if (!_process.WaitForExit(5000)) _process.Kill(true);
            _process.Dispose();
        }
    }
}

