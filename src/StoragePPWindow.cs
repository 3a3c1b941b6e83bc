using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Prototypes;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Factory.Machines;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Column = Mafi.Unity.UiToolkit.Library.Column;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Slider = Mafi.Unity.UiToolkit.Library.Slider;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;

namespace StoragePP;

/// <summary>
/// Settings window with six tabs in constructor order (Ground, Trains, Ship, Shipyard, Throughput,
/// Machine Storage) and one status-and-buttons row below them that all tabs share.
/// OnResetAllClicked relies on that tab order.
/// </summary>
public class StoragePPWindow : Column
{
    private readonly StoragePPManager _manager;

    private StatusMessageTimer _statusTimer;
    private Label _statusLabel;

    // Filter search fields and container widgets, one trio per tab group.
    private TextField _groundSearchField;
    private TextField _trainsSearchField;
    private TextField _shipSearchField;
    private Column _groundListContainer;
    private Column _trainsListContainer;
    private Column _shipListContainer;

    private string _groundFilter = "";
    private string _trainsFilter = "";
    private string _shipFilter = "";

    // Per-entry TextFields and captured new-capacity values.
    private Dictionary<string, TextField> _capacityFields = new Dictionary<string, TextField>();
    /// <summary>
    /// Keyed by RowKey. This data outlives row rebuilds, so search changes don't lose typed text.
    /// It is emptied only by Apply All, Reset All or a row's Reset.
    /// </summary>
    private Dictionary<string, string> _capacityValues = new Dictionary<string, string>();

    // Per-entry "Current:" labels so the row's live value can
    // be refreshed without a full rebuild.
    private Dictionary<string, Label> _currentCapLabels = new Dictionary<string, Label>();

    // ── Throughput tab widgets ────────────────────────────────
    private TabContainer _tabContainer;
    private TextField _throughputSearchField;
    private Column _throughputListContainer;
    /// <summary>
    /// The throughput dictionaries are keyed by ProtoObj, not RowKey. This works because Ore
    /// Sorters, the only entries with two rows per proto, are not listed on that tab.
    /// </summary>
    private Dictionary<object, Label> _currentTpLabels = new Dictionary<object, Label>();
    private Dictionary<object, string> _throughputValues = new Dictionary<object, string>();
    private Dictionary<object, TextField> _throughputFields = new Dictionary<object, TextField>();

    // ── Shipyard tab widgets ────────────────────────────────
    private Label _shipyardCapLabel;
    private TextField _shipyardCapField;
    private ButtonText _shipyardSetButton;
    private Label _shipyardNoteLabel;
    private string _shipyardCapInput = "";

    public StoragePPWindow(StoragePPManager manager)
        : base(null, null)
    {
        _manager = manager;

        _tabContainer = new TabContainer();
        _tabContainer.Width(new Px(TabWidth()));
        // Keeps the tab width in step with Overlord's window width.
        CyleRio.Overlord.OverlordResize.RegisterResizeHandler("Storage++", ApplyOverlordSize);

        // Each tab fills the window's full width (FillWidth).
        TabCompat.AddTab(_tabContainer, Loc("Storage Ground"), FillWidth(BuildGroundContent()), true, true);
        TabCompat.AddTab(_tabContainer, Loc("Storage Trains"), FillWidth(BuildTrainsContent()), false, true);
        TabCompat.AddTab(_tabContainer, Loc("Storage Ship"), FillWidth(BuildShipContent()), false, true);

        // Shipyard tab.
        TabCompat.AddTab(_tabContainer, Loc("Shipyard"), FillWidth(BuildShipyardContent()), false, true);

        TabCompat.AddTab(_tabContainer, Loc("Throughput"), FillWidth(BuildThroughputContent()), false, true);

        // Machine Storage tab.
        TabCompat.AddTab(_tabContainer, Loc("Machine Storage"), FillWidth(BuildMachineStorageContent()), false, true);

        Add(_tabContainer);

        // Status + buttons row — shared across every tab, lives outside the
        // per-tab containers so it stays visible everywhere.
        _statusLabel = new Label(Loc("Enter new capacity values and click Apply."));
        _statusLabel.Color(COLOR_NOTE);
        _statusTimer = new StatusMessageTimer(_statusLabel, RestoreStatusHint, true);

        var buttonsRow = new Row(GAP);
        buttonsRow.AlignItemsCenter();

        buttonsRow.Add(new ButtonText(Button.Primary, Loc("Apply All Changes"), OnApplyAllClicked)
            .Tooltip(Loc("Applies every new capacity and throughput value you've typed in, across all tabs, at once.")));

        buttonsRow.Add(new ButtonText(Button.General, Loc("Reset All"), OnResetAllClicked)
            .Tooltip(Loc("Resets every storage type on the tab you're currently viewing back to its default value.")));

        buttonsRow.Add(new ButtonText(Button.General, Loc("Close"), () => manager.ToggleWindow()));

        buttonsRow.Add(_statusLabel.MarginLeft(new Px(12)));

        Add(buttonsRow);

        // Build initial lists.
        RebuildAllStorageLists();
        RebuildThroughputList();

        RefreshShipyardDisplay();
    }


