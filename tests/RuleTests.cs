// The rules the player's jobs rest on: transfer figures, the settings files and legacy strings,
// the profile, the machine bonus, which override wins, the cargo ship tiers, the per-tab reset,
// keybind matching, the status line's timing, the Overlord grip and its size file, and the
// alert-threshold lists.
using System;
using System.IO;
using System.Linq;
using CyleRio.Overlord;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using StoragePP.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace StoragePP.Tests
{
    public class RuleTests
    {
        // ComputeTransfer through the Throughput tab (the tab clamps to 100..30000 first): the
        // shortest period of the best fit, ties kept at the shorter, the search up to 60 ticks.
        [Theory]
        [InlineData("4321", 36, 5)]
        [InlineData("1234", 109, 53)]
        [InlineData("50", 1, 6)]
        [InlineData("99999", 50, 1)]
        public void ThroughputTabPicksQuantityAndPeriod(string typed, int quantity, int ticks)
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.Click("Throughput");
            game.TypeInRow("Unit storage", typed);
            game.Click("Apply All Changes");
            Assert.Contains("  StorageUnit: " + quantity + " every " + ticks + " ticks", game.Describe());
            var proto = game.Protos.All<StorageProto>().Single(p => p.Id.Value == "StorageUnit");
            Assert.Equal((double)quantity / ticks, proto.ThroughputPerTick.Value, 6);
        }

        // A saved throughput.txt: a rate past 100000 is clamped (500 every 3, not 1000 every 3),
        // a zero is skipped, a station's twin follows, and cargo ship entries leave the file.
        [Fact]
        public void SavedThroughputFileIsClampedAndDropsCargoShips()
        {
            TestGame.Start();
            WriteLines(Path.Combine(TestGame.StorageSettingsDir, "Test Save", "throughput.txt"),
                "StorageUnit=200000", "StorageLoose=0", "CargoShipT2=500", "TrainStationUnit=1234");
            var game = TestGame.Start(keepSettings: true);
            Has(game, "  StorageUnit: 500 every 3 ticks", "  StorageLoose: 5 every 3 ticks",
                "  TrainStationUnit: 109 every 53 ticks", "  TrainStationUnit_ELEC: 109 every 53 ticks");
            Assert.Equal(new[] { "StorageUnit=200000", "TrainStationUnit=1234" },
                File.ReadAllLines(Path.Combine(TestGame.StorageSettingsDir, "Test Save", "throughput.txt")).OrderBy(l => l));
        }

        // Reset after several edits and a reload still gives the game's own figures back.
        [Fact]
        public void ThroughputResetAfterEditsAndReloadRestoresGameFigures()
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.Click("Throughput");
            game.TypeInRow("Unit storage", "4321");
            game.Click("Apply All Changes");
            game.TypeInRow("Unit storage", "1234");
            game.Click("Apply All Changes");

            game = TestGame.Start(keepSettings: true);
            Has(game, "  StorageUnit: 109 every 53 ticks");
            game.Execute("key LeftAlt+W");
            game.Click("Throughput");
            int row = game.Find("Unit storage");
            Assert.Equal("Default: 1000/60s", TestGame.Text(game.Element(game.Find("Default:", row))));
            game.Click("Reset", row);
            Has(game, "  StorageUnit: 5 every 3 ticks");
            Assert.Equal("Current: 1000/60s", TestGame.Text(game.Element(game.Find("Current:", row))));
        }

        // global_capacities.txt and a save's instance_capacities.txt: bad lines, zero and negative
        // values skipped, the last value wins, keys may hold '|', and the building's own value wins.
        [Fact]
        public void SettingsFilesSkipBadLinesAndKeepLastValue()
        {
            TestGame.Start();
            WriteLines(Path.Combine(TestGame.StorageSettingsDir, "global_capacities.txt"),
                "StorageUnit=400", "StorageUnit=500", "StorageUnit=0", "StorageLoose=-3", "StorageFluid=abc",
                "=700", "StorageUnitT2 700", "OreSortingPlant|sorted=55");
            WriteLines(Path.Combine(TestGame.StorageSettingsDir, "Test Save", "instance_capacities.txt"),
                "1=250", "1=260", "1=0", "2=-4", "x=5", "3=9=9", "4");
            var game = TestGame.Start(keepSettings: true);
            Has(game, LoadedFigures);
            Assert.Contains("#8 OreSortingPlant: input 60, sorted IronOre 0/55, Coal 0/55", game.Describe());
        }

        // The legacy PlayerPrefs strings "key=cap|key=cap" and "id=cap|id=cap": the same rules,
        // and only the good values are moved into the files.
        [Fact]
        public void LegacyPlayerPrefsStringsSkipBadPairsAndKeepLastValue()
        {
            TestGame.Start();
            PlayerPrefs.SetString("SPP_Capacities",
                "StorageUnit=400|StorageUnit=500|StorageUnit=0|StorageLoose=-3|junk|=9|StorageFluid=abc");
            PlayerPrefs.SetString("SPP_InstanceCaps", "1=250|1=260|1=0|2=-4|x=5|3=9=9|4");
            Directory.Delete(TestGame.StorageSettingsDir, true);
            var game = TestGame.Start(keepSettings: true);
            Has(game, LoadedFigures);
            Assert.Equal(new[] { "StorageUnit=500" }, File.ReadAllLines(Path.Combine(TestGame.StorageSettingsDir, "global_capacities.txt")));
            Assert.Equal(new[] { "1=260" }, File.ReadAllLines(Path.Combine(TestGame.StorageSettingsDir, "Test Save", "instance_capacities.txt")));
        }

        private static readonly string[] LoadedFigures =
        {
            "#1 StorageUnit: capacity 260", "#2 StorageUnit: capacity 500", "#3 StorageUnitT2: capacity 360",
            "#4 StorageLoose: capacity 300", "#5 StorageFluid: capacity 400",
        };

        // The profile's sections: lines before a header or under an unknown one are ignored, bad
        // and non-positive values skipped, the last [thermal] line wins, [machine] clamped to 300.
        [Fact]
        public void LoadProfileReadsOnlyItsSections()
        {
            var game = TestGame.Start();
            WriteLines(Path.Combine(TestGame.SettingsDir, "Profiles", "Storage++", "default.txt"),
                "StorageLoose=999", "[capacities]", "StorageUnit=500", "StorageFluid=0", "StorageUnitT2=-1", "nonsense",
                "[throughputs]", "StorageUnit=4321", "[thermal]", "abc", "2500", "[machine]", "450",
                "[extras]", "StorageLoose=777");
            game.Execute("key LeftAlt+W");
            game.Click("Load profile");
            Has(game, "#1 StorageUnit: capacity 500", "#3 StorageUnitT2: capacity 360", "#4 StorageLoose: capacity 300",
                "#5 StorageFluid: capacity 400", "  StorageUnit: 36 every 5 ticks", "#7 ThermalStorage: heat 0/2500",
                "#18 Smelter: inputs IronOre 0/80, Coal 0/40; outputs Iron 0/32");
        }

        // machine_storage.txt: the save's own file is clamped to 300; without one the old global
        // file is read.
        [Theory]
        [InlineData("Test Save/machine_storage.txt", "450", "inputs IronOre 0/80, Coal 0/40; outputs Iron 0/32")]
        [InlineData("machine_storage.txt", "50", "inputs IronOre 0/30, Coal 0/15; outputs Iron 0/12")]
        public void MachineBonusFileIsClampedAndFallsBackToGlobal(string file, string content, string figures)
        {
            TestGame.Start();
            Directory.Delete(TestGame.StorageSettingsDir, true);
            WriteLines(Path.Combine(TestGame.StorageSettingsDir, file), content);
            var game = TestGame.Start(keepSettings: true);
            Has(game, "#18 Smelter: " + figures, "#19 Smelter: " + figures);
        }

        // A building's own capacity wins over its type's value, for each kind, when the type value
        // is applied and again after a reload.
        [Fact]
        public void InstanceOverridesWinOverTypeValue()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(1, "999");
            game.SetOwnCapacity(7, "1500");
            game.SetOwnCapacity(9, "150");
            game.SetOwnCapacity(14, "333");
            game.Execute("close");
            game.Execute("key LeftAlt+W");
            game.TypeInRow("Unit storage", "500");
            game.TypeInRow("Thermal storage", "2000");
            game.Click("Storage Trains");
            game.TypeInRow("Train station unit module", "160");
            game.Click("Storage Ship");
            game.TypeInRow("Cargo depot loose module", "444");
            game.Click("Apply All Changes");
            string[] expected =
            {
                "#1 StorageUnit: capacity 999", "#2 StorageUnit: capacity 500", "#7 ThermalStorage: heat 0/1500",
                "#9 TrainStationUnit: capacity 150, buffer ConstructionParts 0/150", "#14 CargoDepotModuleLoose: capacity 333",
            };
            Has(game, expected);
            Has(TestGame.Start(keepSettings: true), expected);
        }

        // A cargo ship tier's capacity replaces what its modules report, as typed (no tier
        // multiplier on top), and leaves the other tier's modules alone, now and after a reload.
        [Fact]
        public void CargoShipOverrideChangesOnlyItsTier()
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.Click("Storage Ship");
            game.TypeInRow("Large cargo ship", "120");
            game.Click("Apply All Changes");
            string[] expected =
            {
                "#15 CargoShipT1: modules capacity 50 buffer IronOre 0/50, capacity 50 buffer Coal 0/50",
                "#16 CargoShipT2: modules capacity 120 buffer IronOre 0/120, capacity 120 buffer Coal 0/120, "
                    + "capacity 120 buffer IronOre 0/120, capacity 120 buffer Coal 0/120",
            };
            Has(game, expected);
            Has(TestGame.Start(keepSettings: true), expected);
        }

        // Reset All resets exactly the overrides of the tab in view; the Shipyard tab has none.
        [Fact]
        public void ResetAllResetsOnlyTheTabInView()
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.TypeInRow("Unit storage", "500");
            game.Click("Storage Trains");
            game.TypeInRow("Train station unit module", "150");
            game.Click("Storage Ship");
            game.TypeInRow("Cargo depot loose module", "300");
            game.TypeInRow("Large cargo ship", "100");
            game.Click("Throughput");
            game.TypeInRow("Unit storage", "4321");
            game.Click("Apply All Changes");
            game.Click("Machine Storage");
            game.Execute("slide " + game.Find("Machine Storage Bonus") + " 50");

            string[] state =
            {
                "#1 StorageUnit: capacity 500", "#9 TrainStationUnit: capacity 150", "#14 CargoDepotModuleLoose: capacity 300",
                "#16 CargoShipT2: modules capacity 100", "  StorageUnit: 36 every 5 ticks", "#18 Smelter: inputs IronOre 0/30",
            };
            string[] defaults =
            {
                "#1 StorageUnit: capacity 180", "#9 TrainStationUnit: capacity 120", "#14 CargoDepotModuleLoose: capacity 200",
                "#16 CargoShipT2: modules capacity 75", "  StorageUnit: 5 every 3 ticks", "#18 Smelter: inputs IronOre 0/20",
            };
            Has(game, state);
            foreach (var (tab, reset) in new[] { ("Shipyard", new int[0]), ("Storage Trains", new[] { 1 }),
                         ("Storage Ship", new[] { 2, 3 }), ("Throughput", new[] { 4 }), ("Machine Storage", new[] { 5 }),
                         ("Storage Ground", new[] { 0 }) })
            {
                game.Click(tab);
                game.Click("Reset All");
                foreach (int i in reset) state[i] = defaults[i];
                Has(game, state);
                if (tab == "Shipyard")
                {
                    Assert.Contains("label: Nothing to reset on this tab.", game.Show());
                    Assert.Contains("#17 Shipyard: cargo capacity 1000", game.Describe());
                }
            }
        }

        // Error lines the capacity rows rest on: nothing (or only 0) typed, and a row without an
        // override reset.
        [Fact]
        public void ApplyWithoutValuesAndResetAtDefaultSaySo()
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.TypeInRow("Unit storage", "0");
            game.Click("Apply All Changes");
            Assert.Contains("label: Nothing to apply. Enter new capacity values first.", game.Show());
            game.Click("Reset", game.Find("Loose storage"));
            Assert.Contains("label: Loose storage is already at its default.", game.Show());
            Has(game, "#1 StorageUnit: capacity 180", "#4 StorageLoose: capacity 300");
        }

        // The default bind LeftAlt+W opens only with exactly its modifiers held.
        [Fact]
        public void KeybindNeedsExactModifiers()
        {
            var game = TestGame.Start();
            foreach (string combo in new[] { "W", "LeftAlt+LeftShift+W", "RightAlt+W", "LeftControl+LeftAlt+W", "LeftAlt+RightControl+W" })
            {
                game.Execute("key " + combo);
                Assert.False(IsOpen(game), combo + " opened the window");
            }
            game.Execute("key LeftAlt+W");
            Assert.True(IsOpen(game));
        }

        // A keybind capture stamped this frame or the one before blocks the bind; an older stamp
        // or data of another type does not.
        [Fact]
        public void KeybindCaptureFrameBlocksTheBind()
        {
            var game = TestGame.Start();
            try
            {
                AppDomain.CurrentDomain.SetData(CaptureKey, Time.frameCount);
                game.Execute("key LeftAlt+W");
                Assert.False(IsOpen(game));
                AppDomain.CurrentDomain.SetData(CaptureKey, Time.frameCount - 1);
                game.Execute("key LeftAlt+W");
                Assert.True(IsOpen(game));
                AppDomain.CurrentDomain.SetData(CaptureKey, "capturing");
                game.Execute("key LeftAlt+W");
                Assert.False(IsOpen(game));
            }
            finally { AppDomain.CurrentDomain.SetData(CaptureKey, null); }
        }

        // Rebound in KeybindFramework (a child process: the framework sticks once seen) to
        // RightAlt+W, secondary LeftControl+Q: the AltGr chord (LeftControl+RightAlt) and the AltGr
        // key count as RightAlt, a real right Ctrl does not; the secondary needs a real LeftControl
        // and no RightAlt.
        [Fact]
        public void KeybindAltGrAndSecondaryCombo()
        {
            if (Directory.Exists(HostProcess.ConfigRoot)) Directory.Delete(HostProcess.ConfigRoot, true);
            WriteLines(Path.Combine(HostProcess.ConfigRoot, "KeybindFramework", "keybinds.txt"),
                "storage-plus-plus/Overlord_ToggleWindow=RightAlt + W|LeftControl + Q");
            using var host = new HostProcess("KeybindFramework", keepSettings: true);
            bool Open() => host.Execute("show").Contains("button: Storage Ground");
            host.Execute("key LeftControl+RightAlt+W");
            Assert.True(Open());
            host.Execute("key AltGr+W");
            Assert.False(Open());
            foreach (string combo in new[] { "RightControl+RightAlt+W", "LeftAlt+W", "AltGr+Q", "LeftControl+RightAlt+Q" })
            {
                host.Execute("key " + combo);
                Assert.False(Open(), combo + " opened the window");
            }
            host.Execute("key LeftControl+Q");
            Assert.True(Open());
        }

        // The status message stays three seconds in view, a new message starts three more, and time
        // with the window closed does not count.
        [Fact]
        public void StatusLineShowsThreeVisibleSeconds()
        {
            const string Hint = "label: Enter new capacity values and click Apply.";
            const string Nothing = "label: Nothing to apply. Enter new capacity values first.";
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            game.Click("Apply All Changes");
            game.Execute("wait 2");
            game.Click("Reset All");
            game.Execute("wait 2.5");
            Assert.Contains("label: Nothing to reset on this tab.", game.Show());
            game.Execute("wait 1");
            Assert.Contains(Hint, game.Show());

            game.Click("Apply All Changes");
            game.Execute("wait 2");
            game.Execute("key LeftAlt+W");
            game.Execute("wait 10");
            game.Execute("key LeftAlt+W");
            game.Execute("wait 0.5");
            Assert.Contains(Nothing, game.Show());
            game.Execute("wait 1");
            Assert.Contains(Hint, game.Show());
        }

        // Dragging the grip keeps the window within 94% of the screen (16 px across and 72 down
        // for the frame), never below the tab's size, and the size file follows.
        [Fact]
        public void GripDragIsClampedToTheScreen()
        {
            var game = TestGame.Start();
            Screen.width = 2560;
            Screen.height = 1440;
            game.Execute("key LeftAlt+W");
            int grip = game.Find("Drag to make this window bigger");
            game.Execute("drag " + grip + " 5000 5000");
            Assert.Equal((1350 + 1040, 1090 + 192), WindowSize());
            Assert.Equal(new[] { "width=1040", "height=192" }, File.ReadAllLines(SizeFile));
            game.Execute("drag " + grip + " -9000 -9000");
            Assert.Equal((1350, 1090), WindowSize());
            Assert.Equal(new[] { "width=0", "height=0" }, File.ReadAllLines(SizeFile));
        }

        // window_size.txt: bad lines skipped, keys trimmed, the last value wins, values kept to 0..3000.
        [Fact]
        public void SizeFileIsReadLineByLineAndClamped()
        {
            TestGame.Start();
            WriteLines(SizeFile, "junk", "height=abc", "width=-5", " width = 250 ", "height=9999");
            var game = TestGame.Start(keepSettings: true);
            game.Execute("key LeftAlt+W");
            Assert.Equal((1350 + 250, 1090 + 3000), WindowSize());
        }

        // Only the two exact alert lists gain points; a percent list of any other shape is left as given.
        [Theory]
        [InlineData(0, 25, 50)]
        [InlineData(5, 25, 50, 75)]
        [InlineData(0, 25, 50, 100)]
        [InlineData(25, 50, 75, 90)]
        [InlineData(0, 25, 50, 75, 100)]
        public void AlertPatchLeavesOtherListsAlone(params int[] values)
        {
            TestGame.Start();
            var dropdown = new Dropdown<Percent>(p => p.ToString().AsLoc());
            Percent[] options = values.Select(v => v.Percent()).ToArray();
            dropdown.SetOptions(options);
            Assert.Equal(values.Select(v => v + "%"), ((DropdownField)dropdown.RootElement).choices);
        }

        // ----- helpers -----

        // Each part begins a line of the buildings' figures, and no digit follows it there.
        private static void Has(Game game, params string[] parts)
        {
            string described = game.Describe();
            string[] lines = described.Split('\r', '\n');
            foreach (string part in parts)
                if (!lines.Any(l => l.StartsWith(part, StringComparison.Ordinal)
                                    && (l.Length == part.Length || !char.IsDigit(l[part.Length]))))
                    throw new Xunit.Sdk.XunitException("No line begins with \"" + part + "\":\n" + described);
        }

        private static void WriteLines(string path, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        private const string CaptureKey = "CyleRio_KeybindCapturingFrame";

        private static string SizeFile => Path.Combine(TestGame.SettingsDir, "Overlord", "window_size.txt");

        private static bool IsOpen(Game game) => game.Show().Contains("button: Storage Ground");

        private static (int, int) WindowSize()
        {
            var window = (OverlordWindow)AppDomain.CurrentDomain.GetData("CyleRio_Overlord_Window");
            return ((int)window.RootElement.style.width.value.value, (int)window.RootElement.style.height.value.value);
        }
    }
}
