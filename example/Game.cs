// The example host: it plays the game's part for Storage++ on the stand-ins. It builds the save,
// loads the mod the way the game does, runs frames, and carries out the player's actions, one
// command a line (see Program.cs and the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mafi;
using Mafi.Base.Prototypes.Buildings.ThermalStorages;
using Mafi.Base.Prototypes.Trains;
using Mafi.Core.Buildings.Cargo.Modules;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;
using Slider = UnityEngine.UIElements.Slider;
using TextField = UnityEngine.UIElements.TextField;
using Toggle = UnityEngine.UIElements.Toggle;

namespace StoragePP.Example
{
    /// <summary>
    /// Holds the save's prototypes and entities, the UI root, HUD, escape manager and camera. The
    /// constructor hands the entities, prototypes, HUD, root and escape manager to the mod through
    /// the resolver. Execute runs one command at a time; after each command that does not return
    /// early, it runs one frame.
    /// </summary>
    public sealed class Game
    {
        /// <summary>
        /// One frame at 60 frames per second, about 0.0167 seconds. Frame, and the frame at the end
        /// of Execute, use this length unless a caller passes another.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        public readonly ProtosDb Protos = new ProtosDb();
        public readonly EntitiesManager Entities = new EntitiesManager();
        public readonly UiRoot Root = new UiRoot();
        public readonly HudController Hud = new HudController();
        public readonly RootEscapeManager Escape = new RootEscapeManager();
        public readonly OrbitalCameraModel Camera = new OrbitalCameraModel();
        /// <summary>
        /// Set once in the constructor; the quit command disposes it.
        /// </summary>
        public StoragePPMod Mod { get; private set; }

        // The game keeps one inspector of each kind and reuses it for every building.
        private readonly Dictionary<Type, UiComponent> _inspectors = new Dictionary<Type, UiComponent>();
        /// <summary>
        /// The inspector that is now on Root, or null. Open and CloseInspector keep it in step with
        /// what was added to Root and given an Esc handler, so at most one inspector is shown at a
        /// time.
        /// </summary>
        private UiComponent _openInspector;
        // The numbered elements of the screen, as "show" lists them.
        private List<VisualElement> _shown = new List<VisualElement>();

        /// <summary>Builds the save and loads the mod from modDirectory, as the game does.</summary>
        public Game(string saveName, string modDirectory)
        {
            // The save fills Protos and Entities before the mod sees either, so the mod's
            // prototype and dependency registration find the save's content already there.
            Save.Build(Protos, Entities);
            // The mouse starts at the screen centre, which is also the point every Pointer gesture
            // starts from.
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            // CreateDirectory does nothing when the folder already exists, so a second run reuses
            // it.
            Directory.CreateDirectory(modDirectory);
            Mod = new StoragePPMod(new ModManifest(modDirectory));
            var builder = new DependencyResolverBuilder();
            builder.RegisterInstance<IEntitiesManager>(Entities);
            builder.RegisterInstance(Protos);
            builder.RegisterInstance(Hud);
            builder.RegisterInstance(Root);
            builder.RegisterInstance<IRootEscapeManager>(Escape);
            // The save name from the command line reaches the mod only through this save manager.
            builder.RegisterInstance<ISaveManager>(new SaveManager(saveName));
            // The order is: prototypes, then dependencies, then the resolver is built, then
            // EarlyInit, then Initialize. Both init steps get the resolver built from everything
            // registered above.
            Mod.RegisterPrototypes(new ProtoRegistrator(Protos));
            Mod.RegisterDependencies(builder, Protos, true);
            DependencyResolver resolver = builder.BuildResolver();
            Mod.EarlyInit(resolver);
            Mod.Initialize(resolver, true);
            // The HUD comes up a frame after the mods are initialized.
            Frame();
            Hud.BuildHud(Root);
            Frame();
        }

        /// <summary>
        /// Advances the engine loop by the given time, then lets the camera read held keys and the
        /// pointer, in that order on every frame.
        /// </summary>
        public void Frame(float seconds = FrameSeconds)
        {
            EngineLoop.RunFrame(seconds);
            Camera.processKeyboardAndEdgePan();
        }

