/*
 * Draws and handles the item refine and weapon oil tabs of the upgrading window. In item refine,
 * slot 0 holds the main item and slots 1 and 2 hold copies, with optional ore and a chosen bonus,
 * and the start button stores a plan for review. In oils, the player picks an oil, a usage limit
 * and a target for the equipped weapon, and TakeOilReview hands out the pending plan. StartOils
 * checks that plan against the window state again and turns it into a run. TakeOilUseRequest then
 * hands out one item use at a time, and ApplyOilUseResult feeds each result back.
 */
using System.Drawing;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow
{
    private string ItemBonusName(ItemRefineType bonus)
    {
        // The four named arms are tested before the range arm, so only values from Fire upward map
        // to an element, offset so that Fire itself gives element 1 and the next value gives 2.
        // Any other value is named after the first stat BonusStats returns for it against an empty
        // Stats.
        return bonus switch
        {
            ItemRefineType.DC => "DC",
            ItemRefineType.SpellPower => "MC / SC",
            ItemRefineType.AC => "AC",
            ItemRefineType.MR => "MR",
            >= ItemRefineType.Fire => _language.ElementDisplayName((CombatElement)((byte)bonus - (byte)ItemRefineType.Fire + 1)),
            _ => _language.StatName(ItemRefineRules.BonusStats(bonus, new Stats())[0]),
        };
    }
    /// <summary>
    /// The definition's base stats decide which stats the bonus touches. The shown numbers are the
    /// combined totals of base, added and enhancement stats, so a total of 12 reads as "12 → 13",
    /// and several stats are joined with " · ".
    /// </summary>
    private string ItemBonusPreview(InventoryItemSnapshot primary, ItemRefineType bonus)
    {
        var definition = _inventory.GetDefinition(primary.ItemDefinitionId);
        var stats = Stats.Combine(definition.Stats, primary.AddedStats, primary.EnhancementStats);
        return string.Join(" · ", ItemRefineRules.BonusStats(bonus, definition.Stats).Select(stat => $"{_language.StatName(stat)} {stats[stat]} → {stats[stat] + 1}"));
    }
    private void ArrangeItemRefine()
    {
        _itemChange.Arrange(R(470f, 110f, 140f, 28f), _language.FlowDirection);
        _itemOre.Arrange(R(356f, 252f, 264f, 30f), _language.FlowDirection);
        _itemStart.Arrange(R(420f, 580f, 200f, 36f), _language.FlowDirection);
        // Choices flow in rows of four, 157 apart across and 36 apart down from 316. For example,
        // i = 5 lands in column 1 at x 157 and row 1 at y 352.
        for (var i = 0; i < _itemChoices.Length; i++) _itemChoices[i].Arrange(R(i % 4 * 157, 316f + (i / 4) * 36f, 148f, 30f), _language.FlowDirection);
    }
    private void DrawItemRefine(UiRasterizer renderer, InterfacePalette palette)
    {
        // While the weapon picker is open, it replaces the whole tab body.
        if (_pickerOpen) { DrawPicker(renderer, palette); return; }
        renderer.Text(_language.ItemRefineHeading, R(0, 38, 425, 25), _gemHeadingStyle, palette.Border);
        renderer.Text(_language.ItemRefineOnly, R(430, 40, 190, 22), _smallStyle, palette.MutedText);
        renderer.Text(_language.ItemRefineHint, R(0, 66, ContentWidth, Inset), _smallStyle, palette.MutedText);
        // Each of the three slots shows a rarity border when filled and a "+" placeholder when
        // empty.
        for (var slot = 0; slot < 3; slot++)
        {
            ItemPresentation.DrawCellBackground(renderer, ItemCell(slot), palette);
            if (RefineItem(slot) is { } item)
                ItemPresentation.DrawRarityBorder(renderer, ItemCell(slot), _inventory.GetDefinition(item.ItemDefinitionId).Rarity);
            else renderer.Text("+", ItemCell(slot), _buttonStyle, palette.MutedText);
        }
        renderer.Text(RefineItem(0) is { } main ? _inventory.GetDefinition(main.ItemDefinitionId).Name : _language.ItemRefineChoose, R(76, 102, 384, 25), _bodyStyle, palette.Text);
        renderer.Text(_language.ItemRefineKept, R(76, 128, 384, 22), _smallStyle, palette.MutedText);
        _itemChange.Draw(renderer, _buttonStyle, palette);
        renderer.Fill(R(0, 162, ContentWidth, 1), palette.FieldBorder);
        renderer.Text(_language.ItemRefineCopies, R(0, 172, 250, 22), _bodyStyle, palette.Text);
        // Only the copy slots are counted, because Skip(1) leaves out the main item in slot 0.
        renderer.Text($"{_itemRefineIds.Skip(1).Count(id => id is not null)} / 2", R(158, 210, 160, 28), _gemCountStyle, palette.Border);
        renderer.Text(_language.ItemRefineMatching, R(0, 252, 324, 34), _smallStyle, palette.MutedText);
        renderer.Text(_language.ItemRefineOre, R(356, 172, 264, 22), _bodyStyle, palette.Text);
        ItemPresentation.DrawCellBackground(renderer, ItemOreCell, palette);
        renderer.Text($"×{ItemOreCount:N0}", R(414, 206, 185, 24), _bodyStyle, palette.Text);
        // The ore toggle text is drawn muted when no ore is available to choose.
        _itemOre.Draw(renderer, _bodyStyle, palette with { Text = ItemOre is null ? palette.MutedText : palette.Text });
        renderer.Fill(R(0, 290, ContentWidth, 1), palette.FieldBorder);
        renderer.Text(_language.ItemRefineBonus, R(0, 294, ContentWidth, Inset), _smallStyle, palette.MutedText);
        foreach (var choice in _itemChoices)
            choice.Draw(renderer, _bodyStyle, palette);
        renderer.FillRounded(R(0, 458, ContentWidth, 52), 5, palette.Field);
        renderer.Text(_language.ItemRefinePreview, R(12, 462, 440, 16), _smallStyle, palette.MutedText);
        renderer.Text(RefineItem(0) is { } preview ? ItemBonusPreview(preview, _itemBonus) : "—", R(12, 480, 440, 28), _bodyStyle, palette.Text);
        renderer.Text(ItemRefineRules.Chance(_itemOre.IsChecked) + "%", R(470, 458, 138, 27), _gemCountStyle, palette.Border);
        renderer.Text(_language.ItemRefineChance, R(470, 485, 138, 18), _smallStyle, palette.MutedText);
        renderer.Fill(R(470, 505, 138, 4), palette.FieldBorder);
        // The chance bar scales the 138-unit track by the percentage, so a chance of 50 fills 69
        // units.
        renderer.Fill(R(470, 505, 138 * ItemRefineRules.Chance(_itemOre.IsChecked) / 100f, 4), palette.Border);
        var warning = new Vortice.Mathematics.Color4(.85f, .76f, .61f, 1);
        renderer.FillRounded(R(0, 516, ContentWidth, 56), 5, new(.157f, .133f, .09f, 1));
        renderer.OutlineRounded(R(0, 516, ContentWidth, 56), 5, new(.39f, .32f, .2f, 1), 1);
        // A non-empty status message replaces the risk heading and risk text in the warning box.
        renderer.Text(_status.Length == 0 ? _language.ItemRefineRiskHeading : _language.UpgradeItem, R(14, 520, 592, Inset), _bodyStyle, warning);
        renderer.Text(_status.Length == 0 ? _language.ItemRefineRisk : _status, R(14, 540, 592, 28), _smallStyle, warning);
        renderer.Text(_language.ItemRefineSpend(_itemOre.IsChecked), R(0, 580, 412, 24), _bodyStyle, palette.Text);
        renderer.Text(_language.ItemRefineFooter, R(0, 604, 412, 18), _smallStyle, palette.MutedText);
        _itemStart.Draw(renderer, _buttonStyle, palette);
    }
    private void DrawItemRefineIcons(GraphicsDevice graphics, UiViewport viewport)
    {
        if (_pickerOpen)
        {
            // Picker cells are indexed by their position among the visible weapons, not by
            // inventory order.
            var visible = 0; foreach (var item in VisibleWeapons()) DrawIcon(graphics, viewport, item, WeaponCell(visible++));
            return;
        }
        for (var i = 0; i < 3; i++) if (RefineItem(i) is { } item) DrawIcon(graphics, viewport, item, ItemCell(i));
        if (ItemOreDefinition is { } ore) DrawDefinitionIcon(graphics, viewport, ore, ItemOreCell);
    }
    private ItemTooltipItem? ItemRefineHovered(PointF point)
    {
        for (var i = 0; i < 3; i++) if (ItemCell(i).Contains(point) && RefineItem(i) is { } item) return new(item.Id, _inventory.GetDefinition(item.ItemDefinitionId), item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, Progress: item.Progress);
        // The ore tooltip uses id 0. The ore count is clamped to int.MaxValue before the cast, so
        // a larger count never wraps around.
        if (ItemOreCell.Contains(point) && ItemOreDefinition is { } ore) return new(0, ore, (int)Math.Min(int.MaxValue, ItemOreCount), 0, new(), new());
        return null;
    }
    private void ClickItemRefine(PointF point)
    {
        // Any click clears a pending review, so a plan exists only right after a click on the
        // enabled start button.
        _itemReview = null;
        if (_itemStart.Contains(point) && _itemStart.IsEnabled) _itemReview = CurrentItemPlan();
        else if (_itemChange.Contains(point)) { _itemPickSlot = 0; OpenWeaponPicker(); }
        else if (_itemOre.Contains(point) && ItemOre is not null) _itemOre.IsChecked = !_itemOre.IsChecked;
        else
        {
            // The early return means a click on a slot never also selects a bonus choice below it.
            for (var i = 0; i < 3; i++) if (ItemCell(i).Contains(point))
            {
                _itemPickSlot = i;
                // Clicking a filled copy slot empties it. Clicking the main slot, or an empty copy
                // slot while a main item exists, sets _slotClicked. An empty copy slot with no
                // main item only refreshes.
                if (i > 0 && _itemRefineIds[i] is not null) _itemRefineIds[i] = null;
                else if (i == 0 || RefineItem(0) is not null) _slotClicked = true;
                RefreshItemRefine(); Invalidate(); return;
            }
            // Clicking a bonus choice sets _itemBonus from its Action. A click that hits nothing
            // in this tab goes to the base window's pointer handling.
            if (_itemChoices.FirstOrDefault(choice => choice.Contains(point)) is { } clickedChoice) _itemBonus = clickedChoice.Action;
            else base.OnLeftPointerDown(point);
        }
        RefreshItemRefine(); Invalidate();
    }
    /// <summary>
    /// Oils act only on the weapon currently equipped in the weapon slot, never on an inventory
    /// weapon.
    /// </summary>
    public EquipmentItemSnapshot? OilWeapon => _inventory.TryGetEquipment(EquipmentSlot.Weapon, out var item) ? item : null;
    /// <summary>
    /// A run counts as busy while it is active and also while it waits for a server result.
    /// </summary>
    public bool OilBusy => _oilRun is { IsActive: true } or { IsAwaitingResult: true };
    /// <summary>
    /// A selection of 0 means no oil is chosen.
    /// </summary>
    private ItemDefinition? SelectedOil => _oils.Selected == 0 ? null : _inventory.GetDefinition(_oils.Selected);
    /// <summary>
    /// Amounts from every stack of the definition are summed as long and then clamped. Two stacks
    /// near int.MaxValue therefore give int.MaxValue rather than a negative number.
    /// </summary>
    private int OilQuantity(long id) => (int)Math.Min(int.MaxValue, _inventory.Items.Where(item => item.ItemDefinitionId == id).Sum(item => (long)item.Amount));
    private int OilOwned => OilQuantity(_oils.Selected);
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or whitespace. Unparsable or overflowing
    /// text gives 0, and a valid number is clamped to what is owned, so "25" with 12 owned yields
    /// 12.
    /// </summary>
    private int OilLimit => int.TryParse(_oilLimitEditor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var requested) ? Math.Clamp(requested, 0, OilOwned) : 0;
    /// <summary>
    /// This is the weapon's current enhancement in the stat the selected oil raises, or 0 if the
    /// weapon or oil is missing.
    /// </summary>
    private int OilValue => OilWeapon is { } weapon && SelectedOil is { } oil ? weapon.EnhancementStats[WeaponOilRun.Stat(oil)] : 0;
    /// <summary>
    /// Starting needs a target strictly above the current value and a limit of at least one. This
    /// gate checks GemBusy, while CanUseOilPlan adds the OilBusy check.
    /// </summary>
    private bool CanStartOils => !GemBusy && OilWeapon is not null && SelectedOil is not null && _oilTarget.Selected > OilValue && OilLimit > 0;
    private RectangleF OilWeaponCell => R(0, 102, 48, 48);
    private void InitializeOils(UiTextInputScope input)
    {
        // The limit text starts at "0" and the target at 7, so a fresh window cannot start until a
        // limit is entered.
        _oilLimitEditor.SetText("0");
        _oilLimitInput = new(94, 30, _oilLimitEditor, _buttonStyle, false, input, 10, Invalidate, ClearOilResult);
        _oilTarget.SetSelected(7);
    }
    /// <summary>
    /// The limit is prefilled with up to 10 oils, never more than are owned.
    /// </summary>
    private void ResetOilLimit() => _oilLimitEditor.SetText(Math.Min(10, OilOwned).ToString(System.Globalization.CultureInfo.InvariantCulture));
    private void ClearOilResult()
    {
        // A finished run and its status are kept while a run is still busy, so editing the limit
        // cannot erase live progress.
        if (!OilBusy) { _oilRun = null; _oilStatus = ""; }
        Invalidate();
    }
    /// <summary>
    /// The review is handed out only once. If the window changed after the plan was made, the plan
    /// is dropped, an "oil changed" notice is shown, and null is returned.
    /// </summary>
    public WeaponOilPlan? TakeOilReview()
    {
        RefreshOils();
        var review = _oilReview;
        _oilReview = null;
        if (review is { } plan && !CanUseOilPlan(plan)) { OilSelectionChanged(); return null; }
        return review;
    }
    /// <summary>
    /// Every field of the plan must still match the live state. The null-forgiving dereferences run
    /// only after CanStartOils, checked earlier in the &amp;&amp; chain, has confirmed that the
    /// weapon and oil exist.
    /// </summary>
    private bool CanUseOilPlan(WeaponOilPlan plan)
    {
        return IsOpen && _tabs.Selected == UpgradeTab.Oils && !OilBusy && CanStartOils
            && OilWeapon!.Value.Id == plan.WeaponId && SelectedOil!.Value.Id == plan.OilDefinitionId
            && OilValue == plan.StartingValue && _oilTarget.Selected == plan.TargetValue && OilLimit == plan.MaximumOils;
    }
    private void OilSelectionChanged() { _oilRun = null; _oilStatus = _language.OilChanged; Invalidate(); }
    /// <summary>
    /// The reviewed item and bonus, its preview, chance and cost, then the risk, as the window
    /// shows them.
    /// </summary>
    public string ItemRefineReviewText(ItemRefinePlan plan) =>
        $"{_inventory.GetDefinition(plan.Primary.ItemDefinitionId).Name}: {ItemBonusName(plan.Bonus)}\n"
        + $"{ItemBonusPreview(plan.Primary, plan.Bonus)}\n"
        + $"{_language.ItemRefineChance}: {ItemRefineRules.Chance(plan.Ore is not null)}%\n"
        + _language.ItemRefineSpend(plan.Ore is not null) + "\n\n" + _language.ItemRefineRisk;
    /// <summary>
    /// The names come from the current weapon and oil rather than from the plan ids, so this must
    /// be called while both are present.
    /// </summary>
    public string OilReviewText(WeaponOilPlan plan) => _language.OilConfirmation(_inventory.GetDefinition(OilWeapon!.Value.ItemDefinitionId).Name, SelectedOil!.Value.Name, plan.StartingValue, plan.TargetValue, plan.MaximumOils) + "\n\n" + _language.OilRisk;
    /// <summary>
    /// The plan is checked again here, because the state may have changed between the review and
    /// the confirmation.
    /// </summary>
    public void StartOils(WeaponOilPlan plan)
    {
        RefreshOils();
        if (!CanUseOilPlan(plan)) { OilSelectionChanged(); return; }
        _oilRun = new(plan);
        _oilStatus = "";
        // The dropdowns are collapsed and the limit field loses focus so that no edit happens
        // during the run.
        _oils.Collapse(); _oilTarget.Collapse(); _oilLimitInput.SetFocused(false);
        RefreshOils(); Invalidate();
    }
    public ItemUseRequestMessage? TakeOilUseRequest()
    {
        // A request is issued only when the run is active and not waiting, so at most one use is
        // ever outstanding.
        if (_oilRun is not { IsActive: true, IsAwaitingResult: false }) return null;
        var request = _oilRun.TakeNext(_inventory);
        RefreshOils(); Invalidate();
        return request;
    }
    /// <summary>
    /// This expects a run to exist, since it is called only for a request this run issued.
    /// </summary>
    public void ApplyOilUseResult(ItemUseResult result) { _oilRun!.Complete(result); RefreshOils(); Invalidate(); }
    /// <summary>
    /// Cancelling keeps the run object, so its stop reason and usage count stay on screen.
    /// </summary>
    private void CancelOils() { _oilReview = null; if (_oilRun is { IsActive: true }) _oilRun.Cancel(); _oils.Collapse(); _oilTarget.Collapse(); _oilLimitInput.SetFocused(false); Invalidate(); }
    private void ArrangeOils()
    {
        _oils.Arrange(R(0, 202, 430, 58), _language.FlowDirection);
        _oilLimitInput.Arrange(R(450, 216, 94, 30), _language.FlowDirection);
        _oilMaximum.Arrange(R(556, 216, 64, 30), _language.FlowDirection);
        _oilTarget.Arrange(R(440, 318, 166, 30), _language.FlowDirection);
        _oilStart.Arrange(R(420f, 552f, 200f, 36f), _language.FlowDirection);
    }
    /// <summary>
    /// Guidance is chosen in priority order: the run's stop reason, then a stored status, then a
    /// missing weapon, then no oil chosen or none owned, and finally the default stop explanation.
    /// </summary>
    private string OilGuidance => _oilRun is { } run ? _language.OilStatus(run.StopReason) : _oilStatus.Length > 0 ? _oilStatus : OilWeapon is null ? _language.OilNoWeapon : SelectedOil is null || OilOwned == 0 ? _language.OilNone : _language.OilStops;
    private void DrawOils(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text(_language.OilHeading, R(0, 38, 430, 25), _gemHeadingStyle, palette.Border);
        renderer.Text(_language.OilHeadingHint, R(0, 65, ContentWidth, Inset), _smallStyle, palette.MutedText);
        renderer.Outline(R(480, 40, 140, 22), palette.FieldBorder); renderer.Text(_language.OilEquipped, R(480, 40, 140, 22), _buttonStyle, palette.MutedText);
        ItemPresentation.DrawCellBackground(renderer, OilWeaponCell, palette);
        if (OilWeapon is { } weapon)
        {
            var definition = _inventory.GetDefinition(weapon.ItemDefinitionId);
            ItemPresentation.DrawRarityBorder(renderer, OilWeaponCell, definition.Rarity);
            renderer.Text(definition.Name, R(60, 100, 540, 24), _bodyStyle, palette.Border); renderer.Text(_language.OilEquipped, R(60, 128, 540, 22), _smallStyle, palette.MutedText);
        }
        else renderer.Text(_language.OilNoWeapon, R(60, 100, 540, 50), _bodyStyle, palette.MutedText);
        renderer.Fill(R(0, 168, ContentWidth, 1), palette.FieldBorder);
        renderer.Text(_language.OilMaterial, R(0, 180, 430, 18), _smallStyle, palette.MutedText); renderer.Text(_language.OilLimit, R(450, 180, 170, 18), _smallStyle, palette.MutedText);
        _oils.Draw(renderer, _buttonStyle, palette, (id, bounds) => DrawOilOption(renderer, palette, id, bounds));
        _oilLimitInput.Draw(renderer, palette); _oilMaximum.Draw(renderer, _buttonStyle, palette);
        renderer.FillRounded(R(0, 278, ContentWidth, 126), 5, palette.Field); renderer.OutlineRounded(R(0, 278, ContentWidth, 126), 5, palette.FieldBorder, 1);
        renderer.Text(_language.OilCurrent, R(14, 291, 360, Inset), _smallStyle, palette.MutedText); renderer.Text(OilWeapon is null || SelectedOil is null ? "—" : $"{OilValue:+0;-0;0}", R(14, 314, 360, 34), _gemCountStyle, palette.Text);
        renderer.Text(_language.OilTarget, R(440, 291, 166, Inset), _smallStyle, palette.MutedText);
        _oilTarget.Draw(renderer, _gemTargetStyle, palette);
        // During a run, the bar follows the run's own target rather than the selector.
        var guideTarget = _oilRun?.Plan.TargetValue ?? _oilTarget.Selected;
        // Seven segments show progress. With value 2 and target 5, segments 0–1 are amber
        // (reached), 2–4 are green (still to go) and 5–6 are dark, with a 5-unit gap between
        // segments.
        for (var i = 0; i < 7; i++) renderer.Fill(R(14 + i * 597f / 7, 360, 597f / 7 - 5, 6), i < OilValue ? new Vortice.Mathematics.Color4(.675f, .553f, .333f, 1) : i < guideTarget ? new Vortice.Mathematics.Color4(.725f, .804f, .651f, 1) : new Vortice.Mathematics.Color4(.2f, .196f, .173f, 1));
        renderer.Text(SelectedOil is { } selectedOil ? _language.StatName(WeaponOilRun.Stat(selectedOil)) : _language.OilCurrent, R(14, 374, 335, 22), _smallStyle, palette.MutedText);
        renderer.Text(_language.GemStopsAtTarget, R(355, 374, 251, 22), _smallStyle, palette.MutedText);
        var warning = new Vortice.Mathematics.Color4(.85f, .76f, .61f, 1);
        renderer.FillRounded(R(0, 420, ContentWidth, 78), 5, new(.157f, .133f, .09f, 1)); renderer.OutlineRounded(R(0, 420, ContentWidth, 78), 5, new(.39f, .32f, .2f, 1), 1);
        renderer.Text(_language.OilRiskHeading, R(14, 428, 592, 22), _bodyStyle, warning); renderer.Text(_language.OilRisk, R(14, 453, 592, 37), _smallStyle, warning);
        renderer.Text(OilGuidance, R(0, 506, ContentWidth, 28), _smallStyle, palette.MutedText);
        // The spend line shows the plan's maximum during a run and the current limit otherwise.
        renderer.Fill(R(0, 538, ContentWidth, 1), palette.FieldBorder); renderer.Text(_language.OilSpend(_oilRun?.Plan.MaximumOils ?? OilLimit), R(0, 548, 400, 28), _bodyStyle, palette.Text);
        renderer.Text(_language.OilUnused, R(0, 578, 400, Inset), _smallStyle, palette.MutedText); renderer.Text(_oilRun is { } run ? _language.GemSpent(run.Used, run.Plan.MaximumOils) : _language.OilFooter, R(0, 604, ContentWidth, Inset), _smallStyle, palette.MutedText);
        _oilStart.Draw(renderer, _buttonStyle, palette);
        // The caret is drawn last so that it sits on top of the limit field.
        if (_oilLimitInput.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);
    }
    private void DrawOilOption(UiRasterizer renderer, InterfacePalette palette, long id, RectangleF bounds)
    {
        // Id 0 is the dropdown's "none" entry and has no icon or count.
        if (id == 0) { renderer.Text(_language.OilNone, bounds, _smallStyle, palette.MutedText); return; }
        var oil = _inventory.GetDefinition(id); ItemPresentation.DrawCellBackground(renderer, GemIconCell(bounds), palette);
        var leftToRight = _language.FlowDirection == UiFlowDirection.LeftToRight;
        // The text start shifts with flow direction. The quantity sits at the right edge for
        // left-to-right layouts and at the left edge otherwise.
        var textLeft = leftToRight ? bounds.Left + 58 : bounds.Left + 90;
        renderer.Text(oil.Name, new(textLeft, bounds.Top + 6, bounds.Width - 148, 24), _bodyStyle, palette.Text);
        renderer.Text(_language.StatName(WeaponOilRun.Stat(oil)), new(textLeft, bounds.Top + 31, bounds.Width - 148, 22), _smallStyle, palette.MutedText);
        renderer.Text($"×{OilQuantity(id):N0}", new(leftToRight ? bounds.Right - 90 : bounds.Left + 2, bounds.Top, 86, bounds.Height), _buttonStyle, palette.Text);
    }
}
