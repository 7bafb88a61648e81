/*
 * Handles the Gemming tab's choice of a target item and gem, and decides when a gemming run may
 * start. The selected item is stored only as an id and re-checked against the inventory on each
 * read, so a sold or locked item drops out. Gem counts and the user's limit are read from the
 * inventory and the limit editor each time rather than cached. `OpenGemming` lets other code jump
 * straight to this tab with an item and gem already chosen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow
{
    public InventoryItemSnapshot? SelectedGemItem
        => _gemItemId is { } id && _inventory.TryGetItem(id, out var item) && IsGemTarget(item) ? item : null;
    /// <summary>
    /// Busy both while a run is active and while it waits for a result.
    /// </summary>
    private bool GemBusy => _gemRun is { IsActive: true } or { IsAwaitingResult: true };
    /// <summary>
    /// A selected id of 0 means no gem is chosen.
    /// </summary>
    private ItemDefinition? SelectedGem => _gems.Selected != 0 ? _inventory.GetDefinition(_gems.Selected) : null;
    private int GemOwned => GemQuantity(_gems.Selected);
    /// <summary>
    /// `NumberStyles.None` accepts digits only: no sign, spaces or separators. Empty or overflowing
    /// text gives 0. The value is clamped to the gems owned, so "50" with 12 owned gives 12.
    /// </summary>
    private int GemLimit => int.TryParse(_gemLimitEditor.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var limit) ? Math.Clamp(limit, 0, GemOwned) : 0;
    private RectangleF GemItemSlot => R(0, 102, 48, 48);
    private RectangleF GemProgressBounds => R(14, 360, 592, 6);
    private RectangleF GemSpendSummaryBounds => R(0, 548, 400, 28);
    /// <summary>
    /// While a run exists, its plan's target is shown instead of the picker's.
    /// </summary>
    private int GemDisplayedTarget => _gemRun?.Plan.TargetUpgrades ?? _gemTarget.Selected;

    private void InitializeGemming(UiTextInputScope textInput)
    {
        _gemLimitEditor.SetText("0");
        _gemLimitInput = new UiTextBox(94, 30, _gemLimitEditor, _buttonStyle, false, textInput, 10, Invalidate, ClearGemResult);
        CreateGemStyles();
    }

    private void CreateGemStyles()
    {
        _gemHeadingStyle = _renderer.CreateTextStyle(_language.Locale, 17, Vortice.DirectWrite.TextAlignment.Leading, _language.ReadingDirection, fontFamily: "Georgia");
        _gemCountStyle = _renderer.CreateTextStyle(_language.Locale, 23, _language.FlowDirection == UiFlowDirection.LeftToRight ? Vortice.DirectWrite.TextAlignment.Leading : Vortice.DirectWrite.TextAlignment.Trailing, _language.ReadingDirection, fontFamily: "Segoe UI");
        _gemTargetStyle = _renderer.CreateTextStyle(_language.Locale, 13, Vortice.DirectWrite.TextAlignment.Center, _language.ReadingDirection, fontFamily: "Segoe UI");
    }

    /// <summary>
    /// Accepts only unlocked, standard-profile, non-stacking items whose type appears in
    /// `GemRules.Targets` for some shape from 2 to 14, with 7 excluded.
    /// </summary>
    private bool IsGemTarget(InventoryItemSnapshot item)
    {
        var definition = _inventory.GetDefinition(item.ItemDefinitionId);
        return !item.IsLocked && definition.Profile == ItemProfile.Standard && definition.StackSize == 1
            && Enumerable.Range(2, 13).Where(shape => shape != 7)
                .Any(shape => GemRules.Targets(shape).Contains(definition.Type));
    }

    /// <summary>
    /// Adds all stacks of the definition in long, then clamps to `int.MaxValue`.
    /// </summary>
    private int GemQuantity(long definitionId)
        => (int)Math.Min(int.MaxValue, _inventory.Items.Where(item => item.ItemDefinitionId == definitionId).Sum(item => (long)item.Amount));

    /// <summary>
    /// Refused while gemming or oiling is busy. It clears the cached revision, count, run and
    /// status and closes the picker before `RefreshGemming` rebuilds from the new item.
    /// </summary>
    private bool SelectGemItem(long itemId)
    {
        if (GemBusy || OilBusy || !_inventory.TryGetItem(itemId, out var item) || !IsGemTarget(item)) return false;
        _gemItemId = itemId;
        _gemInventoryRevision = -1;
        _gemCurrentCount = -1;
        _gemRun = null;
        _gemStatus = "";
        _pickerOpen = false;
        RefreshGemming();
        Invalidate();
        UiButtonFeedback.Play();
        return true;
    }

    /// <summary>
    /// Needs at least one of the gem and a valid target. `RefreshText` runs after the tab switch so
    /// the choose button shows the gem wording, and the window opens only if it is closed.
    /// </summary>
    public bool OpenGemming(long itemId, long gemDefinitionId)
    {
        if (_waiting || GemQuantity(gemDefinitionId) == 0 || !SelectGemItem(itemId)) return false;
        CancelInteraction();
        _tabs.Select(UpgradeTab.Gemming);
        _gems.SetSelected(gemDefinitionId);
        ResetGemLimit();
        RefreshText();
        RefreshGemming();
        if (!IsOpen) Toggle();
        return true;
    }

    /// <summary>
    /// Starting also needs a target above the item's current gem upgrades and a limit of at least
    /// 1.
    /// </summary>
    private bool CanStartGemming => !OilBusy && SelectedGemItem is { } item && !item.Progress.GemmingBlocked
        && SelectedGem is not null && _gemTarget.Selected > item.Progress.GemUpgrades && GemLimit > 0;
}