        public void Wait(float seconds)
        {
            // Runs frames of at most 0.1 s until the time is covered. The 1e-4 slack stops float
            // drift from adding a tiny extra frame. Example: 0.25 gives frames of 0.1, 0.1 and
            // 0.05; zero or a negative time runs none.
            for (float t = 0f; t < seconds - 1e-4f; t += 0.1f) Frame(Math.Min(0.1f, seconds - t));
        }

        /// <summary>Carries out one command line; returns what the player sees.</summary>
        public string Execute(string line)
        {
            // Splits into at most four words, so any fourth word keeps the rest of the line.
            // Repeated spaces give no empty words. Null or blank input gives no words and an empty
            // answer, with no frame.
            string[] parts = (line ?? "").Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string result;
            switch (parts[0])
            {
                case "show": result = Show(); break;
                case "click": result = Act(parts, 2, e => Click(e)); break;
                // The text comes from the trimmed line split into three, so everything after the
                // element number, spaces included, is typed. A missing text types an empty string.
                case "type": result = Act(parts, 2, e => Type(e, line.Trim().Split(' ', 3).ElementAtOrDefault(2) ?? "")); break;
                // Invariant culture reads "0.5" the same on any locale. Act checks the word count
                // before the lambda runs, so parts[2] exists here; text that is not a number makes
                // Parse throw.
                case "slide": result = Act(parts, 3, e => Slide(e, float.Parse(parts[2], CultureInfo.InvariantCulture))); break;
                case "drag": result = Act(parts, 4, e => Drag(e, int.Parse(parts[2]), int.Parse(parts[3]))); break;
                // A double click uses clickCount 2 and no offset, so Pointer sends no move.
                case "dblclick": result = Act(parts, 2, e => Pointer(e, 2, new Vector2(0f, 0f))); break;
                case "key": result = parts.Length > 1 ? Key(parts[1]) : "usage: key COMBO"; break;
                // With no number this waits one second. It returns without the closing frame,
                // since Wait has run its own frames.
                case "wait": Wait(float.Parse(parts.ElementAtOrDefault(1) ?? "1", CultureInfo.InvariantCulture)); return "";
                case "inspect": result = parts.Length > 1 ? Inspect(int.Parse(parts[1])) : "usage: inspect ID"; break;
                case "close": CloseInspector(); result = ""; break;
                // Returns straight away, with no frame after.
                case "entities": return Describe();
                case "copy": result = parts.Length > 2 ? Copy(int.Parse(parts[1]), int.Parse(parts[2])) : "usage: copy FROM TO"; break;
                case "upgrade": result = parts.Length > 1 ? Upgrade(int.Parse(parts[1])) : "usage: upgrade ID"; break;
                // No frame follows. Program sends quit itself when input ends, so the mod is
                // disposed on either way out.
                case "quit": Mod.Dispose(); return "The game disposed the mod.";
                // Unknown commands change nothing and run no frame.
                default: return "Unknown command: " + parts[0];
            }
            // One frame runs after the action, before its answer goes back.
            Frame();
            return result;
        }

        /// <summary>
        /// count is how many words the command needs, command included, and the second word must be
        /// a whole number. Example: drag needs 4, so "drag 3 10" gets "usage: drag N ...".
        /// </summary>
        private string Act(string[] parts, int count, Func<VisualElement, string> action)
        {
            if (parts.Length < count || !int.TryParse(parts[1], out int n)) return "usage: " + parts[0] + " N ...";
            // N is the number that "show" gives the element now.
            ListElements();
            // Numbers start at 1; 0, a negative number or one past the list is refused.
            if (n < 1 || n > _shown.Count) return "No element " + n + " (run show).";
            return action(_shown[n - 1]);
        }

        // ----- the screen -----

        public string Show()
        {
            // _shown is rebuilt on every call. Each printed number is an element's position in it
            // plus one, in depth-first order from the root.
            var sb = new StringBuilder();
            // At most one decimal: 12.34 prints as 12.3, and 5 prints as 5.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Camera at ({0:0.#}, {1:0.#})", Camera.Position.x, Camera.Position.y));
            _shown = new List<VisualElement>();
            Walk(Root.RootElement, 0, sb);
            return sb.ToString().TrimEnd();
        }

        public List<VisualElement> ListElements()
        {
            // Called for its side effect on _shown; the text it builds is dropped.
            Show();
            return _shown;
        }

