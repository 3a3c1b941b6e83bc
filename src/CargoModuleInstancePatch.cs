/*
 * Adds a "Custom Capacity" panel to the inspector type named CargoDepotModuleInspector. The panel
 * lets the player set or reset a capacity override for the entity that the inspector shows.
 * TryApply finds the type by reflection and postfixes its first constructor, which builds the
 * panel, and the first OnActivated found up its type chain, which refreshes it. Each inspector's
 * controls sit in a weak table keyed by the inspector, and both postfixes and the button handlers
 * work through it. Stored values live in StoragePPManager, keyed by entity id. A 250 ms poll also
 * refreshes the panel whenever the shown entity id changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Localization;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = UnityEngine.UIElements.TextField;

namespace StoragePP
{
    public static class CargoModuleInstancePatch
    {
        /// <summary>
        /// One entry per inspector instance. An entry goes with its inspector, so an inspector the
        /// game drops is not kept alive with its controls.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState> s_states = new System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState>();
        /// <summary>
        /// These three are filled in by TryApply and stay null if it returns early; the postfixes
        /// and handlers use null-conditional access on the property for that reason.
        /// </summary>
        private static MethodInfo s_addPanelMethod;
        private static PropertyInfo s_entityProp;
        private static Type s_inspectorType;

        /// <summary>
        /// Stops key events in the capacity field from reaching handlers further up the element
        /// tree, so typing a number only edits the text.
        /// </summary>
        private static void StopKeyDown(KeyDownEvent evt) { evt.StopPropagation(); }
        private static void StopKeyUp(KeyUpEvent evt) { evt.StopPropagation(); }

        public static void TryApply(Harmony harmony)
        {
            // Only the assembly that defines PanelWithHeader is searched, and the first
            // non-abstract type with that exact name is used.
            Assembly unityAssembly = typeof(PanelWithHeader).Assembly;
            Type inspectorType = null;
            foreach (Type t in unityAssembly.GetTypes())
            {
                if (t.Name == "CargoDepotModuleInspector" && !t.IsAbstract) { inspectorType = t; break; }
            }
            // Without the type nothing is patched and the static fields keep their null values.
            if (inspectorType == null) return;

            s_inspectorType = inspectorType;

            BindingFlags searchFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            s_entityProp = inspectorType.GetProperty("Entity", searchFlags);
            // Each type in the chain is searched in turn because reflection does not return a base
            // class's private methods from a derived type; the match must take exactly one
            // UiComponent[] parameter.
            Type walk = inspectorType;
            while (walk != null && s_addPanelMethod == null)
            {
                s_addPanelMethod = walk.GetMethod("AddPanelWithHeader",
                    searchFlags, null, new Type[] { typeof(UiComponent[]) }, null);
                walk = walk.BaseType;
            }

            if (s_entityProp == null || s_addPanelMethod == null) return;

            // Only the first constructor in reflection order is patched; if there are none or
            // patching throws, the OnActivated patch is skipped as well.
            ConstructorInfo[] ctors = inspectorType.GetConstructors(searchFlags);
            if (ctors.Length == 0) return;
            try
            {
                harmony.Patch(ctors[0],
                    postfix: new HarmonyMethod(typeof(CargoModuleInstancePatch), nameof(CtorPostfix)));
            }
            catch (Exception) { return; }

            // DeclaredOnly makes each step of the walk see only that type's own OnActivated; the
            // walk starts at the most derived type, and the return after the first successful
            // patch means only one override is hooked; a failed patch moves on to the next base
            // type.
            BindingFlags entityChangedFlags = BindingFlags.DeclaredOnly
                | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            List<Type> walkerTypes = new List<Type>();
            Type walkType = inspectorType;
            while (walkType != null) { walkerTypes.Add(walkType); walkType = walkType.BaseType; }

            foreach (Type t in walkerTypes)
            {
                MethodInfo m = t.GetMethod("OnActivated", entityChangedFlags);
                if (m == null) continue;
                try
                {
                    harmony.Patch(m,
                        postfix: new HarmonyMethod(typeof(CargoModuleInstancePatch),
                            nameof(EntityChangedPostfix)));
                    return;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The exact-type test skips subclasses that chain into this constructor, and the table
        /// lookup stops a second panel from being added to the same inspector; any failure is
        /// swallowed so constructing the inspector still succeeds.
        /// </summary>
        public static void CtorPostfix(object __instance)
        {
            if (__instance.GetType() != s_inspectorType) return;
            if (s_states.TryGetValue(__instance, out _)) return;
            try { AddCapacityPanel(__instance); }
            catch (Exception) { }
        }

        public static void EntityChangedPostfix(object __instance)
        {
            try { RefreshPanel(__instance); } catch (Exception) { }
        }

        /// <summary>
        /// Wraps translated text as an already-localized string whose key is built from the hex
        /// hash of the translation, so equal text always gets the same key.
        /// </summary>
        private static LocStrFormatted Loc(string text)
        {
            string trans = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "SPP_CARGO_INST_" + trans.GetHashCode().ToString("X"), trans).AsFormatted;
        }

        private static void AddCapacityPanel(object inspector)
        {
            Label statusLabel = new Label(Loc("No override set"));
            statusLabel.Color(new ColorRgba(230, 80, 80, 255));

            ButtonText setButton = new ButtonText(Loc("Set"), null);
            ButtonText clearButton = new ButtonText(Loc("Reset"), null);

            // A row with a 6 px gap; the buttons get auto width and no flex growth, so they size
            // to their labels and stay at the left.
            Row buttonRow = new Row(new Px(6f));
            buttonRow.Add((UiComponent)setButton);
            buttonRow.Add((UiComponent)clearButton);
            buttonRow.RootElement.style.alignSelf = Align.FlexStart;
            foreach (UiComponent btn in new UiComponent[] { setButton, clearButton })
            {
                btn.RootElement.style.width = new StyleLength(StyleKeyword.Auto);
                btn.RootElement.style.flexGrow = 0f;
            }

            // Calls the inspector's own AddPanelWithHeader with the label and button row as
            // content, so the panel is laid out like the inspector's other panels.
            PanelWithHeader panel = (PanelWithHeader)s_addPanelMethod.Invoke(inspector,
                new object[] { new UiComponent[] { statusLabel, buttonRow } });
            panel.Title(Loc("Custom Capacity"));

            // A plain UI Toolkit field, not a UiComponent, so it is styled by hand and inserted
            // straight into the element tree.
            TextField capField = new TextField();
            capField.style.marginTop = 6; capField.style.marginLeft = 2; capField.style.marginRight = 2; capField.style.marginBottom = 6;
            capField.style.paddingTop = 4; capField.style.paddingLeft = 6;
            capField.style.fontSize = 14;
            capField.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.5f));
            capField.style.borderTopWidth = 1; capField.style.borderBottomWidth = 1;
            capField.style.borderLeftWidth = 1; capField.style.borderRightWidth = 1;
            capField.style.borderTopColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderBottomColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderLeftColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderRightColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.textEdition.placeholder = ModTranslation.Get("Enter capacity...");
            capField.RegisterCallback<KeyDownEvent>(StopKeyDown);
            capField.RegisterCallback<KeyUpEvent>(StopKeyUp);

            // This only works after the panel call above has parented the label; index 0 places
            // the field above the status label. The panel then starts collapsed.
            statusLabel.RootElement.parent.Insert(0, capField);
            panel.Collapsed(true);

            // LastEntityId begins at -1, the same value the poll uses for "no entity", so the
            // first tick refreshes only if an entity is already shown.
            var state = new InspectorState
            {
                CapField = capField,
                StatusLabel = statusLabel,
                Panel = panel,
                LastEntityId = -1,
            };
            // The state is stored before any handler can run, because RefreshPanel returns at once
            // for an inspector that has no entry.
            s_states.AddOrUpdate(inspector, state);

            setButton.OnClick(() =>
            {
                // The entity is read when the button is clicked, so the button acts on whatever
                // the inspector shows at that moment.
                IStaticEntity e = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (e == null) return;
                // Text that does not parse, and values of zero or less, are ignored and leave the
                // field as typed; for example "abc" and "0" do nothing, while "500" stores 500.
                if (!int.TryParse(capField.value, out int cap) || cap <= 0) return;
                StoragePPManager.Instance?.ApplyCargoInstanceCapacity(e.Id.Value, cap);
                RefreshPanel(inspector);
            });

            clearButton.OnClick(() =>
            {
                IStaticEntity e = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (e == null) return;
                StoragePPManager.Instance?.ClearCargoInstanceCapacity(e.Id.Value);
                // The field is cleared without raising a change event.
                capField.SetValueWithoutNotify("");
                RefreshPanel(inspector);
            });

            // The poll re-reads the entity every 250 ms. Switching from entity 12 to 15 causes one
            // refresh, and a tick that still sees 15 does nothing.
            panel.RootElement.schedule.Execute(() =>
            {
                IStaticEntity e = s_entityProp?.GetValue(inspector) as IStaticEntity;
                int eid = e?.Id.Value ?? -1;
                if (eid != state.LastEntityId)
                {
                    state.LastEntityId = eid;
                    RefreshPanel(inspector);
                }
            }).Every(250);
        }

        /// <summary>
        /// Sets the label text, colour and field from the stored override: red with an empty field
        /// when there is no entity or no override, and green showing the value when one is stored.
        /// </summary>
        private static void RefreshPanel(object inspector)
        {
            if (!s_states.TryGetValue(inspector, out InspectorState state)) return;
            IStaticEntity e = s_entityProp?.GetValue(inspector) as IStaticEntity;
            if (e == null)
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new ColorRgba(230, 80, 80, 255));
                return;
            }
            // This is null when the manager instance is missing as well as when no override is
            // stored for the id.
            int? cap = StoragePPManager.Instance?.GetCargoInstanceCapacity(e.Id.Value);
            if (cap != null)
            {
                state.StatusLabel.Value(Loc(ModTranslation.GetFmt("Override active: {0}", cap.Value)));
                state.StatusLabel.Color(new ColorRgba(80, 230, 80, 255));
                // Shows the stored value in the field, so after Set it reflects what was actually
                // kept.
                state.CapField?.SetValueWithoutNotify(cap.Value.ToString());
            }
            else
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new ColorRgba(230, 80, 80, 255));
                state.CapField?.SetValueWithoutNotify("");
            }
        }

        /// <summary>
        /// Per-inspector controls that the weak table holds, along with the last entity id the poll
        /// has seen.
        /// </summary>
        private class InspectorState
        {
            public TextField CapField;
            public Label StatusLabel;
            public PanelWithHeader Panel;
            public int LastEntityId;
        }
    }
}
