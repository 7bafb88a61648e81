/*
 * Draws and handles input for the oil tab and the weapon refine tab of the upgrading window. The
 * oil side keeps two drop-downs (_oils and _oilTarget) and a limit text field in step: opening one
 * drop-down collapses the other. Pressing start stores a WeaponOilPlan in _oilReview instead of
 * running it directly. The refine side draws fixed vertical bands: weapon header, material cards,
 * cooldown box, costs, and a footer where _status overrides the computed guidance text. Separate
 * foreground methods draw the count badges, hover highlights and expanded drop-down lists.
 */
using System;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Tabs of the upgrading window; this part draws and handles the Oils and Weapon content.
    /// </summary>
    private enum UpgradeTab
    {
        Weapon,
        Item,
        Gemming,
        Oils,
        Fragmentation
    }

    private enum FragmentTab
    {
        Items,
        Upgrade
    }

    /// <summary>
    /// Actions a window control can trigger, such as the ore and fragment +/− steppers and page
    /// navigation.
    /// </summary>
    private enum UpgradeAction
    {
        Choose,
        Clear,
        Refine,
        RefinerOre,
        Back,
        Previous,
        Next,
        OreMinus,
        OrePlus,
        FragMinus,
        FragPlus
    }

    /// <summary>
    /// The weapon icon goes in OilWeaponCell. The selected oil's icon goes in a gem-style cell
    /// derived from the oil drop-down bounds with 24 taken off their width.
    /// </summary>
    private void DrawOilIcons(GraphicsDevice graphics, UiViewport viewport)
    {
        if (OilWeapon is EquipmentItemSnapshot weapon)
        {
            DrawDefinitionIcon(graphics, viewport, _inventory.GetDefinition(weapon.ItemDefinitionId),
                OilWeaponCell);
        }
        if (SelectedOil is ItemDefinition selected)
            DrawDefinitionIcon(graphics, viewport, selected, GemIconCell(
                _oils.Bounds with { Width = _oils.Bounds.Width - 24 }));
    }

    private void DrawOilForeground(UiRasterizer renderer,
        InterfacePalette palette)
    {
        // Copies the palette with Panel alpha forced to 1, so the expanded lists are drawn opaque
        // over the content beneath them.
        InterfacePalette list = palette with { Panel = new Color4(palette.Panel.R, palette.Panel.G, palette.Panel.B, 1) };
        _oilTarget.DrawDropDown(renderer, _gemTargetStyle, list);
        // Each oil entry is drawn by DrawOilOption, with the list's id and bounds for that row.
        _oils.DrawDropDown(renderer, _buttonStyle, list,
            (id, bounds) => DrawOilOption(renderer, palette, id, bounds));
    }

    private ItemTooltipItem? OilHoveredItem(PointF point)
    {
        // No tooltip while either list is open, so it never covers the options.
        if (_oils.IsExpanded || _oilTarget.IsExpanded)
            return null;
        if (OilWeaponCell.Contains(point) && OilWeapon is EquipmentItemSnapshot weapon)
        {
            return new ItemTooltipItem(weapon.Id,
                _inventory.GetDefinition(weapon.ItemDefinitionId), weapon.Amount,
                weapon.CurrentDurability, weapon.AddedStats, weapon.EnhancementStats,
                Progress: weapon.Progress);
        }
        if (!_oils.Bounds.Contains(point) || SelectedOil is not ItemDefinition oil)
            return null;
        // A definition-only tooltip: id 0, the owned count as amount, zero durability and empty
        // stats, since no single inventory item backs the selection.
        return new ItemTooltipItem(0, oil, OilOwned, 0, new Stats(), new Stats());
    }

    private void ClickOils(PointF point)
    {
        // The `!= true` test also covers a null input. Any click outside the field unfocuses it
        // and rewrites its text from OilLimit, so the field shows the limit actually in use.
        if (_oilLimitInput?.Contains(point) != true)
        {
            _oilLimitInput?.SetFocused(false);
            _oilLimitEditor.SetText(OilLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (_oils.Contains(point))
        {
            // Click returns true when the choice changed; a new oil resets the limit and clears
            // any earlier result.
            if (_oils.Click(point))
            {
                ResetOilLimit();
                ClearOilResult();
            }
            _oilTarget.Collapse();
            Invalidate();
            // Drop-down clicks return early and skip RefreshOils.
            return;
        }
        if (_oilTarget.Contains(point))
        {
            if (_oilTarget.Click(point))
                ClearOilResult();
            _oils.Collapse();
            Invalidate();
            return;
        }
        _oils.Collapse();
        _oilTarget.Collapse();
        // The start button only reacts while enabled. It cancels a run that is active; otherwise
        // it records a plan for review, capturing the weapon id, oil, value, target and limit at
        // this moment.
        if (_oilStart.Contains(point) && _oilStart.IsEnabled)
        {
            if (_oilRun is { IsActive: true })
                CancelOils();
            else if (CanStartOils)
                _oilReview = new WeaponOilPlan(OilWeapon!.Value.Id, _oils.Selected,
                    OilValue, _oilTarget.Selected, OilLimit);
        }
        else if (!OilBusy && !GemBusy)
        {
            if (_oilLimitInput?.Contains(point) == true)
            {
                _oilLimitInput.PointerDown(_renderer, point,
                    ExtendPointerSelection);
            }
            else if (_oilMaximum.Contains(point))
            {
                // Fills the limit with the full owned oil count; the new limit is read from the
                // editor text.
                _oilLimitEditor.SetText(OilOwned.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                ClearOilResult();
            }
            else
            {
                // Remaining clicks go to the window's default left-pointer handling.
                base.OnLeftPointerDown(point);
            }
        }
        // Every click that reaches here refreshes oil state and redraws, including after a cancel
        // or a new review plan.
        RefreshOils();
        Invalidate();
    }

    /// <summary>
    /// Conditions are checked in order and the first match wins. For example, with a weapon
    /// selected, attempts left, no review, 500 Gold and a cost of 1,000, the Gold message shows
    /// even if points are also short. While a review is pending, the text depends only on the
    /// cooldown.
    /// </summary>
    private string RefineGuidance =>
        SelectedWeapon is null ? "Choose a weapon from your bag to begin." :
        !CanRefineWeapon ? "Maximum attempts reached. This weapon cannot be refined further." :
        _reviewRequest.HasValue ? (!OnCooldown ? "Check your materials and cost, then press Confirm." :
        "Confirm will spend the selected materials and may destroy this weapon.") :
        _inventory.Gold < RefineGoldCost ? "You need more Gold for this attempt." :
        _points < RefinePointsCost ? "You need more account refine points for this attempt." :
        _ore.Value == 0 || _fragmentSlider.Value == 0 ? "Choose at least 1 Black Iron Ore and 1 fragment." :
        "Ready to refine. Success adds +1 to the selected stat.";

    /// <summary>
    /// All positions go through R, on a fixed layout: header up to y 128, material cards at
    /// 186–324, cooldown box at 338–428, costs from 440, and footer lines down to y 624.
    /// </summary>
    private void DrawWeaponRefine(UiRasterizer renderer,
        InterfacePalette palette)
    {
        ItemPresentation.DrawCellBackground(renderer, WeaponSlot, palette);
        if (SelectedWeapon is InventoryItemSnapshot weapon)
        {
            ItemDefinition definition = _inventory.GetDefinition(weapon.ItemDefinitionId);
            ItemPresentation.DrawRarityBorder(renderer, WeaponSlot, definition.Rarity);
            renderer.Text(definition.Name, R(86, 42, 372, 24), _bodyStyle,
                ItemPresentation.GetRarityColour(definition.Rarity));
            // Weapons usable by both profiles show no profile prefix before the attempt count.
            string profile = definition.BothProfiles ? string.Empty
                : $"{definition.Profile}  ·  ";
            // Level is shown against a cap of 25 attempts.
            renderer.Text($"{profile}Attempts: {Level}/25",
                R(86, 68, 372, 20), _smallStyle, palette.MutedText);
            renderer.Text($"{_language.UpgradeBonus}:", R(86, 92, 110, 24), _smallStyle,
                palette.MutedText);
            _bonus.Draw(renderer, _buttonStyle, palette);
            _clear.Draw(renderer, _buttonStyle, palette);
        }
        else
        {
            renderer.Text(_language.UpgradePlaceWeapon, R(86, 52, 364, 56), _bodyStyle,
                palette.MutedText);
        }
        _choose.Draw(renderer, _buttonStyle, palette);

        renderer.Fill(R(0, 128, ContentWidth, 1), palette.FieldBorder);
        renderer.Text("Materials from your bag", R(0, 140, ContentWidth, 24), _bodyStyle,
            palette.Text);
        renderer.Text("Type an amount or use + / −. The required fragment grade is selected for you.",
            R(0, 164, ContentWidth, 20), _smallStyle, palette.MutedText);
        // Each card is 200 wide and 138 tall; cards at x 0, 205 and 410 leave 5-unit gaps.
        void MaterialCard(float left, string name, RectangleF cell)
        {
            renderer.FillRounded(R(left, 186, 200, 138), 5, palette.Field);
            renderer.OutlineRounded(R(left, 186, 200, 138), 5, palette.FieldBorder, 1);
            renderer.Text(name, R(left + 8, 190, 184, 22), _buttonStyle, palette.Text);
            ItemPresentation.DrawCellBackground(renderer, cell, palette);
            renderer.Text("In bag", R(left + 8, 270, 184, 18), _buttonStyle, palette.MutedText);
        }
        MaterialCard(0, _language.UpgradeBlackOre, OreSlot);
        // The fragment card is named after RequiredGrade, so its title follows the grade the
        // weapon needs.
        MaterialCard(205, FragmentName(RequiredGrade), FragSlot);
        MaterialCard(410, "Refiner's Ore", RefinerSlot);
        _oreMinus.Draw(renderer, _buttonStyle, palette);
        _oreInput.Draw(renderer, palette);
        _orePlus.Draw(renderer, _buttonStyle, palette);
        _fragMinus.Draw(renderer, _buttonStyle, palette);
        _fragmentInput.Draw(renderer, palette);
        _fragPlus.Draw(renderer, _buttonStyle, palette);
        _refinerOre.Draw(renderer, _smallStyle, palette);
        // A caret is drawn only when the input reports one, i.e. while it is being edited.
        if (_oreInput.TryGetCaret(out RectangleF oreCaret))
            renderer.Fill(oreCaret, palette.Text);
        if (_fragmentInput.TryGetCaret(out RectangleF fragmentCaret))
            renderer.Fill(fragmentCaret, palette.Text);

        // Unavailable needs a selected weapon, and it suppresses the cooldown styling so the box
        // reports completion instead of danger.
        bool unavailable = SelectedWeapon.HasValue && !CanRefineWeapon;
        bool cooldown = !unavailable && OnCooldown;
        RectangleF cooldownBounds = R(0, 338, ContentWidth, 90);
        renderer.FillRounded(cooldownBounds, 5,
            cooldown ? new Color4(0.18f, 0.06f, 0.05f, 0.85f) : palette.Field);
        renderer.OutlineRounded(cooldownBounds, 5,
            cooldown ? ItemPresentation.Danger : palette.FieldBorder, 1);
        // Title priority: no weapon, then no attempts left, then cooldown with the time remaining,
        // then the protected state.
        renderer.Text(SelectedWeapon is null ? "Refining safety" : !CanRefineWeapon ? "Refining complete" :
            cooldown ? $"Weapon on cooldown · {CooldownRemaining} remaining" :
            "No cooldown · weapon protected on failure", R(14, 346, 592, 24), _bodyStyle,
            cooldown ? ItemPresentation.Warning : palette.Text);
        renderer.Text(unavailable ? "This weapon has no refine attempts remaining." :
            cooldown ? "Failure will permanently destroy this weapon." :
            "Every attempt starts a 24-hour cooldown on this weapon.",
            R(14, 374, 592, 20), _smallStyle,
            cooldown ? ItemPresentation.Danger : palette.MutedText);
        renderer.Text(unavailable ? "Its existing level and bonuses are kept." :
            cooldown ? "Success chance and maximum chance are reduced by 15%." :
            "During cooldown, a failed attempt destroys the weapon.",
            R(14, 399, 592, 20), _smallStyle, palette.MutedText);
        renderer.Fill(R(0, 440, ContentWidth, 1), palette.FieldBorder);
        renderer.Text("Cost for this attempt", R(0, 448, 195, 22), _smallStyle, palette.MutedText);
        renderer.Text("Available", R(216, 448, 194, 22), _smallStyle, palette.MutedText);
        // The cost text becomes dashes when no attempt is possible, yet its colour still compares
        // Gold to RefineGoldCost.
        renderer.Text(CanRefineWeapon ? $"{RefineGoldCost:N0} Gold" : "— Gold",
            R(0, 474, 205, 24), _bodyStyle, _inventory.Gold < RefineGoldCost
            ? ItemPresentation.Danger : ItemPresentation.Warning);
        renderer.Text($"{_inventory.Gold:N0} Gold", R(216, 474, 194, 24), _bodyStyle,
            ItemPresentation.Warning);
        renderer.Text(CanRefineWeapon ? $"{RefinePointsCost:N0} points" : "— points",
            R(0, 506, 205, 24), _bodyStyle, _points < RefinePointsCost
            ? ItemPresentation.Danger : palette.Text);
        // Points are shown with one decimal place, while the cost above uses none.
        renderer.Text($"{_points:N1} points", R(216, 506, 194, 24), _bodyStyle, palette.Text);
        renderer.Text("Account refine points", R(216, 532, 194, 18), _smallStyle, palette.MutedText);
        // On cooldown an enabled refine button is drawn by hand in dark red with danger outline
        // and warning text, matching the cooldown box instead of the normal button style.
        if (cooldown && _refine.IsEnabled)
        {
            renderer.FillRounded(_refine.Bounds, 5,
                new Color4(0.25f, 0.08f, 0.07f, 0.95f));
            renderer.OutlineRounded(_refine.Bounds, 5, ItemPresentation.Danger, 1.2f);
            renderer.Text(_refine.Text, _refine.Bounds, _buttonStyle, ItemPresentation.Warning);
        }
        else
        {
            _refine.Draw(renderer, _buttonStyle, palette);
        }
        renderer.Text("Every attempt spends the selected materials, Gold and points.",
            R(0, 552, ContentWidth, 20), _smallStyle, palette.MutedText);
        renderer.Text("Both success and failure use one of the weapon's 25 attempts.",
            R(0, 574, ContentWidth, 20), _smallStyle, palette.MutedText);
        // A non-empty _status replaces the guidance; the warning colour is used for a status or a
        // pending review.
        renderer.Text(_status.Length > 0 ? _status : RefineGuidance, R(0, 598, ContentWidth, 26),
            _smallStyle, _reviewRequest.HasValue || _status.Length > 0
            ? ItemPresentation.Warning : palette.MutedText);
    }

    private void DrawWeaponForeground(UiRasterizer renderer,
        InterfacePalette palette)
    {
        // Pairs each material cell with its owned count so the badge and hover logic runs once per
        // cell.
        foreach ((RectangleF cell, int owned) in new[] { (OreSlot, _oreOwned),
            (FragSlot, _fragmentOwned), (RefinerSlot, _refinerOwned) })
        {
            // The badge is a 16-tall strip 2 units inside the cell's bottom edge, with the count
            // drawn over a dark translucent fill.
            RectangleF badge = new(cell.Left + 2, cell.Bottom - 18,
                cell.Width - 4, 16);
            renderer.Fill(badge, new Color4(0.02f, 0.02f, 0.02f, 0.8f));
            renderer.Text(owned.ToString("N0"), badge, _countStyle, palette.Text);
            if (_pointer is PointF point && cell.Contains(point))
                ItemPresentation.DrawHover(renderer, cell, palette);
        }
        if (_pointer is PointF weaponPoint && WeaponSlot.Contains(weaponPoint))
            ItemPresentation.DrawHover(renderer, WeaponSlot, palette);
        // The bonus list is drawn here with an opaque panel, after the cells, so it lies above
        // them.
        if (_bonus.IsExpanded)
        {
            _bonus.DrawDropDown(renderer, _buttonStyle,
                palette with { Panel = new Color4(palette.Panel.R, palette.Panel.G, palette.Panel.B, 1) });
        }
    }

    private long SlotFragmentValue(int slot)
    {
        // An empty fragment grid slot, or one without an item, counts as 0.
        return GetFragmentGridItem(slot) is ItemGridItem item ? item.Definition.FragmentValue : 0;
    }

    /// <summary>
    /// Looks up the definition by the snapshot's definition id; GetSnapshotDefinition below does
    /// the same lookup.
    /// </summary>
    private ItemDefinition GetItemDefinition(InventoryItemSnapshot item)
    {
        return _inventory.GetDefinition(item.ItemDefinitionId);
    }

    private ItemDefinition GetSnapshotDefinition(InventoryItemSnapshot item)
    {
        return _inventory.GetDefinition(item.ItemDefinitionId);
    }

    private bool IsUsableOil(ItemDefinition oil)
    {
        // An oil must both be recognised as an oil by WeaponOilRun and be usable by the current
        // belt profile.
        return WeaponOilRun.IsOil(oil) && ItemProfileRules.IsUsableBy(oil, _inventory.BeltProfile);
    }
}