        private void Walk(VisualElement e, int depth, StringBuilder sb)
        {
            // A hidden element is skipped together with everything under it, so its children never
            // get numbers.
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            string text = Describe(e);
            // Only described elements are numbered and indented. Indentation is two spaces for
            // each described ancestor, so a button inside a described field's container is one
            // level in.
            if (text != null)
            {
                _shown.Add(e);
                sb.Append(' ', depth * 2).Append('[').Append(_shown.Count).Append("] ").Append(text)
                  .Append(e.enabledInHierarchy ? "" : " (disabled)").AppendLine();
            }
            // A control's own parts (a slider's value label, a field's clear button) are read
            // with it.
            if (e is Slider || e is Toggle || e is DropdownField) return;
            // Children of an undescribed container stay at its depth, so layout wrappers add no
            // indentation.
            foreach (VisualElement child in e.Children()) Walk(child, text != null ? depth + 1 : depth, sb);
        }

        private static string Describe(VisualElement e)
        {
            // Elements of no listed kind fall through to the handle check below. Labels with empty
            // text return null, so they are neither listed nor numbered.
            switch (e)
            {
                case Button b: return "button: " + b.text;
                case Label l: return string.IsNullOrEmpty(l.text) ? null : "label: " + l.text;
                // The field's value appears in quotes, followed by its placeholder in parentheses
                // when it has one.
                case TextField f: return "field: \"" + f.value + "\"" + (string.IsNullOrEmpty(f.textEdition.placeholder) ? "" : " (" + f.textEdition.placeholder + ")");
                case Toggle t: return "toggle: " + t.label + " = " + (t.value ? "on" : "off");
                // The value is shown with at most two decimals (0.333 becomes 0.33), then the
                // texts of the slider's own child labels.
                case Slider s: return "slider: " + s.label + " = " + s.value.ToString("0.##", CultureInfo.InvariantCulture)
                    + " " + string.Join(" ", s.Children().OfType<Label>().Select(l => l.text));
                case DropdownField d: return "dropdown: " + d.value + " of [" + string.Join(", ", d.choices) + "]";
            }
            // A plain element with a tooltip and parts of its own is a handle (the resize grip).
            if (e.GetType() == typeof(VisualElement) && !string.IsNullOrEmpty(e.tooltip) && e.childCount > 0)
                return "handle: " + e.tooltip;
            return null;
        }

        // ----- the player's actions -----

        private string Click(VisualElement e)
        {
            // The event is sent whether or not the element is enabled; Type and Slide check that
            // themselves.
            e.SendEvent(new ClickEvent());
            return "";
        }

        private static string Type(VisualElement e, string text)
        {
            if (!e.enabledInHierarchy) return "It is disabled.";
            switch (e)
            {
                case TextField f: f.value = text; return "";
                case DropdownField d:
                    // The text must equal a choice exactly. Example: with choices [Low, High],
                    // "High" sets index 1, and "high" gets "No option high".
                    int i = d.choices.IndexOf(text);
                    if (i < 0) return "No option " + text;
                    d.index = i;
                    return "";
            }
            return "Not a field.";
        }

        private static string Slide(VisualElement e, float value)
        {
            if (!e.enabledInHierarchy) return "It is disabled.";
            if (!(e is Slider s)) return "Not a slider.";
            // The value is set directly, the same as when a value arrives from the slider's own
            // dragging.
            s.value = value;
            return "";
        }

        /// <summary>
        /// A drag is a single-click Pointer gesture moved by (dx, dy) screen pixels from the
        /// centre.
        /// </summary>
        private string Drag(VisualElement e, int dx, int dy) => Pointer(e, 1, new Vector2(dx, dy));

        // Pointer down on the element, a move by the offset (frames run between, so the camera
        // sees the pointer where it is), then up.
        private string Pointer(VisualElement e, int clickCount, Vector2 offset)
        {
            var start = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Vector2 end = start + offset;
            // The mouse position is set before each event, so the camera step in Frame reads the
            // same point that the event carries.
            Input.mousePosition = start;
            e.SendEvent(new PointerDownEvent { pointerId = 0, button = 0, clickCount = clickCount, position = start });
            Frame();
            // Only a single click moves. A double click goes down and up at the start point.
            if (clickCount == 1)
            {
                Input.mousePosition = end;
                e.SendEvent(new PointerMoveEvent { pointerId = 0, button = 0, position = end });
                Frame();
            }
            // No frame runs after the release here; the frame at the end of Execute follows it.
            e.SendEvent(new PointerUpEvent { pointerId = 0, button = 0, clickCount = clickCount, position = end });
            return "";
        }