    // ====================================================================
    //  Tab sizing (Overlord)
    // ====================================================================

    /// <summary>Tab width in px; stretches with the Overlord window width so it always fills the panel.</summary>
    private static int TabWidth()
    {
        // Base width of 1320px plus whatever Overlord adds. With ExtraWidth 200, for example, the
        // tabs are 1520px wide.
        return 1320 + CyleRio.Overlord.OverlordResize.ExtraWidth;
    }

    /// <summary>Re-applies the tab width when the Overlord window is resized.</summary>
    private void ApplyOverlordSize()
    {
        _tabContainer.Width(new Px(TabWidth()));
    }

    /// <summary>Gives a flex item its flexGrow share and lets it shrink,
    /// so no row scrolls sideways. The rows fill whatever width the
    /// window actually is.</summary>
    private static void GrowShare(UiComponent component, float share)
    {
        component.RootElement.style.flexGrow = share;
        component.RootElement.style.flexShrink = 1f;
        // Without minWidth 0, a flex item won't shrink below its content width, and the row would
        // overflow sideways.
        component.RootElement.style.minWidth = new StyleLength(0f);
    }

    /// <summary>Makes a tab's content fill the window's full width.</summary>
    private static Column FillWidth(Column c)
    {
        c.RootElement.style.width = new StyleLength(Length.Percent(100f));
        return c;
    }

    // ====================================================================
    //  Tab content builders
    // ====================================================================

    // ── Ground tab ────────────────────────────────────────────

    private Column BuildGroundContent()
    {
        var container = new Column(OPTIONS_GAP);
        container.AlignItemsStretch();

        _groundSearchField = new TextField();
        _groundSearchField.Placeholder(Loc("Search storages..."));
        _groundSearchField.AddClearButton();
        _groundSearchField.OnValueChanged(value =>
        {
            _groundFilter = value?.Trim() ?? "";
            RebuildAllStorageLists();
        }, false);
        container.Add(_groundSearchField);

        _groundListContainer = new Column(GAP_SMALL);
        _groundListContainer.AlignItemsStretch();
        container.Add(_groundListContainer);

        return container;
    }

    // ── Trains tab ────────────────────────────────────────────

    private Column BuildTrainsContent()
    {
        var container = new Column(OPTIONS_GAP);
        container.AlignItemsStretch();

        _trainsSearchField = new TextField();
        _trainsSearchField.Placeholder(Loc("Search storages..."));
        _trainsSearchField.AddClearButton();
        _trainsSearchField.OnValueChanged(value =>
        {
            _trainsFilter = value?.Trim() ?? "";
            RebuildAllStorageLists();
        }, false);
        container.Add(_trainsSearchField);

        _trainsListContainer = new Column(GAP_SMALL);
        _trainsListContainer.AlignItemsStretch();
        container.Add(_trainsListContainer);

        return container;
    }

    // ── Ship tab ──────────────────────────────────────────────

    private Column BuildShipContent()
    {
        var container = new Column(OPTIONS_GAP);
        container.AlignItemsStretch();

        _shipSearchField = new TextField();
        _shipSearchField.Placeholder(Loc("Search storages..."));
        _shipSearchField.AddClearButton();
        _shipSearchField.OnValueChanged(value =>
        {
            _shipFilter = value?.Trim() ?? "";
            RebuildAllStorageLists();
        }, false);
        container.Add(_shipSearchField);

        _shipListContainer = new Column(GAP_SMALL);
        _shipListContainer.AlignItemsStretch();
        container.Add(_shipListContainer);

        return container;
    }

    // ====================================================================
    //  Shipyard tab builder
    // ====================================================================

