/*
 * Injects a collapsible "Custom Capacity" panel into the thermal storage inspector and lets the
 * player store or clear a capacity for one building through StoragePPManager. TryApply finds the
 * inspector type, its Entity property and AddPanelWithHeader by reflection. It then postfixes the
 * inspector's first constructor to build the panel, the first OnActivated along the base chain to
 * refresh it, and the storage's assignProductInternal to re-apply the stored value. Each
 * inspector's controls live in s_states. The button handlers and RefreshPanel read the inspector's
 * entity at the moment they run, so one panel follows whichever building the inspector currently
 * shows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = UnityEngine.UIElements.TextField;

namespace StoragePP
{
    /// <summary>
    /// Per-instance thermal storage capacity override.
    ///
    /// Player opens a thermal storage, types a number into the panel we inject
    /// into the ThermalStorageInspector, hits Set, and the capacity override is
    /// stored for that specific building instance. The override is re-applied
    /// after ThermalStorage.assignProductInternal runs.
    /// </summary>
    public static class ThermalStorageInstancePatch
    {
        /// <summary>
        /// Keyed by inspector object, so each inspector instance holds at most one injected panel.
        /// An entry goes with its inspector, so a dropped inspector is not kept alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState> s_states = new System.Runtime.CompilerServices.ConditionalWeakTable<object, InspectorState>();
        /// <summary>
        /// Set by TryApply together with s_entityProp; the constructor postfix is registered only
        /// when both are non-null, so AddCapacityPanel invokes this directly.
        /// </summary>
        private static MethodInfo s_addPanelMethod;
        private static PropertyInfo s_entityProp;
        /// <summary>
        /// The exact inspector type found by TryApply; CtorPostfix compares against it so
        /// subclasses do not get a panel.
        /// </summary>
        private static Type s_inspectorType;

        /// <summary>
        /// Controls created once per inspector by AddCapacityPanel and found again by RefreshPanel
        /// through s_states.
        /// </summary>
        private class InspectorState
        {
            public TextField CapField;
            public Label StatusLabel;
            public PanelWithHeader Panel;
        }

        /// <summary>Stop UIToolkit KeyDown/KeyUp propagation while typing in this field so host keyboard handlers cannot swallow keystrokes.</summary>
        private static void StopKeyDown(KeyDownEvent evt) { evt.StopPropagation(); }
        private static void StopKeyUp(KeyUpEvent evt) { evt.StopPropagation(); }

        /// <summary>
        /// The inspector patches and the assignProductInternal patch are independent. If the
        /// inspector type or its members are missing, or patching them throws, the capacity
        /// re-apply patch is still attempted, and the reverse also holds.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            var asm = typeof(PanelWithHeader).Assembly;

            // Find ThermalStorageInspector type.
            Type inspectorType = null;
            // Matches by simple name within the assembly that holds PanelWithHeader and takes the
            // first non-abstract match.
            foreach (var t in asm.GetTypes())
            {
                if (t.Name == "ThermalStorageInspector" && !t.IsAbstract) { inspectorType = t; break; }
            }

            if (inspectorType != null)
            {
                s_inspectorType = inspectorType;
                // Entity may be non-public; it is read later to get the building the inspector
                // currently shows.
                s_entityProp = inspectorType.GetProperty("Entity", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                // AddPanelWithHeader may be inherited, so walk the base types.
                MethodInfo addPanel = null;
                // The walk ends at the first type where a method taking exactly one UiComponent[]
                // argument resolves.
                for (var t = inspectorType; t != null && addPanel == null; t = t.BaseType)
                    addPanel = t.GetMethod("AddPanelWithHeader",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new[] { typeof(UiComponent[]) }, null);
                s_addPanelMethod = addPanel;

                // Without both members no inspector patch is installed, so no panel is ever
                // created.
                if (s_entityProp != null && s_addPanelMethod != null)
                {
                    // Postfix on the inspector's first constructor.
                    var ctors = inspectorType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (ctors.Length > 0)
                    {
                        try
                        {
                            // The postfix runs after the constructor body, so the inspector is
                            // already initialised when AddPanelWithHeader is invoked on it.
                            harmony.Patch(ctors[0], postfix: new HarmonyMethod(typeof(ThermalStorageInstancePatch), nameof(CtorPostfix)));
                            // Patch the first declared OnActivated found along the BaseType chain.
                            var allDeclared = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
                            // DeclaredOnly limits each lookup to that single type, so the most
                            // derived declaration is the one patched and the walk stops there.
                            // This refreshes the status label whenever the inspector is activated.
                            for (var t = inspectorType; t != null; t = t.BaseType)
                            {
                                var declared = t.GetMethod("OnActivated", allDeclared);
                                if (declared == null) continue;
                                harmony.Patch(declared, postfix: new HarmonyMethod(typeof(ThermalStorageInstancePatch), nameof(EntityChangedPostfix)));
                                break;
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Patch ThermalStorage.AssignProductInternal to re-apply after the product context installs.
            Type thermalStorageType = StorageReflection.GetTypeOrWarn(
                "Mafi.Base.Prototypes.Buildings.ThermalStorages.ThermalStorage",
                "Storage++ thermal storage capacity");
            if (thermalStorageType != null)
            {
                // If this private method is absent, the capacity override is not re-applied after
                // a product is assigned.
                var assignProductInternal = thermalStorageType.GetMethod("assignProductInternal",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (assignProductInternal != null)
                {
                    try
                    {
                        harmony.Patch(assignProductInternal,
                            postfix: new HarmonyMethod(typeof(ThermalStorageInstancePatch), nameof(AssignProductInternal_Postfix)));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// __instance is the thermal storage itself, passed to the manager as an untyped object; no
        /// manager instance means nothing happens.
        /// </summary>
        public static void AssignProductInternal_Postfix(object __instance)
        {
            try { StoragePPManager.Instance?.ReapplyThermalOverride(__instance); }
            catch (Exception) { }
        }

        public static void CtorPostfix(object __instance)
        {
            // A derived inspector chaining to this constructor would also trigger the postfix;
            // only the exact type gets a panel. The lookup stops a second panel if the postfix
            // fires twice for one instance.
            if (__instance.GetType() != s_inspectorType) return;
            if (s_states.TryGetValue(__instance, out _)) return;
            try { AddCapacityPanel(__instance); }
            catch (Exception) { }
        }

        public static void EntityChangedPostfix(object __instance)
        {
            try { RefreshPanel(__instance); }
            catch (Exception) { }
        }

        /// <summary>
        /// Wraps an already translated string so it can be used where LocStrFormatted is required.
        /// The key is "SPP_THERM_" plus the translation's hash code in uppercase hex; for example,
        /// a hash of -1 gives "SPP_THERM_FFFFFFFF".
        /// </summary>
        private static Mafi.Localization.LocStrFormatted Loc(string text)
        {
            var translated = ModTranslation.Get(text);
            return Mafi.Localization.LocalizationManager.CreateAlreadyLocalizedStr("SPP_THERM_" + translated.GetHashCode().ToString("X"), translated).AsFormatted;
        }

        private static void AddCapacityPanel(object inspector)
        {
            // The panel starts in the red "No override set" state; RefreshPanel turns it green
            // when an override exists.
            var statusLabel = new Label(Loc("No override set"));
            statusLabel.Color(new Mafi.ColorRgba(230, 80, 80));
            var setButton = new ButtonText(Loc("Set"));
            var resetButton = new ButtonText(Loc("Reset"));

            // A 6-pixel gap separates the two buttons.
            var buttonRow = new Row(new Mafi.Px(6f));
            buttonRow.Add(setButton);
            buttonRow.Add(resetButton);
            // FlexStart keeps the row from stretching to the panel's width.
            buttonRow.RootElement.style.alignSelf = Align.FlexStart;

            foreach (var btn in new UiComponent[] { setButton, resetButton })
            {
                // Auto width and no flex growth make each button size to its text instead of
                // filling the row.
                btn.RootElement.style.width = new StyleLength(StyleKeyword.Auto);
                btn.RootElement.style.flexGrow = 0f;
            }

            // The label and button row become the panel's content; the result is cast so its title
            // and collapsed state can be set.
            var panel = (PanelWithHeader)s_addPanelMethod.Invoke(inspector,
                new object[] { new UiComponent[] { statusLabel, buttonRow } });
            panel.Title(Loc("Custom Capacity"));

            // A plain UIToolkit TextField rather than a library component, so it is styled by hand
            // and inserted straight into the visual tree.
            var capField = new TextField();
            capField.style.marginTop = 6;
            capField.style.marginLeft = 2;
            capField.style.marginRight = 2;
            capField.style.marginBottom = 6;
            capField.style.paddingTop = 4;
            capField.style.paddingLeft = 6;
            capField.style.fontSize = 14;
            capField.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0.5f));
            capField.style.borderTopWidth = 1;
            capField.style.borderBottomWidth = 1;
            capField.style.borderLeftWidth = 1;
            capField.style.borderRightWidth = 1;
            capField.style.borderTopColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderBottomColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderLeftColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.style.borderRightColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f, 0.6f));
            capField.textEdition.placeholder = ModTranslation.Get("Enter capacity...");
            capField.RegisterCallback<KeyDownEvent>(StopKeyDown);
            capField.RegisterCallback<KeyUpEvent>(StopKeyUp);

            // Put the input field at the top of the panel content.
            var panelRoot = statusLabel.RootElement.parent;
            panelRoot.Insert(0, capField);

            panel.Collapsed(true);

            var state = new InspectorState { CapField = capField, StatusLabel = statusLabel, Panel = panel };
            // Registering the state makes later CtorPostfix calls for this inspector return early
            // and lets RefreshPanel find these controls.
            s_states.AddOrUpdate(inspector, state);

            // The entity is read at click time, so the value goes to whichever building is shown
            // then. Input that is not a positive int, such as "", "0", "-5" or "1.5", is ignored
            // with no status change. "500" stores 500 under that entity's Id.
            setButton.OnClick(() =>
            {
                var entity = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (entity == null) return;
                if (!int.TryParse(capField.value, out int val) || val <= 0) return;
                StoragePPManager.Instance?.ApplyThermalInstanceCapacity(entity.Id.Value, val);
                RefreshPanel(inspector);
            });

            resetButton.OnClick(() =>
            {
                var entity = s_entityProp?.GetValue(inspector) as IStaticEntity;
                if (entity == null) return;
                StoragePPManager.Instance?.ClearThermalInstanceCapacity(entity.Id.Value);
                // Empties the field without raising change events.
                capField.SetValueWithoutNotify("");
                RefreshPanel(inspector);
            });
        }

        /// <summary>
        /// Called from the OnActivated postfix and from both buttons; inspectors without an
        /// injected panel are skipped.
        /// </summary>
        private static void RefreshPanel(object inspector)
        {
            if (!s_states.TryGetValue(inspector, out var state)) return;

            var entity = s_entityProp?.GetValue(inspector) as IStaticEntity;
            // With no entity shown, the label falls back to the red default.
            if (entity == null)
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new Mafi.ColorRgba(230, 80, 80));
                return;
            }

            var mgr = StoragePPManager.Instance;
            // The result is null both when there is no manager and when no override is stored, and
            // both cases show "No override set".
            int? inst = mgr?.GetThermalInstanceCapacity(entity.Id.Value);

            if (inst.HasValue)
            {
                // For a stored 500, the translated "Override active: {0}" pattern is filled with
                // 500 and then wrapped by Loc.
                state.StatusLabel.Value(Loc(ModTranslation.GetFmt("Override active: {0}", inst.Value)));
                state.StatusLabel.Color(new Mafi.ColorRgba(80, 230, 80));
            }
            else
            {
                state.StatusLabel.Value(Loc("No override set"));
                state.StatusLabel.Color(new Mafi.ColorRgba(230, 80, 80));
            }
        }
    }
}