        // Holds the combo's keys for one frame.
        public string Key(string combo)
        {
            var keys = new List<KeyCode>();
            foreach (string token in combo.Split('+'))
            {
                // Every token is parsed before any key is pressed, so one unknown token presses
                // nothing. Names follow Unity KeyCode exactly, for example LeftControl+S.
                if (!Enum.TryParse(token.Trim(), out KeyCode k)) return "Unknown key: " + token;
                keys.Add(k);
            }
            foreach (KeyCode k in keys) Input.PressKey(k);
            // Besides being held down, Escape is also passed straight to the escape manager before
            // the frame.
            if (keys.Contains(KeyCode.Escape)) Escape.HandleEsc();
            Frame();
            // Released after the single frame, so the combo is held for exactly that frame.
            foreach (KeyCode k in keys) Input.ReleaseKey(k);
            return "";
        }

        // ----- the game's building tools -----

        private IEntity Find(int id)
        {
            // Inspect, Copy and Upgrade read a null result as no building.
            Entities.TryGetEntity(new EntityId(id), out IEntity entity);
            return entity;
        }

        public string Inspect(int id)
        {
            IEntity entity = Find(id);
            if (entity == null) return "No building " + id;
            // Each supported entity type maps to its own inspector type. Other entities get a
            // message and nothing opens.
            switch (entity)
            {
                // The storage inspector is the only one built with the prototype database.
                case Storage s: Open(() => new StorageInspector(Protos), s); break;
                case ThermalStorage t: Open(() => new ThermalStorageInspector(), t); break;
                case CargoDepotModule c: Open(() => new CargoDepotModuleInspector(), c); break;
                case TrainStationModule m: Open(() => new TrainStationModuleInspector(), m); break;
                case TrainStationFuel f: Open(() => new TrainStationFuelInspector(), f); break;
                default: return "The game has no inspector for " + entity;
            }
            return "";
        }

        // Shows the inspector of that kind (made once) for the entity, closing another one first.
        private void Open<T, TEntity>(Func<T> create, TEntity entity) where T : EntityInspector<TEntity> where TEntity : class, IEntity
        {
            // create runs only the first time an inspector type is needed; after that the stored
            // instance is reused and create is ignored.
            if (!_inspectors.TryGetValue(typeof(T), out UiComponent inspector))
            {
                inspector = create();
                _inspectors[typeof(T)] = inspector;
            }
            // A different open inspector is taken off Root and loses its Esc handler before the
            // new one shows.
            if (_openInspector != null && _openInspector != inspector) CloseInspector();
            ((T)inspector).Show(entity);
            // Inspecting again while the same inspector is open only shows the new entity. It is
            // not added to Root or given a handler a second time.
            if (_openInspector == inspector) return;
            _openInspector = inspector;
            Root.AddComponent(inspector);
            // Esc goes through CloseInspector, so _openInspector is cleared too.
            Escape.AddEscHandler(inspector, CloseInspector);
        }

        public void CloseInspector()
        {
            // Does nothing when no inspector is open. A closed inspector stays in _inspectors for
            // reuse.
            if (_openInspector == null) return;
            Root.RemoveComponent(_openInspector);
            Escape.ClearEscHandler(_openInspector);
            _openInspector = null;
        }

        private string Copy(int from, int to)
        {
            // Both ids must be storages. A missing id, or a building of another kind, gets the
            // message and nothing changes.
            if (!(Find(from) is Storage source) || !(Find(to) is Storage target)) return "Copy works between storages.";
            target.PasteConfig(source.CopyConfig());
            return "";
        }