    /// <summary>Shipyard tab: free shipyard capacity setting with full-width UI,
    /// Apply button, current-capacity display, and a note when Cheat++ owns the value.</summary>
    private Column BuildShipyardContent()
    {
        var container = new Column(GAP);
        container.AlignItemsStretch();

        // Header.
        var title = new Title(Loc("Shipyard Capacity"));
        title.Tooltip(Loc("Set the maximum amount of items the shipyard can store."));
        container.Add(title);

        // Current capacity display row.
        var currentRow = new Row(GAP);
        currentRow.AlignItemsCenter();

        // Shows 0 until RefreshShipyardDisplay runs at the end of the constructor.
        _shipyardCapLabel = new Label(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { 0 })));
        _shipyardCapLabel.Color(COLOR_NOTE);
        currentRow.Add(_shipyardCapLabel);

        _shipyardCapField = new TextField();
        _shipyardCapField.Placeholder(Loc("New capacity..."));
        ApplyIntegersOnly(_shipyardCapField);
        _shipyardCapField.OnValueChanged(val => { _shipyardCapInput = val?.Trim() ?? ""; }, false);
        currentRow.Add(_shipyardCapField.MarginLeft(new Px(15)).MaxWidth(new Px(130)));

        _shipyardSetButton = new ButtonText(Button.General, Loc("Set Capacity"), OnSetShipyardCapacity);
        // MarginLeft(Px.Auto) = "push me to the right", real flex spacer.
        currentRow.Add(_shipyardSetButton.MarginLeft(Px.Auto));

        container.Add(currentRow);

        // Note label (empty unless Cheat++ owns the value).
        _shipyardNoteLabel = new Label(Loc(""));
        _shipyardNoteLabel.Color(COLOR_ERROR);
        container.Add(_shipyardNoteLabel);

        return container;
    }

    private void OnSetShipyardCapacity()
    {
        // If Cheat++ holds the value, do nothing.
        if (_manager.ShipyardCapacityOwnedByCheatPP)
            return;

        // Rejects empty text, non-numbers, zero, negatives and values beyond int range. The typed
        // text is kept in the field.
        if (!int.TryParse(_shipyardCapInput, out int newCap) || newCap < 1)
        {
            _statusLabel.Value(Loc("Invalid capacity value. Must be a positive number."));
            _statusLabel.Color(COLOR_ERROR);
            return;
        }

        _manager.SetShipyardCapacity(newCap);

        _statusLabel.Value(Loc(_manager.LastStatus));
        _statusLabel.Color(COLOR_NOTE);

        RefreshShipyardDisplay();
    }

    /// <summary>Updates the shipyard capacity label + enables/disables the
    /// input based on whether Cheat++ holds that value.</summary>
    private void RefreshShipyardDisplay()
    {
        // Guards against this being called before BuildShipyardContent has created the shipyard
        // widgets.
        if (_shipyardCapLabel == null) return;

        _shipyardCapLabel.Value(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { _manager.GetShipyardCapacity() })));

        bool ownedByCheatPP = _manager.ShipyardCapacityOwnedByCheatPP;

        // The field and the button are both disabled, so the user cannot type into or submit a
        // value that Cheat++ controls.
        _shipyardCapField.RootElement.SetEnabled(!ownedByCheatPP);
        _shipyardSetButton.RootElement.SetEnabled(!ownedByCheatPP);

        _shipyardNoteLabel.Value(Loc(ownedByCheatPP
            ? "Cheat++ is loaded and controls Shipyard Capacity — change it from Cheat++'s Shipyard tab."
            : ""));
    }

    // ====================================================================
    //  Machine Storage tab builder
    // ====================================================================

    private Column BuildMachineStorageContent()
    {
        var container = new Column(GAP);
        container.AlignItemsStretch();

        var info = new Label(Loc("Increase the storage buffer of every machine — how much each machine can hold of its inputs and finished products. 0% keeps the normal game size."));
        info.Color(COLOR_NOTE);
        container.Add(info);

        var mSlider = MakeSlider("Machine Storage Bonus", 0f, 300f, StoragePPManager.MachineStorageBonusPct,
            pct => $"{pct.ToIntPercentRounded() * 3}%".AsLoc(), val =>
        {
            // The slider's float is rounded to a whole percent, for example 149.6 becomes 150. It
            // is saved before being applied.
            StoragePPManager.MachineStorageBonusPct = (int)System.Math.Round((double)val);
            _manager.SaveMachineStorage();
            _manager.ApplyMachineStorageToAll();
        }, "Extra storage added to every machine's input and output buffers. 0% = default game size; at 300% machines hold up to four times as much.");
        mSlider.Width(90.Percent());
        container.Add(mSlider);

        return container;
    }

    // ====================================================================
    //  Slider helper
    // ====================================================================

    private Slider MakeSlider(string label, float min, float max, float value,
        System.Func<Percent, LocStrFormatted> formatter, System.Action<float> onChange,
        string tooltip = null)
    {
        // A saved value outside the range is pulled to the nearest end, so the slider never starts
        // outside min–max.
        float clamped = Mathf.Clamp(value, min, max);
        var slider = new Slider()
            .Range(min, max)
            .Label(Loc(label))
            .LabelWidth(LABEL_WIDTH)
            .ValueFormatter(formatter);
        // The initial value is set before OnValueChanged is attached. Building the slider
        // therefore never runs onChange, which for Machine Storage saves and applies to every
        // machine.
        slider.Value(clamped, false);
        slider.OnValueChanged((_, newVal) => onChange(newVal));
        if (tooltip != null)
            slider.Tooltip(Loc(tooltip));
        return slider;
    }

    // ====================================================================
    //  Storage list rebuilding (per-tab filtered)
    // ====================================================================

    /// <summary>Rebuilds all three tab lists (Ground / Trains / Ship), each
    /// filtered by its own search field.</summary>
    private void RebuildAllStorageLists()
    {
        _groundListContainer?.Clear();
        _trainsListContainer?.Clear();
        _shipListContainer?.Clear();

        // Typed values are kept: a search rebuilds the rows, and each shows its value again.
        _currentCapLabels.Clear();
        _capacityFields.Clear();

        // Ground takes every entry that neither other tab claims, so each entry is listed on at
        // least one of the three tabs.
        BuildFamilyList(_groundListContainer, _groundFilter,
            e => !e.IsTrainStation && !e.IsTrainFuel && !e.IsCargoDepot && !e.IsCargoShip);
        BuildFamilyList(_trainsListContainer, _trainsFilter,
            e => e.IsTrainStation || e.IsTrainFuel);
        BuildFamilyList(_shipListContainer, _shipFilter,
            e => e.IsCargoDepot || e.IsCargoShip);
    }

    /// <summary>Adds one filtered, sub-categorised list of storage rows.</summary>
    private void BuildFamilyList(Column container, string filter, System.Func<StorageTypeEntry, bool> include)
    {
        if (container == null) return;

        // A heading is added only when SubCategory differs from the previous entry. Entries of one
        // sub-category must therefore be adjacent in AllStorageTypes, or the heading repeats. An
        // entry whose SubCategory is "" gets no heading.
        string currentSubCategory = "";
        foreach (var entry in _manager.AllStorageTypes)
        {
            if (!include(entry)) continue;

            // An empty filter shows every included entry. Otherwise the text must occur, ignoring
            // case, in the name or the sub-category.
            if (filter.Length > 0
                && entry.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0
                && entry.SubCategory.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            if (entry.SubCategory != currentSubCategory)
            {
                currentSubCategory = entry.SubCategory;
                // Cargo ship sub-categories are shown as they are. Every other sub-category "X" is
                // shown as "X Storages".
                container.Add(new Title(Loc(entry.IsCargoShip ? currentSubCategory : currentSubCategory + " Storages")));
            }

            container.Add(BuildCapacityRow(entry));
        }
    }

    /// <summary>Identity key for a storage row: the proto plus, for an Ore
    /// Sorter entry, which side it targets — the Sorter has two storage
    /// components sharing one proto but needing separate text fields/labels.</summary>
    private static string RowKey(StorageTypeEntry entry)
    {
        // For a proto with id "P", an Ore Sorter gives the keys "P|in" and "P|out". Any other
        // storage gives "P". Dictionaries that use this key hold one entry per row, not per proto.
        string baseKey = ((Proto)entry.ProtoObj).Id.Value;
        return entry.IsOreSorter ? baseKey + (entry.IsOreSorterOutput ? "|out" : "|in") : baseKey;
    }

    /// <summary>Builds a single storage row: icon + name + type + default +
    /// "Current:" + New capacity text + reset button.</summary>
    private Row BuildCapacityRow(StorageTypeEntry entry)
    {
        var row = new Row(GAP_SMALL);
        row.AlignItemsCenter();

        var icon = new Icon((IProtoWithIcon)entry.ProtoObj, true, true);
        icon.Height(new Px(28)).Width(new Px(28));
        row.Add(icon);

        var nameLabel = new Label(Loc(entry.Name));
        nameLabel.Color(COLOR_NOTE);
        nameLabel.Width(new Px(210));
        GrowShare(nameLabel, 3f);
        row.Add(nameLabel);

        // Sub-type tag for Ore Sorter's two internal storage levels
        // (Unsorted input / Sorted output). Empty for normal storages
        // so regular rows stay tidy.
        var typeLabel = new Label(entry.IsOreSorter
            ? Loc(entry.IsOreSorterOutput ? "Sorted" : "Unsorted")
            : Loc(""));
        typeLabel.Color(COLOR_HEADER);
        typeLabel.Width(new Px(70));
        GrowShare(typeLabel, 0.6f);
        row.Add(typeLabel);

        var defaultLabel = new Label(Loc(ModTranslation.GetFmt("Default: {0}", new object[] { entry.DefaultCapacity })));
        defaultLabel.Color(COLOR_HEADER);
        defaultLabel.Width(new Px(105));
        GrowShare(defaultLabel, 1f);
        row.Add(defaultLabel);

        // Key under Ore Sorter by which component this is (input step vs
        // output step), so input and output rows don't collide.
        string rowKey = RowKey(entry);

        var curLabel = new Label(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { GetCurrentCapacity(entry) })));
        curLabel.Color(COLOR_NOTE);
        curLabel.Width(new Px(115));
        GrowShare(curLabel, 1.1f);
        row.Add(curLabel);
        _currentCapLabels[rowKey] = curLabel;

        var textField = new TextField();
        textField.Placeholder(Loc("New..."));
        ApplyIntegersOnly(textField);
        // Eight digits allow at most 99999999, which always fits in an int, so TryParse fails only
        // on non-numeric text.
        textField.CharLimit(8);
        textField.Width(new Px(170));
        GrowShare(textField, 1.4f);
        // SetValueWithoutNotify puts back text typed before a rebuild without raising a change
        // event. The handler is attached only afterwards in any case.
        if (_capacityValues.TryGetValue(rowKey, out string typed) && textField.RootElement is UnityEngine.UIElements.TextField typedField)
            typedField.SetValueWithoutNotify(typed);
        textField.OnValueChanged(value =>
        {
            _capacityValues[rowKey] = value ?? "";
        }, false);
        _capacityFields[rowKey] = textField;
        row.Add(textField);

        // Flexible gap: its own flexGrow swallows whatever free width is
        // left over, so the Reset button lands flush with the right edge
        // of the row. The element is non-interactive so clicks still fall
        // through to anything behind it.
        var rowSlack = new UiComponent();
        rowSlack.RootElement.pickingMode = PickingMode.Ignore;
        GrowShare(rowSlack, 0.9f);
        row.Add(rowSlack);

        var storageCopy = entry;
        var resetBtn = new ButtonText(Button.General, Loc("Reset"), () =>
        {
            _manager.ResetSingleCapacity(storageCopy);
            _capacityValues.Remove(RowKey(storageCopy));
            // In Unity, setting value raises the change handler, which can store "" back under
            // this row key. Apply skips empty strings, so a reset row stays unapplied.
            if (textField.RootElement is UnityEngine.UIElements.TextField tf) tf.value = "";
            _statusLabel.Value(Loc(_manager.LastStatus));
            _statusLabel.Color(COLOR_NOTE);
            RefreshCapLabels();
        });
        resetBtn.Width(new Px(130));
        // The other row items shrink through GrowShare. Keeping this at 0 holds the Reset button
        // at its 130px.
        resetBtn.RootElement.style.flexShrink = 0;
        // Gap between the New-capacity field and the Reset button.
        resetBtn.MarginLeft(new Px(14));
        row.Add(resetBtn);

        return row;
    }

    // ====================================================================
    //  Throughput tab builder
    // ====================================================================

    private Column BuildThroughputContent()
    {
        var container = new Column(OPTIONS_GAP);
        container.AlignItemsStretch();

        var info = new Label(Loc(
            "Set the transfer rate (items or fluid per 60s) for each storage type and train station module."));
        info.Color(COLOR_HEADER);
        container.Add(info);

        _throughputSearchField = new TextField();
        _throughputSearchField.Placeholder(Loc("Search storages..."));
        _throughputSearchField.AddClearButton();
        _throughputSearchField.OnValueChanged(value =>
        {
            string filter = value?.Trim() ?? "";
            RebuildThroughputList(filter);
        }, false);
        container.Add(_throughputSearchField);

        _throughputListContainer = new Column(GAP_SMALL);
        _throughputListContainer.AlignItemsStretch();
        container.Add(_throughputListContainer);

        return container;
    }

    private void RebuildThroughputList(string filter = "")
    {
        // There is no null guard here, unlike BuildFamilyList. BuildThroughputContent must have
        // run first.
        _throughputListContainer.Clear();
        _currentTpLabels.Clear();
        _throughputFields.Clear();

        string currentCategory = "";

        foreach (var entry in _manager.AllStorageTypes)
        {
            // Thermal storages, Ore Sorters and cargo ships are left out here.
            if (entry.IsThermal || entry.IsOreSorter) continue;
            // Cargo ships are detected here by the Category string, not by IsCargoShip.
            if (entry.Category == "Cargo Ship") continue;

            if (filter.Length > 0
                && entry.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0
                && entry.Category.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0
                && entry.SubCategory.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // The same adjacency rule as the storage tabs applies here, grouped by Category.
            // Headings always get the " Storages" suffix.
            if (entry.Category != currentCategory)
            {
                currentCategory = entry.Category;
                _throughputListContainer.Add(new Title(Loc(currentCategory + " Storages")));
            }

            var row = new Row(GAP_SMALL);
            row.AlignItemsCenter();
            row.RootElement.style.width = new StyleLength(Length.Percent(100));

            // Icon
            var icon = new Icon((IProtoWithIcon)entry.ProtoObj, true, true);
            icon.Height(new Px(28)).Width(new Px(28));
            row.Add(icon);

            // Name
            var nameLabel = new Label(Loc(entry.Name));
            nameLabel.Color(COLOR_NOTE);
            nameLabel.Width(new Px(190));
            GrowShare(nameLabel, 3f);
            row.Add(nameLabel);

            // Default throughput
            int defaultTp = _manager.GetDefaultThroughputPer60(entry);
            var defaultLabel = new Label(Loc(ModTranslation.GetFmt("Default: {0}", new object[] { defaultTp.ToString() + "/60s" })));
            defaultLabel.Color(COLOR_HEADER);
            defaultLabel.Width(new Px(150));
            GrowShare(defaultLabel, 1f);
            row.Add(defaultLabel);

            // Current throughput (dynamic)
            int curTp = _manager.GetThroughputPer60(entry);
            var curLabel = new Label(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { curTp.ToString() + "/60s" })));
            curLabel.Color(COLOR_NOTE);
            curLabel.Width(new Px(150));
            GrowShare(curLabel, 1.1f);
            row.Add(curLabel);
            // Only rows that pass the current filter get a label here. RefreshDisplay and Apply
            // update only those rows.
            _currentTpLabels[entry.ProtoObj] = curLabel;

            // TextField for new throughput value
            var entryCopy = entry;
            var textField = new TextField();
            textField.Placeholder(Loc("New..."));
            ApplyIntegersOnly(textField);
            // Six digits allow at most 999999, which is later clamped to 30000.
            textField.CharLimit(6);
            textField.Width(new Px(170));
            GrowShare(textField, 1.4f);
            if (_throughputValues.TryGetValue(entryCopy.ProtoObj, out string typed) && textField.RootElement is UnityEngine.UIElements.TextField typedField)
                typedField.SetValueWithoutNotify(typed);
            textField.OnValueChanged(value =>
            {
                _throughputValues[entryCopy.ProtoObj] = value ?? "";
            }, false);
            _throughputFields[entryCopy.ProtoObj] = textField;
            row.Add(textField);

            // Flexible gap — same trick as the capacity rows: flexGrow
            // swallows the leftover width so the Reset button lands flush
            // at the row's right edge.
            var rowSlack = new UiComponent();
            rowSlack.RootElement.pickingMode = PickingMode.Ignore;
            GrowShare(rowSlack, 0.9f);
            row.Add(rowSlack);

            // Reset button for this row (flush right after flexible slack)
            var resetBtn = new ButtonText(Button.General, Loc("Reset"), () =>
            {
                int restored = _manager.ResetThroughputForEntry(entryCopy);
                curLabel.Value(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { restored.ToString() + "/60s" })));
                _throughputValues.Remove(entryCopy.ProtoObj);
                if (textField.RootElement is UnityEngine.UIElements.TextField tf) tf.value = "";
            });
            resetBtn.Width(new Px(130));
            resetBtn.RootElement.style.flexShrink = 0;
            // Gap between the New-throughput field and the Reset button.
            resetBtn.MarginLeft(new Px(14));
            row.Add(resetBtn);

            _throughputListContainer.Add(row);
        }
    }

    // ====================================================================
    //  Apply / Reset / Status
    // ====================================================================

    private void OnApplyAllClicked()
    {
        // Storage capacity changes (Ground/Trains/Ship tabs)
        var applyValues = new Dictionary<object, int>();
        // Ore Sorter entries are kept in a list instead of the dictionary because the input and
        // output sides share one ProtoObj. Keyed by proto, the second side would overwrite the
        // first.
        var oreSorterApplies = new List<(StorageTypeEntry Entry, int Capacity)>();
        foreach (var entry in _manager.AllStorageTypes)
        {
            // Only strings that parse as an int above zero count. Empty text, "0", "-5", letters
            // and values beyond int range are skipped without any message.
            if (_capacityValues.TryGetValue(RowKey(entry), out var valStr)
                && !string.IsNullOrEmpty(valStr)
                && int.TryParse(valStr, out int newCap)
                && newCap > 0)
            {
                if (entry.IsOreSorter)
                    oreSorterApplies.Add((entry, newCap));
                else
                    applyValues[entry.ProtoObj] = newCap;
            }
        }

        // Throughput changes (Throughput tab)
        var tpApplyValues = new Dictionary<object, int>();
        foreach (var kv in _throughputValues)
        {
            // Throughput is clamped to 100–30000 per 60s. For example 50 becomes 100, 50000
            // becomes 30000, and a negative value becomes 100.
            if (!string.IsNullOrEmpty(kv.Value) && int.TryParse(kv.Value, out int tp))
                tpApplyValues[kv.Key] = System.Math.Max(100, System.Math.Min(30000, tp));
        }

        // This message only appears when every tab had nothing usable. If at least one value was
        // valid, the invalid ones are dropped silently.
        if (applyValues.Count == 0 && oreSorterApplies.Count == 0 && tpApplyValues.Count == 0)
        {
            _statusLabel.Value(Loc("Nothing to apply. Enter new capacity values first."));
            _statusLabel.Color(COLOR_ERROR);
            return;
        }

        int tpChanged = 0;

        // Apply throughput first
        if (tpApplyValues.Count > 0)
        {
            foreach (var entry in _manager.AllStorageTypes)
            {
                if (tpApplyValues.TryGetValue(entry.ProtoObj, out int tp))
                {
                    _manager.ApplyThroughputForEntry(entry, tp);
                    if (_currentTpLabels.TryGetValue(entry.ProtoObj, out var curLabel))
                        curLabel.Value(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { tp.ToString() + "/60s" })));
                    tpChanged++;
                }
            }
            // Typed throughput is cleared even for keys that matched no entry in AllStorageTypes.
            // Such keys are also left out of tpChanged.
            _throughputValues.Clear();
            ClearThroughputFields();
        }

        // Apply Ore Sorter capacities.
        foreach (var (entry, capacity) in oreSorterApplies)
            _manager.ApplyOreSorterCapacity(entry.ProtoObj, entry.IsOreSorterOutput, capacity);

        // When any capacity was applied, the status shows the manager's LastStatus, and the
        // throughput count from this same click is not shown.
        if (applyValues.Count > 0 || oreSorterApplies.Count > 0)
        {
            if (applyValues.Count > 0)
                _manager.ApplyAll(applyValues);
            _statusLabel.Value(Loc(_manager.LastStatus));
            _capacityValues.Clear();
            ClearTextFields();
            RefreshCapLabels();
        }
        else
        {
            _statusLabel.Value(Loc(ModTranslation.GetFmt("Throughput set for {0} storage type(s)!", new object[] { tpChanged })));
        }

        // Success colour is set on every path that gets here, including the manager's own status
        // text.
        _statusLabel.Color(COLOR_SUCCESS);
    }

    private void OnResetAllClicked()
    {
        int activeTab = _tabContainer.ActiveTabIndex ?? 0;
        // The Shipyard tab (3) has no default to go back to, and the manager numbers the tabs
        // after it one lower.
        if (activeTab == 3)
        {
            _statusLabel.Value(Loc("Nothing to reset on this tab."));
            _statusLabel.Color(COLOR_NOTE);
            return;
        }
        // Window tabs 0–2 pass through unchanged, 4 (Throughput) becomes 3 and 5 (Machine Storage)
        // becomes 4. Adding, removing or reordering tabs in the constructor shifts these indices,
        // so this mapping must change with it.
        _manager.ResetTabToDefault(activeTab > 3 ? activeTab - 1 : activeTab);
        // Typed values are dropped on every tab, not only the active one, because the manager has
        // just changed the defaults that the "Current:" labels show.
        _capacityValues.Clear();
        ClearTextFields();
        _throughputValues.Clear();
        ClearThroughputFields();
        RefreshCapLabels();
        // The throughput rows are rebuilt with the text still in the search box, so a reset keeps
        // the user's filter.
        RebuildThroughputList((_throughputSearchField.RootElement as UnityEngine.UIElements.TextField)?.value?.Trim() ?? "");

        _statusLabel.Value(Loc(_manager.LastStatus));
        _statusLabel.Color(COLOR_NOTE);
    }

    private void ClearTextFields()
    {
        foreach (var kvp in _capacityFields)
        {
            // Clear via the underlying VisualElement's value.
            if (kvp.Value.RootElement is UnityEngine.UIElements.TextField tf)
                tf.value = "";
        }
    }

    private void ClearThroughputFields()
    {
        foreach (var kvp in _throughputFields)
        {
            // Clear via VisualElement value — see ClearTextFields above.
            if (kvp.Value.RootElement is UnityEngine.UIElements.TextField tf)
                tf.value = "";
        }
    }

    /// <summary>The value in force for a row: the type-wide override where one is set, else the
    /// game's default.</summary>
    private int GetCurrentCapacity(StorageTypeEntry entry)
    {
        if (entry.IsThermal)
        {
            int heat = _manager.GetThermalProtoHeatOverride();
            // A heat override of zero or below means none is set, so the entry's default is shown.
            return heat > 0 ? heat : entry.DefaultCapacity;
        }
        if (entry.IsCargoShip) return _manager.GetCargoShipCurrentCapacity(entry.ProtoObj);
        if (entry.IsTrainFuel) return _manager.GetFuelCurrentCapacity(entry.ProtoObj, entry.DefaultCapacity);
        FieldInfo field;
        if (entry.IsOreSorter)
        {
            if (!_manager.HasOreSorterCapacityOverride(((Proto)entry.ProtoObj).Id.Value)) return entry.DefaultCapacity;
            // The field is looked up by name at run time. If the proto type has no such field,
            // field is null and the default is shown.
            field = entry.ProtoObj.GetType().GetField(entry.IsOreSorterOutput ? "OutputBuffersCapacity" : "InputBufferCapacity");
        }
        else
            field = entry.IsTrainStation ? StoragePPManager.TrainStationCapacityProtoField : StoragePPManager.CargoCapacityProtoField;
        // A missing field, a null value or a value that is not a Quantity all fall back to
        // DefaultCapacity.
        return field?.GetValue(entry.ProtoObj) is Quantity q ? q.Value : entry.DefaultCapacity;
    }

    private void RefreshCapLabels()
    {
        foreach (var entry in _manager.AllStorageTypes)
        {
            // Rows hidden by a search filter have no label, so they are skipped. They are drawn
            // with fresh values on the next rebuild.
            if (_currentCapLabels.TryGetValue(RowKey(entry), out var lbl))
                lbl.Value(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { GetCurrentCapacity(entry) })));
        }
    }

    // ====================================================================
    //  Status messages (auto-restore)
    // ====================================================================

    /// <summary>Tick the status message timer.</summary>
    public void TickStatus(float deltaTime)
    {
        // The owner must call this every frame, or status messages never revert to the hint.
        _statusTimer.Tick(deltaTime);
    }

    /// <summary>Restores the placeholder hint text when a status message
    /// times out. Passed to the timer so it calls back here when it
    /// expires.</summary>
    private void RestoreStatusHint()
    {
        _statusLabel.Value(Loc("Enter new capacity values and click Apply."));
        _statusLabel.Color(COLOR_NOTE);
    }

    /// <summary>Refresh all "Current:" labels after external state changes
    /// (e.g. initial load).</summary>
    public void RefreshDisplay()
    {
        RefreshCapLabels();
        RefreshShipyardDisplay();
        foreach (var entry in _manager.AllStorageTypes)
        {
            if (_currentTpLabels.TryGetValue(entry.ProtoObj, out var tpLbl))
                tpLbl.Value(Loc(ModTranslation.GetFmt("Current: {0}", new object[] { _manager.GetThroughputPer60(entry).ToString() + "/60s" })));
        }
    }

    // ====================================================================
    //  Helper: integers-only TextField
    // ====================================================================

    /// <summary>Restricts a TextField to numeric input when the UI library
    /// offers such a method. Every value is parsed with int.TryParse
    /// regardless, so the method is resolved once via reflection, called
    /// if it exists and skipped if it doesn't.</summary>
    private static bool _integersOnlyResolved;
    private static System.Reflection.MethodInfo _integersOnlyMethod;

    private static void ApplyIntegersOnly(TextField field)
    {
        if (!_integersOnlyResolved)
        {
            // The flag is set before the lookup. A null result is also remembered, so the
            // reflection lookup happens at most once per process.
            _integersOnlyResolved = true;
            var tfType = typeof(TextField);
            // Prefer PositiveIntegersOnly, fall back to NumericOnly.
            _integersOnlyMethod = tfType.GetMethod("PositiveIntegersOnly", System.Type.EmptyTypes)
                                  ?? tfType.GetMethod("NumericOnly", System.Type.EmptyTypes);
        }
        _integersOnlyMethod?.Invoke(field, null);
    }

    // ====================================================================
    //  Colors
    // ====================================================================
    private static readonly ColorRgba COLOR_NOTE = new ColorRgba(255, 255, 255, 255); // #FFFFFF
    private static readonly ColorRgba COLOR_HEADER = new ColorRgba(255, 200, 80, 255);  // #FFC850
    private static readonly ColorRgba COLOR_SUCCESS = new ColorRgba(102, 217, 102, 255); // #66D966
    private static readonly ColorRgba COLOR_ERROR = new ColorRgba(255, 100, 100, 255);

    // ====================================================================
    //  LocStrFormatted helper
    // ====================================================================
    //
    // Translates `text` via ModTranslation and wraps the result as an
    // already-localized string, cached by a key derived from its hash.
    private static LocStrFormatted Loc(string text)
    {
        string resolved = ModTranslation.Get(text);
        // The key depends only on the hash of the translated text, so two texts with the same hash
        // share one cache entry.
        string key = "SPP_" + resolved.GetHashCode().ToString("X");
        if (s_locCache.TryGetValue(key, out var cached))
            return cached;
        var result = LocalizationManager.CreateAlreadyLocalizedStr(key, resolved).AsFormatted;
        s_locCache[key] = result;
        return result;
    }
    private static readonly Dictionary<string, LocStrFormatted> s_locCache = new Dictionary<string, LocStrFormatted>();

    // ====================================================================
    //  Layout constants
    // ====================================================================
    private static readonly Px GAP = new Px(6);
    private static readonly Px GAP_SMALL = new Px(3);
    private static readonly Px OPTIONS_GAP = PxExtensions.pt(2);
    private static readonly Percent LABEL_WIDTH = PercentExtensions.Percent(35);
}
