/*
 * Adds a collapsible "Custom Capacity" panel to the game's storage inspector through Harmony
 * patches and reflection. TryApply finds the non-abstract type named StorageInspector, caches its
 * Entity property and AddPanelWithHeader method, then patches its first constructor and the
 * nearest declared OnActivated. The constructor postfix builds the panel once per inspector and
 * keeps its widgets in a weak table. The OnActivated postfix and a 250 ms poll refresh the panel
 * from StoragePPManager for whichever entity is shown. The toggle and buttons write allow-all
 * flags and capacity overrides to the manager, and the first product picker in the inspector gets
 * its options provider wrapped.
 */
namespace StoragePP
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using HarmonyLib;
    using Mafi;
    using Mafi.Collections;
    using Mafi.Core.Entities.Static;
    using Mafi.Core.Products;
    using Mafi.Localization;
    using Mafi.Unity.Ui.Library;
    using Mafi.Unity.UiToolkit.Component;
    using Mafi.Unity.UiToolkit.Library;
    using UnityEngine;
    using UnityEngine.UIElements;
    using Label = Mafi.Unity.UiToolkit.Library.Label;
    using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;
    using TextField = UnityEngine.UIElements.TextField;

    public static class StorageInstancePatch
    {
        /// <summary>
        /// Widgets of one inspector's panel, created by AddCapacityPanel and later read by
        /// RefreshPanel and the polling callback.
        /// </summary>
        private class InspectorState
        {
            public TextField CapField;
            public Label StatusLabel;
            public PanelWithHeader Panel;
            public Toggle AllowAllToggle;
            /// <summary>
            /// Id of the entity the poll last refreshed for. -1 means none, which is also what the
            /// poll computes when no entity is shown.
            /// </summary>
            public int LastEntityId;
        }

        /// <summary>
        /// Keyed by inspector instance, so one inspector that gets reused for different storages
        /// keeps a single panel. An entry goes with its inspector, so a dropped inspector is not
        /// kept alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState> s_states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState>();
        /// <summary>
        /// Reflection handles set by TryApply. The handlers read them on every event rather than
        /// capturing values, because one inspector is reused for different storages.
        /// </summary>
        private static MethodInfo s_addPanelMethod;
        private static PropertyInfo s_entityProp;
        private static Type s_inspectorType;
        /// <summary>
        /// Resolved on the first WirePicker call from that popup's runtime type, then reused for
        /// every later popup.
        /// </summary>
        private static FieldInfo s_optionsProviderField;

        /// <summary>
        /// Stops key events at the capacity field, so typed keys do not bubble up to handlers on
        /// parent elements.
        /// </summary>
        private static void StopKeyDown(KeyDownEvent evt) => evt.StopPropagation();
        private static void StopKeyUp(KeyUpEvent evt) => evt.StopPropagation();

        /// <summary>
        /// Each lookup failure returns quietly, leaving the inspector unpatched. If the constructor
        /// patch fails, OnActivated is not patched either.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            // Searches the assembly that defines PanelWithHeader. The first type whose simple name
            // matches is taken.
            Assembly asm = typeof(PanelWithHeader).Assembly;
            Type inspectorType = null;
            foreach (Type t in asm.GetTypes())
            {
                if (t.Name == "StorageInspector" && !t.IsAbstract)
                {
                    inspectorType = t;
                    break;
                }
            }

            if (inspectorType == null)
            {
                return;
            }

            s_inspectorType = inspectorType;
            s_entityProp = inspectorType.GetProperty("Entity",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            // Locate the AddPanelWithHeader method on the type or a base type.
            Type searchType = inspectorType;
            // Climbs the base types because the method may be declared on an ancestor. Only an
            // overload taking exactly a UiComponent[] matches, and the loop stops at the first
            // hit.
            while (searchType != null && s_addPanelMethod == null)
            {
                s_addPanelMethod = searchType.GetMethod("AddPanelWithHeader",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(UiComponent[]) }, null);
                searchType = searchType.BaseType;
            }

            if (s_entityProp == null || s_addPanelMethod == null)
            {
                return;
            }

            ConstructorInfo[] ctors = inspectorType.GetConstructors(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ctors.Length == 0)
            {
                return;
            }

            try
            {
                // Only the first constructor returned gets the postfix. Instances built through
                // any other constructor get no panel.
                harmony.Patch(ctors[0], postfix: new HarmonyMethod(
                    typeof(StorageInstancePatch), nameof(CtorPostfix)));
            }
            catch (Exception)
            {
                return;
            }

            // With DeclaredOnly, each type in the chain reports only its own OnActivated. Since
            // the chain runs from most derived to base, the most derived declaration is tried
            // first. A failed patch moves on to the next base type, and the first success ends the
            // loop.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.DeclaredOnly |
                BindingFlags.Public | BindingFlags.NonPublic;
            List<Type> chain = new List<Type>();
            for (Type t = inspectorType; t != null; t = t.BaseType)
            {
                chain.Add(t);
            }
            foreach (Type t in chain)
            {
                MethodInfo onActivated = t.GetMethod("OnActivated", flags);
                if (onActivated == null)
                {
                    continue;
                }
                try
                {
                    harmony.Patch(onActivated, postfix: new HarmonyMethod(
                        typeof(StorageInstancePatch), nameof(EntityChangedPostfix)));
                    break;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The exact-type check skips subclasses whose constructors chain into this one. The table
        /// lookup prevents a second panel if the postfix runs again for the same instance. Errors
        /// are swallowed so the inspector still constructs.
        /// </summary>
        public static void CtorPostfix(object __instance)
        {
            if (__instance.GetType() != s_inspectorType)
            {
                return;
            }
            if (s_states.TryGetValue(__instance, out _))
            {
                return;
            }
            try
            {
                AddCapacityPanel(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after OnActivated so the panel reflects the newly shown entity. Failures are
        /// swallowed.
        /// </summary>
        public static void EntityChangedPostfix(object __instance)
        {
            try
            {
                RefreshPanel(__instance);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps the translated text as an already-localized string. The key comes from the text's
        /// hash, so equal text gets an equal key within a run. The uint cast keeps the hex free of
        /// a minus sign: a hash of -1 gives "SPP_INST_FFFFFFFF".
        /// </summary>
        private static LocStrFormatted Loc(string text)
        {
            string translated = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "SPP_INST_" + ((uint)translated.GetHashCode()).ToString("X"),
                translated).AsFormatted;
        }

        /// <summary>
        /// AddPanelWithHeader receives the toggle, status label and button row. The raw TextField
        /// is then inserted right after the toggle, so it sits between the toggle and the label.
        /// State is registered before the handlers and the poll, so RefreshPanel can find it.
        /// </summary>
        private static void AddCapacityPanel(object inspector)
        {
            Label statusLabel = new Label(Loc("No override set"));
            statusLabel.Color<Label>(new ColorRgba(230, 80, 80));

            ButtonText setBtn = new ButtonText(Loc("Set"), null);
            ButtonText resetBtn = new ButtonText(Loc("Reset"), null);

            Row buttonRow = new Row(new Px(6f));
            buttonRow.Add(setBtn);
            buttonRow.Add(resetBtn);
            buttonRow.RootElement.style.alignSelf = Align.FlexStart;

            // Auto width and zero grow keep each button sized to its text instead of stretching
            // across the row.
            foreach (UiComponent child in new UiComponent[] { setBtn, resetBtn })
            {
                child.RootElement.style.width = new StyleLength(StyleKeyword.Auto);
                child.RootElement.style.flexGrow = 0f;
            }

            // Starts on until the first refresh sets it from the manager's allow-all flag.
            Toggle allowAllToggle = new Toggle(true);
            allowAllToggle.SetLabel(Loc("Allow all products"));
            allowAllToggle.Tooltip(
                Loc("Allow all products of this storage's type (ignores normal restrictions)."), true);
            allowAllToggle.OnValueChanged((bool on) =>
            {
                // The entity is read when the event fires, so the change applies to whichever
                // storage is currently shown.
                IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (ent == null) return;
                if (on)
                {
                    StoragePPManager.Instance?.SetAllowAll(ent.Id.Value);
                }
                else
                {
                    StoragePPManager.Instance?.ClearAllowAll(ent.Id.Value);
                }
            });

            PanelWithHeader panel = (PanelWithHeader)s_addPanelMethod.Invoke(inspector,
                new object[] { new UiComponent[] { allowAllToggle, statusLabel, buttonRow } });
            panel.Title(Loc("Custom Capacity"));

            TextField capField = new TextField();
            capField.style.marginTop = 6f;
            capField.style.marginLeft = 2f;
            capField.style.marginRight = 2f;
            capField.style.marginBottom = 6f;
            capField.style.paddingTop = 4f;
            capField.style.paddingLeft = 6f;
            capField.style.fontSize = 14f;
            capField.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.5f));
            capField.style.borderTopWidth = 1f;
            capField.style.borderBottomWidth = 1f;
            capField.style.borderLeftWidth = 1f;
            capField.style.borderRightWidth = 1f;
            Color borderColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
            capField.style.borderTopColor = new StyleColor(borderColor);
            capField.style.borderBottomColor = new StyleColor(borderColor);
            capField.style.borderLeftColor = new StyleColor(borderColor);
            capField.style.borderRightColor = new StyleColor(borderColor);
            capField.textEdition.placeholder = ModTranslation.Get("Enter capacity...");
            capField.RegisterCallback<KeyDownEvent>(StopKeyDown);
            capField.RegisterCallback<KeyUpEvent>(StopKeyUp);

            // The toggle only has a parent after AddPanelWithHeader has placed it, so this must
            // follow the Invoke.
            VisualElement parent = allowAllToggle.RootElement.parent;
            int toggleIdx = parent.IndexOf(allowAllToggle.RootElement);
            parent.Insert(toggleIdx + 1, capField);

            panel.Collapsed(true);

            InspectorState state = new InspectorState();
            state.CapField = capField;
            state.StatusLabel = statusLabel;
            state.Panel = panel;
            state.AllowAllToggle = allowAllToggle;
            state.LastEntityId = -1;
            // AddOrUpdate replaces any earlier entry for this inspector.
            s_states.AddOrUpdate(inspector, state);

            // Input that does not parse or is not positive is ignored with no message. For
            // example, "1500" applies 1500, while "0", "-5" or "abc" do nothing. The refresh then
            // shows the green status.
            setBtn.OnClick(() =>
            {
                IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (ent == null) return;
                int val;
                if (!int.TryParse(capField.value, out val) || val <= 0)
                {
                    return;
                }
                StoragePPManager.Instance?.ApplyInstanceCapacity(ent.Id.Value, val);
                RefreshPanel(inspector);
            });

            // Clears the override and the field, then refreshes so the status turns red.
            resetBtn.OnClick(() =>
            {
                IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (ent == null) return;
                StoragePPManager.Instance?.ClearInstanceCapacity(ent.Id.Value);
                capField.SetValueWithoutNotify("");
                RefreshPanel(inspector);
            });

            // Refresh when the selected entity changes (inspector reused).
            panel.RootElement.schedule.Execute(() =>
            {
                // Refreshes only when the id differs from the last one. Switching from entity 12
                // to 40 refreshes once, and later ticks on 40 do nothing.
                IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
                int id = ent != null ? ent.Id.Value : -1;
                if (id != state.LastEntityId)
                {
                    state.LastEntityId = id;
                    RefreshPanel(inspector);
                }
            }).Every(250);

            // The status label is now attached to the inspector's tree, so walking its parents
            // from here reaches that tree's root.
            WirePicker(inspector, statusLabel);
        }

        /// <summary>
        /// Inspectors without a registered panel are ignored. SetValueWithoutNotify updates the
        /// field without raising its change callbacks.
        /// </summary>
        private static void RefreshPanel(object inspector)
        {
            InspectorState state;
            if (!s_states.TryGetValue(inspector, out state))
            {
                return;
            }

            IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
            // With no entity, the null-conditional yields null, which is not equal, so the panel
            // stays visible and shows the red default status.
            if (ent?.Prototype.Id.Value == "ParkingHQ")
            {
                state.Panel.RootElement.style.display = DisplayStyle.None;
                return;
            }
            state.Panel.RootElement.style.display = DisplayStyle.Flex;

            if (ent == null)
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color<Label>(new ColorRgba(230, 80, 80));
                return;
            }

            // A missing manager counts as allow-all off.
            state.AllowAllToggle?.Value(
                StoragePPManager.Instance?.IsAllowAll(ent.Id.Value) ?? false);

            // A non-null value means an override exists. It turns the status green and fills the
            // field; otherwise the status turns red and the field is cleared.
            int? active = StoragePPManager.Instance?.GetInstanceCapacity(ent.Id.Value);
            if (active != null)
            {
                state.StatusLabel.Value(Loc(ModTranslation.GetFmt(
                    "Override active: {0}", active.Value)));
                state.StatusLabel.Color<Label>(new ColorRgba(80, 230, 80));
                state.CapField?.SetValueWithoutNotify(active.Value.ToString());
            }
            else
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color<Label>(new ColorRgba(230, 80, 80));
                state.CapField?.SetValueWithoutNotify("");
            }
        }

        /// <summary>
        /// Replaces the popup's private options delegate with one that keeps the original as its
        /// fallback. The replacement checks the manager and entity each time options are requested,
        /// so a toggle change applies the next time the popup lists options.
        /// </summary>
        private static void WirePicker(object inspector, UiComponent anchor)
        {
            try
            {
                // Walk to the root of the component tree.
                UiComponent root = anchor;
                while (root.Parent.HasValue)
                {
                    root = root.Parent.Value;
                }

                // Find the first product picker widget.
                SingleProductPickerUi picker = FindFirstPicker(root);
                if (picker == null) return;
                ProtoPickerPopup<ProductProto> popup = picker.ProtoPickerPopup;
                if (popup == null) return;

                if (s_optionsProviderField == null)
                {
                    s_optionsProviderField = popup.GetType().GetField(
                        "m_optionsProvider",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (s_optionsProviderField == null) return;

                Func<IEnumerable<ProductProto>> orig = s_optionsProviderField.GetValue(popup)
                    as Func<IEnumerable<ProductProto>>;
                if (orig == null) return;

                Func<IEnumerable<ProductProto>> replacement = () =>
                {
                    try
                    {
                        StoragePPManager mgr = StoragePPManager.Instance;
                        IStaticEntity ent = s_entityProp?.GetValue(inspector) as IStaticEntity;
                        // Falls back to the original options when the manager or entity is
                        // missing, the flag is off, the result is null or an exception is thrown.
                        if (mgr != null && ent != null && mgr.IsAllowAll(ent.Id.Value))
                        {
                            IEnumerable<ProductProto> all = mgr.AllProductsOfForm(ent);
                            if (all != null)
                            {
                                return all;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return orig();
                };
                s_optionsProviderField.SetValue(popup, replacement);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Searches breadth-first, so the picker nearest the root wins. Returns null when the tree
        /// has none.
        /// </summary>
        private static SingleProductPickerUi FindFirstPicker(UiComponent root)
        {
            Queue<UiComponent> queue = new Queue<UiComponent>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                UiComponent cur = queue.Dequeue();
                SingleProductPickerUi picker = cur as SingleProductPickerUi;
                if (picker != null)
                {
                    return picker;
                }
                foreach (UiComponent child in cur.AllChildren)
                {
                    queue.Enqueue(child);
                }
            }
            return null;
        }
    }
}