        // A storage goes to the next bigger proto of its form; a train module to its electric twin.
        private string Upgrade(int id)
        {
            switch (Find(id))
            {
                case Storage s:
                    // Takes the smallest capacity strictly above the current one, among protos of
                    // the same product type; both protos must have a product type. Example: unit
                    // protos of 40, 180 and 360 take a 180 storage to 360, and a 360 one gets "No
                    // upgrade".
                    StorageProto next = Protos.All<StorageProto>()
                        .Where(p => p.ProductType.HasValue && s.Prototype.ProductType.HasValue
                                    && p.ProductType.Value.Equals(s.Prototype.ProductType.Value) && p.Capacity.Value > s.Prototype.Capacity.Value)
                        .OrderBy(p => p.Capacity.Value).FirstOrDefault();
                    // A refused replacement gets the same message as a missing target.
                    return next != null && s.TryReplaceSelf(next) ? "" : "No upgrade for " + s;
                case TrainStationModule m:
                    // Looks up this proto's id plus "_ELEC": TrainStationUnit looks for
                    // TrainStationUnit_ELEC. A module already on an _ELEC proto looks for an id
                    // ending in _ELEC_ELEC.
                    return Protos.TryGetProto(new Proto.ID(m.Prototype.Id.Value + "_ELEC"), out TrainStationModuleProto twin)
                           && m.TryReplaceSelf(twin) ? "" : "No upgrade for " + m;
            }
            // Any other entity kind, or an id with no entity, ends here.
            return "No upgrade for building " + id;
        }

        // ----- what the buildings hold -----

        public string Describe()
        {
            var sb = new StringBuilder();
            // One line for each entity, in the order the manager gives them, followed by the
            // transfer figures of every proto that has any.
            foreach (IEntity e in Entities.GetAllEntitiesOfType<IEntity>())
                sb.AppendLine("#" + e.Id.Value + " " + e.Prototype.Id.Value + ": " + Figures(e));
            sb.AppendLine("Transfer figures:");
            foreach (Proto p in Protos.All<Proto>())
            {
                // The depot arm needs a proto that is both a StorageBaseProto and a
                // CargoDepotModuleProto. It sits first, so such a proto shows its per-exchange
                // figures instead of only the general limit. Protos of no listed kind give null
                // and no line.
                string tp = p switch
                {
                    StorageBaseProto s when p is CargoDepotModuleProto c => "per exchange " + c.QuantityPerExchange + " every " + c.DurationPerExchange.Ticks + " ticks, limit " + s.TransferLimit + "/" + s.TransferLimitDuration.Ticks,
                    StorageBaseProto s => s.TransferLimit + " every " + s.TransferLimitDuration.Ticks + " ticks",
                    TrainStationModuleProto t => t.TransferQuantity + " every " + t.TransferPeriod.Ticks + " ticks",
                    TrainStationFuelProto f => "period " + f.TransferPeriod.Ticks + " ticks",
                    _ => null,
                };
                if (tp != null) sb.AppendLine("  " + p.Id.Value + ": " + tp);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Gives "none" when there is no buffer and "-" when the buffer has no product; otherwise
        /// the product id, then quantity/capacity.
        /// </summary>
        private static string Buffer(ProductBuffer b) => b == null ? "none" : (b.Product?.Id.Value ?? "-") + " " + b.Quantity + "/" + b.Capacity;

        private static string Figures(IEntity e)
        {
            switch (e)
            {
                // A storage with no product shows "empty", followed by its current quantity.
                case Storage s: return "capacity " + s.Capacity + ", " + (s.StoredProduct.ValueOrNull?.Id.Value ?? "empty") + " " + s.CurrentQuantity;
                case CargoDepotModule c: return "capacity " + c.Capacity;
                case ThermalStorage t: return "heat " + t.HeatStored + "/" + t.HeatCapacity;
                case OreSortingPlant o: return "input " + o.Capacity + ", sorted " + string.Join(", ", o.ProductsData.Select(kv => Buffer(kv.Value.Buffer)));
                case TrainStationModule m: return "capacity " + m.Capacity + ", buffer " + Buffer(m.Buffer.ValueOrNull);
                case TrainStationFuel f: return "buffers " + string.Join(", ", new[] { f.PrimaryBuffer, f.SecondaryBuffer, f.WasteBuffer }
                    .Select(b => Buffer(b.ValueOrNull)));
                // Only filled module slots are listed.
                case CargoShipV2 ship: return "modules " + string.Join(", ", ship.Modules.Where(m => m.HasValue)
                    .Select(m => "capacity " + m.Value.Capacity + " buffer " + Buffer(m.Value.Buffer.ValueOrNull)));
                case Shipyard y: return "cargo capacity " + y.CargoCapacity;
                case Machine m: return "inputs " + string.Join(", ", m.InputBuffers.Select(Buffer)) + "; outputs " + string.Join(", ", m.OutputBuffers.Select(Buffer));
            }
            // Entities of no listed kind get nothing after the colon.
            return "";
        }
    }
}
