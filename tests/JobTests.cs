// One test per job of shared/jobs.md, each played the way a player plays it on the example host
// and checked on the figure the player sees change.
using System;
using System.IO;
using StoragePP.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace StoragePP.Tests
{
    public class JobTests
    {
        private const string Hint = "Enter new capacity values and click Apply.";

        private static string SaveFile(string save, string name) => Path.Combine(TestGame.StorageSettingsDir, save, name);

        private static void OpenTab(Game game, string tab)
        {
            if (!game.Show().Contains("Apply All Changes")) game.Execute("key LeftAlt+W");
            game.Click(tab);
        }

        /// <summary>The "Current: ..." label of the row named 'row' on the tab in view.</summary>
        private static string Current(Game game, string row) => TestGame.Text(game.Element(game.Find("Current:", game.Find(row))));

        [Fact] // Job 1: the mod loads with its config file, the HUD button and the saved overrides on the buildings.
        public void Job01_LoadTheMod()
        {
            TestGame.Start();
            File.WriteAllText(Path.Combine(TestGame.StorageSettingsDir, "global_capacities.txt"), "StorageUnit=500\n");
            File.WriteAllText(SaveFile("Test Save", "instance_capacities.txt"), "2=700\n");

            var game = TestGame.Start(keepSettings: true);

            Assert.True(File.Exists(Path.Combine(TestGame.ConfigRoot, "Mods", "StoragePP", "config.json")));
            Assert.Contains("[1] button: Overlord", game.Show());
            string figures = game.Describe();
            Assert.Contains("#1 StorageUnit: capacity 500,", figures);
            Assert.Contains("#2 StorageUnit: capacity 700,", figures);
        }

        [Fact] // Job 2: Alt+W, the HUD button, Close and Esc open and close the Storage++ tab.
        public void Job02_OpenAndCloseTheWindow()
        {
            var game = TestGame.Start();

            game.Execute("key LeftAlt+W");
            Assert.Contains("button: Storage++", game.Show());
            Assert.Contains("Apply All Changes", game.Show());
            game.Click("Close");
            Assert.DoesNotContain("Apply All Changes", game.Show());
            game.Click("Overlord");
            Assert.Contains("Apply All Changes", game.Show());
            game.Execute("key Escape");
            Assert.DoesNotContain("Apply All Changes", game.Show());
        }

        [Fact] // Job 3: Ground tab values reach storages, the thermal storage and the ore sorter's two sides.
        public void Job03_TypeWideCapacityOnTheGroundTab()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(2, "700");
            game.Execute("close");
            OpenTab(game, "Storage Ground");

            // A value typed before a search stays in its field through it.
            game.TypeInRow("Unit storage", "500");
            game.Execute("type " + game.Find("Search storages...") + " Unit");
            Assert.Contains("Unit storage", game.Show());
            Assert.DoesNotContain("Loose storage", game.Show());
            game.Execute("type " + game.Find("Search storages...") + " ");
            Assert.Contains("field: \"500\"", game.Show());
            game.TypeInRow("Thermal storage", "2000");
            game.TypeInRow("Unsorted", "90");
            game.TypeInRow("Sorted", "70");
            game.Click("Apply All Changes");

            string figures = game.Describe();
            Assert.Contains("#1 StorageUnit: capacity 500,", figures);
            Assert.Contains("#2 StorageUnit: capacity 700,", figures);
            Assert.Contains("#7 ThermalStorage: heat 0/2000", figures);
            Assert.Contains("#8 OreSortingPlant: input 90, sorted IronOre 0/70, Coal 0/70", figures);
            Assert.Equal("Current: 500", Current(game, "Unit storage"));
            Assert.Equal("Current: 70", Current(game, "Sorted"));
            Assert.Contains("Capacity set for 2 storage type(s) — 3 building(s) updated!", game.Show());
            Assert.Contains("StorageUnit=500", File.ReadAllText(Path.Combine(TestGame.StorageSettingsDir, "global_capacities.txt")));
        }

        [Fact] // Job 4: Trains tab values resize the station modules and the fuel module's three buffers.
        public void Job04_TrainModuleCapacity()
        {
            var game = TestGame.Start();
            OpenTab(game, "Storage Trains");

            game.TypeInRow("Train station unit module", "300");
            game.TypeInRow("Train station fuel module", "150");
            game.Click("Apply All Changes");

            string figures = game.Describe();
            Assert.Contains("#9 TrainStationUnit: capacity 300, buffer ConstructionParts 0/300", figures);
            Assert.Contains("#10 TrainStationLoose: capacity 200,", figures);
            Assert.Contains("#13 TrainStationFuel: buffers Diesel 0/150, Water 0/150, Exhaust 0/150", figures);
            Assert.Equal("Current: 300", Current(game, "Train station unit module"));
            Assert.Equal("Current: 150", Current(game, "Train station fuel module"));
        }

        [Fact] // Job 5: Ship tab values resize the cargo depot module and one cargo ship tier's modules.
        public void Job05_CargoCapacity()
        {
            var game = TestGame.Start();
            OpenTab(game, "Storage Ship");

            game.TypeInRow("Cargo depot loose module", "400");
            game.TypeInRow("Cargo ship", "80");
            game.Click("Apply All Changes");

            string figures = game.Describe();
            Assert.Contains("#14 CargoDepotModuleLoose: capacity 400", figures);
            Assert.Contains("#15 CargoShipT1: modules capacity 80 buffer IronOre 0/80, capacity 80 buffer Coal 0/80", figures);
            Assert.Contains("#16 CargoShipT2: modules capacity 75 buffer IronOre 0/75,", figures);
            Assert.Equal("Current: 80", Current(game, "Cargo ship"));
        }

        [Fact] // Job 6: the shipyard's capacity is set, refused when bad, restored on load, and left to Cheat++ when it is loaded.
        public void Job06_ShipyardCapacity()
        {
            var game = TestGame.Start();
            OpenTab(game, "Shipyard");
            game.Execute("type " + game.Find("New capacity...") + " abc");
            game.Click("Set Capacity");
            Assert.Contains("Invalid capacity value. Must be a positive number.", game.Show());
            game.Execute("type " + game.Find("New capacity...") + " 2500");
            game.Click("Set Capacity");
            Assert.Contains("#17 Shipyard: cargo capacity 2500", game.Describe());
            Assert.Contains("label: Current: 2500", game.Show());

            game = TestGame.Start(keepSettings: true);
            Assert.Contains("#17 Shipyard: cargo capacity 1000", game.Describe());
            game.Execute("wait 6");
            Assert.Contains("#17 Shipyard: cargo capacity 2500", game.Describe());

            using var host = new HostProcess("CheatPP");
            host.Execute("key LeftAlt+W");
            host.Execute("click " + host.Find("button: Shipyard"));
            string screen = host.Execute("show");
            Assert.Contains("(New capacity...) (disabled)", screen);
            Assert.Contains("button: Set Capacity (disabled)", screen);
            Assert.Contains("Cheat++ is loaded and controls Shipyard Capacity", screen);
        }

        [Fact] // Job 7: a rate per 60 s changes the protos' transfer figures (the electric twin's too); Reset puts them back.
        public void Job07_Throughput()
        {
            var game = TestGame.Start();
            OpenTab(game, "Throughput");

            game.TypeInRow("Unit storage", "600");
            game.TypeInRow("Train station unit module", "1200");
            game.Click("Apply All Changes");

            string figures = game.Describe();
            Assert.Contains("StorageUnit: 1 every 1 ticks", figures);
            Assert.Contains("StorageUnitT2: 5 every 3 ticks", figures);
            Assert.Contains("TrainStationUnit: 2 every 1 ticks", figures);
            Assert.Contains("TrainStationUnit_ELEC: 2 every 1 ticks", figures);
            Assert.Equal("Current: 600/60s", Current(game, "Unit storage"));

            game.Click("Reset", game.Find("Train station unit module"));
            figures = game.Describe();
            Assert.Contains("TrainStationUnit: 2 every 4 ticks", figures);
            Assert.Contains("TrainStationUnit_ELEC: 2 every 4 ticks", figures);
            Assert.Equal("Current: 300/60s", Current(game, "Train station unit module"));
        }

        [Fact] // Job 8: the machine storage slider grows every machine's buffers; 0% gives the game's sizes.
        public void Job08_MachineStorageBonus()
        {
            var game = TestGame.Start();
            OpenTab(game, "Machine Storage");
            int slider = game.Find("Machine Storage Bonus");

            game.Execute("slide " + slider + " 50");
            Assert.Contains("#18 Smelter: inputs IronOre 0/30, Coal 0/15; outputs Iron 0/12", game.Describe());
            Assert.Contains("#19 Smelter: inputs IronOre 0/30, Coal 0/15; outputs Iron 0/12", game.Describe());
            game.Execute("slide " + slider + " 0");
            Assert.Contains("#18 Smelter: inputs IronOre 0/20, Coal 0/10; outputs Iron 0/8", game.Describe());
        }

        [Fact] // Job 9: a row's Reset resets that row; Reset All resets the tab in view and no other.
        public void Job09_Reset()
        {
            var game = TestGame.Start();
            OpenTab(game, "Storage Ground");
            game.TypeInRow("Unit storage", "500");
            game.TypeInRow("Loose storage", "900");
            game.Click("Storage Trains");
            game.TypeInRow("Train station unit module", "300");
            game.Click("Apply All Changes");
            game.Click("Storage Ground");

            game.Click("Reset", game.Find("Unit storage"));
            string figures = game.Describe();
            Assert.Contains("#1 StorageUnit: capacity 180,", figures);
            Assert.Contains("#4 StorageLoose: capacity 900,", figures);
            Assert.Equal("Current: 180", Current(game, "Unit storage"));

            game.Click("Reset All");
            figures = game.Describe();
            Assert.Contains("#4 StorageLoose: capacity 300,", figures);
            Assert.Contains("#9 TrainStationUnit: capacity 300,", figures);
            Assert.Equal("Current: 300", Current(game, "Loose storage"));
        }

        [Fact] // Job 10: a status message shows, and the hint comes back after it has been visible 3 s.
        public void Job10_StatusLine()
        {
            var game = TestGame.Start();
            OpenTab(game, "Storage Ground");

            game.Click("Apply All Changes");
            Assert.Contains("Nothing to apply. Enter new capacity values first.", game.Show());
            game.Execute("wait 2.5");
            Assert.DoesNotContain(Hint, game.Show());
            game.Execute("wait 1");
            Assert.Contains(Hint, game.Show());
        }

        [Fact] // Job 11: one storage's own capacity, and Allow all products in its picker, kept through an upgrade.
        public void Job11_OneStorageCapacityAndAllowAll()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(1, "900");
            Assert.Contains("Override active: 900", game.Show());
            Assert.Contains("#1 StorageUnit: capacity 900,", game.Describe());
            Assert.Contains("#2 StorageUnit: capacity 180,", game.Describe());
            game.Click("Reset", game.Find("Set"));
            Assert.Contains("#1 StorageUnit: capacity 180,", game.Describe());

            game.Execute("inspect 4");
            game.Click("Coal"); // the product picker opens
            Assert.DoesNotContain("button: Slag", game.Show());
            game.Click("Coal"); // and closes
            game.Click("Allow all products");
            game.Click("Coal");
            Assert.Contains("button: Slag", game.Show());
            game.Click("Slag");
            Assert.Contains("#4 StorageLoose: capacity 300, Slag 0", game.Describe());
            game.Execute("upgrade 4");
            Assert.Contains("#4 StorageLooseT2: capacity 600, Slag 0", game.Describe());
        }

        [Fact] // Job 12: one thermal storage's heat capacity from its inspector.
        public void Job12_OneThermalStorage()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(7, "5000");
            Assert.Contains("#7 ThermalStorage: heat 0/5000", game.Describe());
            game.Click("Reset", game.Find("Set"));
            Assert.Contains("#7 ThermalStorage: heat 0/1000", game.Describe());

            // With a type-wide heat capacity, a reset building falls back to it.
            game.SetOwnCapacity(7, "5000");
            game.Execute("close");
            OpenTab(game, "Storage Ground");
            game.TypeInRow("Thermal storage", "2000");
            game.Click("Apply All Changes");
            game.Execute("key Escape");
            game.Execute("inspect 7");
            game.Click("Reset", game.Find("Set"));
            Assert.Contains("#7 ThermalStorage: heat 0/2000", game.Describe());
        }

        [Fact] // Job 13: one cargo depot module's capacity from its inspector.
        public void Job13_OneCargoDepotModule()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(14, "450");
            Assert.Contains("#14 CargoDepotModuleLoose: capacity 450", game.Describe());
            game.Click("Reset", game.Find("Set"));
            Assert.Contains("#14 CargoDepotModuleLoose: capacity 200", game.Describe());
        }

        [Fact] // Job 14: one train module's or fuel module's capacity; no panel on the empty slot.
        public void Job14_OneTrainOrFuelModule()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(9, "333");
            Assert.Contains("#9 TrainStationUnit: capacity 333, buffer ConstructionParts 0/333", game.Describe());
            Assert.Contains("#10 TrainStationLoose: capacity 200,", game.Describe());
            game.Click("Reset", game.Find("Set"));
            Assert.Contains("#9 TrainStationUnit: capacity 120, buffer ConstructionParts 0/120", game.Describe());

            game.SetOwnCapacity(13, "77");
            Assert.Contains("#13 TrainStationFuel: buffers Diesel 0/77, Water 0/77, Exhaust 0/77", game.Describe());

            // Within the panel's 250 ms poll, however the mod was loaded before (job 23 checks it at once).
            game.Execute("inspect 12");
            game.Execute("wait 0.3");
            Assert.DoesNotContain("Custom Capacity", game.Show());
        }

        [Fact] // Job 15: pasting a storage's settings gives the target the copied storage's own capacity.
        public void Job15_CopySettings()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(1, "900");

            game.Execute("copy 1 2");

            Assert.Contains("#2 StorageUnit: capacity 900,", game.Describe());
        }

        [Fact] // Job 16: own capacities come back after upgrades and after the game recomputes a module.
        public void Job16_OverridesSurviveUpgradesAndRecomputes()
        {
            var game = TestGame.Start();
            game.SetOwnCapacity(1, "900");
            game.SetOwnCapacity(9, "333");
            game.Execute("close");

            OpenTab(game, "Storage Trains");
            game.TypeInRow("Train station unit module", "500");
            game.Click("Apply All Changes");
            Assert.Contains("#9 TrainStationUnit: capacity 333, buffer ConstructionParts 0/333", game.Describe());

            game.Execute("upgrade 1");
            game.Execute("upgrade 9");
            string figures = game.Describe();
            Assert.Contains("#1 StorageUnitT2: capacity 900,", figures);
            Assert.Contains("#9 TrainStationUnit_ELEC: capacity 333, buffer ConstructionParts 0/333", figures);
        }

        [Fact] // Job 17: a storage's alert dropdowns offer the finer thresholds.
        public void Job17_FinerAlertThresholds()
        {
            var game = TestGame.Start();

            game.Execute("inspect 1");

            string screen = game.Show();
            Assert.Contains("of [0%, 5%, 10%, 15%, 25%, 50%, 75%, 80%, 90%]", screen);
            Assert.Contains("of [25%, 50%, 75%, 80%, 90%, 100%]", screen);
        }

        [Fact] // Job 18: Save profile writes default.txt; Load profile applies it to another save.
        public void Job18_SettingsProfile()
        {
            var game = TestGame.Start("Save A");
            OpenTab(game, "Throughput");
            game.TypeInRow("Unit storage", "600");
            game.Click("Apply All Changes");
            game.Click("Save profile");
            string profile = File.ReadAllText(Path.Combine(TestGame.SettingsDir, "Profiles", "Storage++", "default.txt"));
            Assert.Contains("[throughputs]" + Environment.NewLine + "StorageUnit=600", profile);

            game = TestGame.Start("Save B", keepSettings: true);
            Assert.Contains("StorageUnit: 5 every 3 ticks", game.Describe());
            game.Execute("key LeftAlt+W");
            game.Click("Load profile");
            Assert.Contains("StorageUnit: 1 every 1 ticks", game.Describe());
        }

        [Fact] // Job 19: dragging the grip widens the window and its tabs, keeps the size, holds the camera; double-click resets.
        public void Job19_ResizeTheOverlordWindow()
        {
            var game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            int grip = game.Find("Drag to make this window bigger");
            float WindowWidth() => game.Element(grip).parent.style.width.value.value;
            float TabWidth() => game.Element(game.Find("Storage Ground")).parent.parent.style.width.value.value;
            string sizeFile = Path.Combine(TestGame.SettingsDir, "Overlord", "window_size.txt");
            Assert.Equal(1350f, WindowWidth());

            // To the right edge of the screen: the size stops at 94% of it.
            game.Execute("drag " + grip + " 959 0");
            Assert.Equal(1350f + 439f, WindowWidth());
            Assert.Equal(1320f + 439f, TabWidth());
            Assert.Contains("width=439", File.ReadAllText(sizeFile));
            // Only the frame after the pointer went up may pan.
            Assert.InRange(game.Camera.Position.x, 0f, 20f * Game.FrameSeconds + 1e-4f);

            game.Execute("dblclick " + grip);
            Assert.Equal(1350f, WindowWidth());
            Assert.Equal(1320f, TabWidth());
            Assert.Contains("width=0", File.ReadAllText(sizeFile));

            // A drag that lost its pointer capture ends at pointer up, and one cut off without a
            // pointer up ends when a new game builds the window: the camera edge-pans again.
            game.Element(grip).SendEvent(new PointerDownEvent { button = 0, clickCount = 1 });
            game.Element(grip).ReleasePointer(0);
            game.Element(grip).SendEvent(new PointerUpEvent { button = 0 });
            Input.mousePosition = new Vector2(Screen.width - 1, Screen.height / 2f);
            game.Execute("wait 0.5");
            Assert.True(game.Camera.Position.x > 5f);
            game.Element(grip).SendEvent(new PointerDownEvent { button = 0, clickCount = 1 });
            game = TestGame.Start();
            game.Execute("key LeftAlt+W");
            Input.mousePosition = new Vector2(Screen.width - 1, Screen.height / 2f);
            game.Execute("wait 0.5");
            Assert.True(game.Camera.Position.x > 5f);
        }

        [Fact] // Job 20: each save keeps its own instance overrides; a legacy PlayerPrefs value moves into the files once.
        public void Job20_PerSaveSettingsAndMigration()
        {
            var game = TestGame.Start("Save A");
            game.SetOwnCapacity(1, "900");
            PlayerPrefs.SetString("SPP_InstanceCaps", "2=650");

            game = TestGame.Start("Save B", keepSettings: true);
            Assert.Contains("#1 StorageUnit: capacity 180,", game.Describe());
            Assert.Contains("#2 StorageUnit: capacity 650,", game.Describe());
            Assert.Contains("2=650", File.ReadAllText(SaveFile("Save B", "instance_capacities.txt")));
            game.Execute("inspect 2");
            game.Click("Custom Capacity");
            game.Click("Reset", game.Find("Set"));

            game = TestGame.Start("Save B", keepSettings: true);
            Assert.Contains("#2 StorageUnit: capacity 180,", game.Describe());
            game = TestGame.Start("Save A", keepSettings: true);
            Assert.Contains("#1 StorageUnit: capacity 900,", game.Describe());
            Assert.Contains("#2 StorageUnit: capacity 180,", game.Describe());
        }

        [Fact] // Job 21: closing windows out of order logs no esc-handler error; other errors still show.
        public void Job21_QuietEscLogErrors()
        {
            var game = TestGame.Start();
            TextWriter stderr = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                game.Execute("key LeftAlt+W");
                game.Execute("inspect 1");
                game.Click("Close");
                game.Execute("key Escape");
                Mafi.Log.Error("Another failure");
            }
            finally { Console.SetError(stderr); }

            Assert.DoesNotContain("Apply All Changes", game.Show());
            Assert.DoesNotContain("Custom Capacity", game.Show());
            Assert.DoesNotContain("Clearing esc handlers out of order", log.ToString());
            Assert.Contains("[Error] Another failure", log.ToString());
        }

        [Fact] // Job 22: with KeybindFramework loaded the Overlord bind is registered there, and the rebound combo opens the window.
        public void Job22_KeybindFramework()
        {
            string binds = Path.Combine(HostProcess.ConfigRoot, "KeybindFramework", "keybinds.txt");
            using (new HostProcess("KeybindFramework")) { }
            Assert.Contains("storage-plus-plus/Overlord_ToggleWindow=LeftAlt + W|", File.ReadAllText(binds));
            File.WriteAllText(binds, File.ReadAllText(binds).Replace("=LeftAlt + W|", "=LeftControl + O|"));

            using var host = new HostProcess("KeybindFramework", keepSettings: true);
            host.Execute("key LeftAlt+W");
            Assert.DoesNotContain("Apply All Changes", host.Execute("show"));
            host.Execute("key LeftControl+O");
            Assert.Contains("Apply All Changes", host.Execute("show"));
        }

        [Fact] // Job 23: disposing the mod removes its patches; a new instance patches again, inspectors' activation included.
        public void Job23_Unload()
        {
            var game = TestGame.Start();

            game.Execute("quit");
            game.Execute("inspect 1");
            string screen = game.Show();
            Assert.Contains("of [0%, 25%, 50%, 75%]", screen);
            Assert.DoesNotContain("Custom Capacity", screen);

            game = TestGame.Start();
            game.Execute("inspect 1");
            Assert.Contains("Custom Capacity", game.Show());
            game.Execute("inspect 9");
            game.Execute("inspect 12");
            Assert.DoesNotContain("Custom Capacity", game.Show());
        }
    }
}
