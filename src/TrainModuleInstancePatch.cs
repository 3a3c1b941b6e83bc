/*
 * Adds a "Custom Capacity" panel to train station inspector types found by name in the UI
 * assembly, using Harmony postfixes. TryApply finds each type's Entity property and
 * AddPanelWithHeader method, then patches its first constructor to build the panel and its nearest
 * OnActivated to refresh it. Each inspector's widgets live in a weak table. The Set and Reset
 * buttons send the entity id and the parsed capacity to StoragePPManager. A 250 ms poll refreshes
 * the panel whenever the inspected entity id changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Localization;
using Mafi.Core.Entities.Static;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = UnityEngine.UIElements.TextField;

namespace StoragePP
{
    public static class TrainModuleInstancePatch
    {
        /// <summary>
        /// Simple type names, matched against every type in the assembly that holds
        /// PanelWithHeader; a name with no match is skipped.
        /// </summary>
        private static readonly string[] InspectorTypeNames = new[]
        {
            "TrainStationModuleInspector",
            "TrainStationFuelInspector",
        };

        /// <summary>
        /// Types whose constructor patch succeeded; CtorPostfix compares the exact runtime type, so
        /// subclasses of these get no panel.
        /// </summary>
        private static readonly HashSet<Type> s_types = new HashSet<Type>();
        private static readonly Dictionary<Type, PropertyInfo> s_entityProps = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, MethodInfo> s_addPanelMethods = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// OnActivated methods already patched, so a base method shared by both inspectors gets
        /// only one postfix.
        /// </summary>
        private static readonly HashSet<MethodInfo> s_patchedActivated = new HashSet<MethodInfo>();

        /// <summary>
        /// LastEntityId starts at -1, the same value the poll uses for "no entity", so the first
        /// live entity always triggers a refresh.
        /// </summary>
        private class InspectorState
        {
            public TextField CapField;
            public Label StatusLabel;
            public PanelWithHeader Panel;
            public int LastEntityId;
        }

        /// <summary>
        /// Keyed by inspector instance, so one panel is built per inspector; an entry goes with its
        /// inspector, so a dropped inspector is not kept alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState> s_states = new System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState>();

        public static void TryApply(Harmony harmony)
        {
            // Dispose removes the patches, so a new instance must patch OnActivated again.
            s_patchedActivated.Clear();
            var asm = typeof(PanelWithHeader).Assembly;

            foreach (var name in InspectorTypeNames)
            {
                Type type = null;
                // Takes the first non-abstract type with this simple name; the namespace is not
                // checked.
                foreach (var t in asm.GetTypes())
                {
                    if (t.Name == name && !t.IsAbstract) { type = t; break; }
                }
                if (type == null) continue;

                var entityProp = type.GetProperty("Entity",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                MethodInfo addPanel = null;
                var t2 = type;
                // Walks up the base types because AddPanelWithHeader(UiComponent[]) may be
                // declared on an ancestor, and GetMethod does not return private members of base
                // classes.
                while (t2 != null && addPanel == null)
                {
                    addPanel = t2.GetMethod("AddPanelWithHeader",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        null, new[] { typeof(UiComponent[]) }, null);
                    t2 = t2.BaseType;
                }
                if (entityProp == null || addPanel == null) continue;

                // Only the first constructor is patched; an instance built through another
                // constructor gets no panel.
                var ctors = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (ctors.Length == 0) continue;
                try
                {
                    harmony.Patch(ctors[0], postfix: new HarmonyMethod(typeof(TrainModuleInstancePatch).GetMethod(nameof(CtorPostfix))));
                }
                catch (Exception) { continue; }

                s_types.Add(type);
                s_entityProps[type] = entityProp;
                s_addPanelMethods[type] = addPanel;

                // DeclaredOnly makes each level report only its own OnActivated, so walking from
                // the most derived type upward finds the nearest override first.
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                var ctx = new List<Type>();
                var tt = type;
                while (tt != null) { ctx.Add(tt); tt = tt.BaseType; }
                foreach (var baseT in ctx)
                {
                    var hm = baseT.GetMethod("OnActivated", flags);
                    if (hm == null) continue;
                    // If another inspector already patched this same method, the walk stops here.
                    // For example, when both inspectors inherit one base OnActivated, the second
                    // type finds it in the set and adds no second postfix.
                    if (!s_patchedActivated.Add(hm)) break;
                    try
                    {
                        harmony.Patch(hm, postfix: new HarmonyMethod(typeof(TrainModuleInstancePatch).GetMethod(nameof(EntityChangedPostfix))));
                    }
                    catch (Exception) { }
                    // Only the nearest declaration is patched; a failed patch is ignored and still
                    // ends the walk.
                    break;
                }
            }
        }

        public static void CtorPostfix(object __instance)
        {
            if (!s_types.Contains(__instance.GetType())) return;
            // An inspector that already has state keeps its existing panel.
            if (s_states.TryGetValue(__instance, out _)) return;
            try { AddCapacityPanel(__instance); }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs after OnActivated; inspectors without recorded state return straight away inside
        /// RefreshPanel.
        /// </summary>
        public static void EntityChangedPostfix(object __instance)
        {
            try { RefreshPanel(__instance); }
            catch (Exception) { }
        }

        /// <summary>
        /// Wraps the translated text as an already-localized string whose key is the hex hash of
        /// that text, so the same text maps to the same key.
        /// </summary>
        private static LocStrFormatted Loc(string text)
        {
            var translated = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr("SPP_TRAIN_INST_" + translated.GetHashCode().ToString("X"), translated).AsFormatted;
        }

        private static IStaticEntity GetEntity(object inspector)
        {
            // Returns null when the type was not recorded or the property value is not an
            // IStaticEntity.
            if (!s_entityProps.TryGetValue(inspector.GetType(), out var prop) || prop == null) return null;
            return prop.GetValue(inspector) as IStaticEntity;
        }

        /// <summary>
        /// Keeps key presses in the text field from reaching the elements above it.
        /// </summary>
        private static void StopKeyDown(KeyDownEvent evt) => evt.StopPropagation();
        private static void StopKeyUp(KeyUpEvent evt) => evt.StopPropagation();

        private static void AddCapacityPanel(object inspector)
        {
            if (!s_addPanelMethods.TryGetValue(inspector.GetType(), out var addPanel) || addPanel == null) return;

            var statusLabel = new Label(Loc("No override set"));
            statusLabel.Color(new ColorRgba(230, 80, 80, 255));

            var btnSet = new ButtonText(Loc("Set"), null);
            var btnReset = new ButtonText(Loc("Reset"), null);
            // A 6 px gap separates the buttons. FlexStart together with auto width and no grow
            // keeps each button at its content size instead of stretching across the panel.
            var row = new Row(new Px(6f));
            row.Add(btnSet);
            row.Add(btnReset);
            row.RootElement.style.alignSelf = Align.FlexStart;
            foreach (var w in new UiComponent[] { btnSet, btnReset })
            {
                w.RootElement.style.width = new StyleLength(StyleKeyword.Auto);
                w.RootElement.style.flexGrow = 0f;
            }

            // The inspector's own method creates the panel with the status label and the button
            // row as its contents.
            var panel = (PanelWithHeader)addPanel.Invoke(inspector, new object[] { new UiComponent[] { statusLabel, row } });
            panel.Title(Loc("Custom Capacity"));

            var capField = new TextField();
            capField.style.marginTop = 6f;
            capField.style.marginLeft = 2f;
            capField.style.marginRight = 2f;
            capField.style.marginBottom = 6f;
            capField.style.paddingTop = 4f;
            capField.style.paddingLeft = 6f;
            capField.style.fontSize = 14f;
            capField.style.backgroundColor = new Color(0f, 0f, 0f, 0.5f);
            capField.style.borderTopWidth = 1f;
            capField.style.borderBottomWidth = 1f;
            capField.style.borderLeftWidth = 1f;
            capField.style.borderRightWidth = 1f;
            capField.style.borderTopColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
            capField.style.borderBottomColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
            capField.style.borderLeftColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
            capField.style.borderRightColor = new Color(0.8f, 0.8f, 0.8f, 0.6f);
            capField.textEdition.placeholder = ModTranslation.Get("Enter capacity...");
            capField.RegisterCallback<KeyDownEvent>((EventCallback<KeyDownEvent>)StopKeyDown);
            capField.RegisterCallback<KeyUpEvent>((EventCallback<KeyUpEvent>)StopKeyUp);

            // Places the text field as the first sibling of the status label, above it; the label
            // must already be attached to a parent by AddPanelWithHeader.
            statusLabel.RootElement.parent.Insert(0, capField);

            panel.Collapsed(true);

            var state = new InspectorState { CapField = capField, StatusLabel = statusLabel, Panel = panel, LastEntityId = -1 };
            // The panel is registered before the handlers and the poll run, since RefreshPanel
            // finds nothing without this entry.
            s_states.AddOrUpdate(inspector, state);

            btnSet.OnClick(() =>
            {
                var ent = GetEntity(inspector);
                if (ent == null) return;
                // Non-numeric, zero or negative input is ignored silently: "0" or "abc" do
                // nothing, while "500" applies 500. With no manager instance nothing is stored,
                // but the panel still refreshes.
                if (!int.TryParse(capField.value, out var cap) || cap <= 0) return;
                StoragePPManager.Instance?.ApplyTrainInstanceCapacity(ent.Id.Value, cap);
                RefreshPanel(inspector);
            }, false);

            btnReset.OnClick(() =>
            {
                var ent = GetEntity(inspector);
                if (ent == null) return;
                StoragePPManager.Instance?.ClearTrainInstanceCapacity(ent.Id.Value);
                capField.SetValueWithoutNotify("");
                RefreshPanel(inspector);
            }, false);

            // Every 250 ms the inspected entity's id is compared with the last one seen. Moving
            // from station 12 to station 15, or to no entity (-1), triggers a refresh. An override
            // changed elsewhere for the same id shows up only on the next OnActivated or button
            // press.
            panel.RootElement.schedule.Execute(() =>
            {
                var ent = GetEntity(inspector);
                var id = ent?.Id.Value ?? -1;
                if (id != state.LastEntityId)
                {
                    state.LastEntityId = id;
                    RefreshPanel(inspector);
                }
            }).Every(250);
        }

        private static void RefreshPanel(object inspector)
        {
            if (!s_states.TryGetValue(inspector, out var state)) return;

            var entity = GetEntity(inspector);

            // The panel is hidden only for the TrainStationEmpty prototype; a null entity compares
            // as false here and stays visible.
            var isEmpty = entity?.Prototype?.Id.Value == "TrainStationEmpty";
            if (isEmpty)
            {
                state.Panel.RootElement.style.display = DisplayStyle.None;
                return;
            }
            // StyleKeyword.Null clears the inline display value, so the stylesheet's default
            // applies again.
            state.Panel.RootElement.style.display = StyleKeyword.Null;

            // With no entity the status is reset, but the text field keeps whatever it holds.
            if (entity == null)
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new ColorRgba(230, 80, 80, 255));
                return;
            }

            var id = entity.Id.Value;
            // Null when there is no manager instance, so that case shows as "no override".
            var instanceCap = StoragePPManager.Instance?.GetTrainInstanceCapacity(id);
            if (instanceCap.HasValue)
            {
                // For a stored 500 the label reads the translated "Override active: 500" in green
                // and the field is filled with "500".
                state.StatusLabel.Value(Loc(ModTranslation.GetFmt("Override active: {0}", instanceCap.Value)));
                state.StatusLabel.Color(new ColorRgba(80, 230, 80, 255));
                state.CapField?.SetValueWithoutNotify(instanceCap.Value.ToString());
            }
            else
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new ColorRgba(230, 80, 80, 255));
                state.CapField?.SetValueWithoutNotify("");
            }
        }
    }
}
