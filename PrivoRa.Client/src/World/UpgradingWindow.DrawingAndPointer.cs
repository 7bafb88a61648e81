/*
 * Draws the upgrading window and turns pointer, wheel and ore-text input into changes across its
 * weapon, fragmentation, gemming, oils and item-refine tabs. Draw refreshes the inventory and
 * layout, paints a cached background through DrawContents, then draws each tab's item icons and
 * cached foreground on top of it. OnLeftPointerDown re-runs RefreshInventory and ArrangeControls
 * before hit testing, so clicks are tested against the same rectangles that were drawn. Fields
 * such as _pickerOpen, _page, _weaponId and _reviewRequest are shared by drawing and input, and
 * most input changes clear _reviewRequest so a pending confirmation cannot outlive the values it
 * was made for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        RefreshInventory();
        Arrange(viewport);
        // The value is the current whole UTC second during a cooldown or throttle and 0 otherwise.
        // The cache is therefore invalidated once per second while either lasts, and once more
        // when it ends and the value falls back to 0.
        long second = OnCooldown || IsRefineThrottled(out _) ? DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond : 0;
        if (_cooldownSecond != second)
        {
            _cooldownSecond = second;
            Invalidate();
        }
        // While any of the four inputs has focus, the cached contents are invalidated on every
        // frame.
        if (_oreInput.IsFocused || _fragmentInput.IsFocused || _gemLimitInput.IsFocused || _oilLimitInput.IsFocused) Invalidate();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        // Only the shared background goes through this cache. Icons are drawn directly afterwards
        // so they sit above it.
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawContents(renderer, palette));
        // Each tab branch returns after drawing its own icons and foreground, so only one tab's
        // overlay is drawn per frame.
        if (_tabs.Selected == UpgradeTab.Fragmentation)
        {
            DrawFragmentationIcons(graphicsDevice, viewport);
            graphicsDevice.DrawUiCache(_fragmentForeground, Bounds, viewport.Scale.Factor, renderer => DrawFragmentationForeground(renderer, palette));
            return;
        }
        if (_tabs.Selected == UpgradeTab.Gemming)
        {
            DrawGemmingIcons(graphicsDevice, viewport);
            if (!_pickerOpen)
            {
                graphicsDevice.DrawUiCache(_fragmentForeground, Bounds, viewport.Scale.Factor, renderer => DrawGemmingForeground(renderer, palette));
                // The foreground and option icons are hidden while the gem picker is open. Entries
                // with identifier 0 get no icon.
                foreach ((long identifier, RectangleF option) in _gems.VisibleOptions()) if (identifier is not 0) DrawDefinitionIcon(graphicsDevice, viewport, _inventory.GetDefinition(identifier), GemIconCell(option));
            }
            return;
        }
        if (_tabs.Selected == UpgradeTab.Oils)
        {
            DrawOilIcons(graphicsDevice, viewport);
            graphicsDevice.DrawUiCache(_fragmentForeground, Bounds, viewport.Scale.Factor, renderer => DrawOilForeground(renderer, palette));
            // Oil options reuse GemIconCell to place their icons.
            foreach ((long identifier, RectangleF option) in _oils.VisibleOptions()) if (identifier is not 0) DrawDefinitionIcon(graphicsDevice, viewport, _inventory.GetDefinition(identifier), GemIconCell(option));
            return;
        }
        if (_tabs.Selected == UpgradeTab.Item)
        {
            DrawItemRefineIcons(graphicsDevice, viewport);
            return;
        }
        // Past this point only the weapon tab remains. It shows either the picker list or the
        // refine slots.
        if (_tabs.Selected is not UpgradeTab.Weapon) return;
        if (_pickerOpen)
        {
            int row = 0;
            // row counts up in the same order as DrawPicker's index, so each icon lands in the row
            // that shows its name.
            foreach (InventoryItemSnapshot item in VisibleWeapons()) DrawIcon(graphicsDevice, viewport, item, WeaponCell(row++));
            return;
        }
        if (_tabs.Selected is UpgradeTab.Weapon)
        {
            if (SelectedWeapon is { } weapon) DrawIcon(graphicsDevice, viewport, weapon, WeaponSlot);
            // The profile comes from the selected weapon's definition or, with no selection, from
            // the belt. It picks which ore, fragment and refiner ore are shown.
            MirProfile profile = SelectedWeapon is { } selected ? _inventory.GetDefinition(selected.ItemDefinitionId).Profile : _inventory.BeltProfile;
            if (OreDefinition(profile) is { } ore) DrawDefinitionIcon(graphicsDevice, viewport, ore, OreSlot);
            if (FragmentDefinition(RequiredGrade, profile) is { } fragment) DrawDefinitionIcon(graphicsDevice, viewport, fragment, FragSlot);
            if (RefinerOreDefinition(profile) is { } refinerOre) DrawDefinitionIcon(graphicsDevice, viewport, refinerOre, RefinerSlot);
            graphicsDevice.DrawUiCache(_fragmentForeground, Bounds, viewport.Scale.Factor, renderer => DrawWeaponForeground(renderer, palette));
        }
    }

    /// <summary>
    /// Decides which inventory items appear in the picker for the current tab. Gemming and item
    /// refine defer to their own rules. Fragmentation accepts any unlocked item that
    /// WeaponRefineRules allows to be dismantled. Every other tab needs an unlocked, non-stacking
    /// weapon (stack size 1) without the CannotRepair restriction.
    /// </summary>
    private bool IsEligible(InventoryItemSnapshot item)
    {
        ItemDefinition definition = _inventory.GetDefinition(item.ItemDefinitionId);
        if (_tabs.Selected is UpgradeTab.Gemming) return IsGemTarget(item);
        if (_tabs.Selected is UpgradeTab.Item) return IsItemRefineCandidate(item);
        return _tabs.Selected == UpgradeTab.Fragmentation ? !item.IsLocked && WeaponRefineRules.CanDismantle(definition) : definition.Type == ItemType.Weapon && definition.StackSize == 1 && !item.IsLocked && !definition.Restrictions.HasFlag(ItemRestrictions.CannotRepair);
    }

    /// <summary>
    /// Ordering by slot keeps the list stable between frames, so the page contents and row indices
    /// used by clicks match the rows that were drawn.
    /// </summary>
    private IEnumerable<InventoryItemSnapshot> Weapons() =>
        _inventory.Items.Where(IsEligible).OrderBy(item => item.Slot);

    /// <summary>
    /// Page p skips p × WeaponsPerPage eligible items and takes at most WeaponsPerPage, so the last
    /// page may hold fewer rows, or none.
    /// </summary>
    private InventoryItemSnapshot[] VisibleWeapons() =>
        Weapons().Skip(_page * WeaponsPerPage).Take(WeaponsPerPage).ToArray();

    /// <summary>
    /// Builds a content rectangle whose x is measured from the leading edge. Left-to-right it
    /// starts at Bounds.Left + Inset + x. Right-to-left it is mirrored so its right edge sits at
    /// Bounds.Right - Inset - x. y is offset 8 below the title bounds.
    /// </summary>
    private RectangleF R(float x, float y, float width, float height) => new(_language.FlowDirection == UiFlowDirection.LeftToRight ? Bounds.Left + Inset + x : Bounds.Right - Inset - x - width, TitleBounds.Bottom + 8f + y, width, height);

    private RectangleF WeaponSlot => R(10, 44, 64, 64);

    private RectangleF OreSlot => R(78, 216, FragmentCellSize, FragmentCellSize);

    private RectangleF FragSlot => R(283, 216, FragmentCellSize, FragmentCellSize);

    private RectangleF RefinerSlot => R(488, 216, FragmentCellSize, FragmentCellSize);

    /// <summary>
    /// Rows are spaced 65 apart and are 58 high, leaving a 7-unit gap. For example, row 2 starts at
    /// y 220.
    /// </summary>
    private RectangleF WeaponRow(int index) => R(0, 90 + index * 65, ContentWidth, 58);

    /// <summary>
    /// Each cell sits 6 in and 4 down inside its row. For example, row 2's cell starts at y 224,
    /// inside the row that starts at 220.
    /// </summary>
    private RectangleF WeaponCell(int index) => R(6, 94 + index * 65, 50, 50);

    /// <summary>
    /// Draws nothing when no texture is available for the definition. Otherwise the cell is shrunk
    /// by 4 on each side before the icon is fitted into it.
    /// </summary>
    private void DrawDefinitionIcon(GraphicsDevice graphics, UiViewport viewport, ItemDefinition definition, RectangleF cell)
    {
        if (!_textures.TryGet(definition, out GraphicsTexture? texture)) return;
        cell.Inflate(-4f, -4f);
        graphics.DrawTexture(texture!, ItemPresentation.GetCellIconBounds(cell, texture!.Width, texture.Height, 1), viewport, TextureBlend.Alpha, 1, default, TextureEffect.None);
    }

    /// <summary>
    /// Returns the first known definition of this ore subtype that the profile can use, or null
    /// when none matches.
    /// </summary>
    private ItemDefinition? OreDefinition(MirProfile profile) => _inventory.Definitions.Where(item => item.SubType is ItemSubType.BlackIronOre && ItemProfileRules.IsUsableBy(item, profile)).Select(static item => (ItemDefinition?)item).FirstOrDefault();

    private ItemDefinition? RefinerOreDefinition(MirProfile profile) => _inventory.Definitions.Where(item => item.SubType is ItemSubType.ItemRefineOre && ItemProfileRules.IsUsableBy(item, profile)).Select(static item => (ItemDefinition?)item).FirstOrDefault();

    /// <summary>
    /// Positions every control for the current tab and flow direction. The refine button sits lower
    /// on the fragmentation tab (536 instead of 500). Both draw and hit testing depend on this
    /// having run first.
    /// </summary>
    private void ArrangeControls()
    {
        ArrangeUpgradeControls();
        ArrangeCloseButton(_language.FlowDirection);
        _tabs.Arrange(R(0, 0, ContentWidth, 28), _language.FlowDirection);
        bool fragmentation = _tabs.Selected == UpgradeTab.Fragmentation;
        _choose.Arrange(R(470, 48, 140, 28), _language.FlowDirection);
        _clear.Arrange(R(470, 84, 140, 28), _language.FlowDirection);
        _bonus.Arrange(R(196, 90, 160, 26), _language.FlowDirection);
        _refine.Arrange(R(420, fragmentation ? 536 : 500, 200, 38), _language.FlowDirection);
        _back.Arrange(R(0, 510, 130, 28), _language.FlowDirection);
        _previous.Arrange(R(512, 510, 44, 28), _language.FlowDirection);
        _next.Arrange(R(576, 510, 44, 28), _language.FlowDirection);
        ArrangeGemming();
        ArrangeOils();
        ArrangeItemRefine();
    }

    /// <summary>
    /// Paints the cached layer: heading, title, close button and tabs, then the body of whichever
    /// tab is selected. On the weapon tab the body is either the picker or the refine view.
    /// </summary>
    private void DrawContents(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.UpgradingTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds, 52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        _tabs.Draw(renderer, _buttonStyle, palette);
        if (_tabs.Selected == UpgradeTab.Fragmentation)
        {
            DrawFragmentation(renderer, palette);
            return;
        }
        if (_tabs.Selected == UpgradeTab.Gemming)
        {
            DrawGemming(renderer, palette);
            return;
        }
        if (_tabs.Selected == UpgradeTab.Oils)
        {
            DrawOils(renderer, palette);
            return;
        }
        if (_tabs.Selected == UpgradeTab.Item)
        {
            DrawItemRefine(renderer, palette);
            return;
        }
        if (_pickerOpen)
        {
            DrawPicker(renderer, palette);
            return;
        }
        DrawWeaponRefine(renderer, palette);
    }

    /// <summary>
    /// The prompt and hint depend on the tab. On item refine, _itemPickSlot 0 shows the
    /// first-choice prompt and any other value shows the copy prompt.
    /// </summary>
    private void DrawPicker(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text(_tabs.Selected is UpgradeTab.Item ? _itemPickSlot is 0 ? _language.ItemRefineChoose : _language.ItemRefineChooseCopy : _tabs.Selected is UpgradeTab.Gemming ? _language.GemChoose : _language.UpgradeChooseWeapon, R(0, 40, ContentWidth, 24), _bodyStyle, palette.Text);
        renderer.Text(_tabs.Selected is UpgradeTab.Item ? _language.ItemRefineEligibility : _tabs.Selected is UpgradeTab.Gemming ? _language.GemChooseHint : _language.UpgradeWeaponHint, R(0, 66, ContentWidth, 22), _smallStyle, palette.MutedText);
        var weapons = VisibleWeapons();
        if (weapons.Length is 0) renderer.Text(_tabs.Selected is UpgradeTab.Item ? _language.ItemRefineNoMatches : _tabs.Selected is UpgradeTab.Gemming ? _language.GemNoItems : _language.UpgradeNoWeapons, R(0, 100, ContentWidth, 70), _bodyStyle, palette.MutedText);
        for (int index = 0; index < weapons.Length; index++)
        {
            var weapon = weapons[index];
            ItemDefinition definition = _inventory.GetDefinition(weapon.ItemDefinitionId);
            var row = WeaponRow(index);
            // The row under the pointer is filled with the button colour as a hover highlight.
            renderer.FillRounded(row, 5f, _pointer is { } point && row.Contains(point) ? palette.Button : palette.Field);
            ItemPresentation.DrawCellBackground(renderer, WeaponCell(index), palette);
            ItemPresentation.DrawRarityBorder(renderer, WeaponCell(index), definition.Rarity);
            renderer.Text(definition.Name, R(68, 95 + index * 65, 542, 26), _bodyStyle, ItemPresentation.GetRarityColour(definition.Rarity));
            // Items usable by both profiles show an empty profile line.
            renderer.Text(definition.BothProfiles ? "" : definition.Profile.ToString(), R(68, 120 + index * 65, 542, 22), _smallStyle, palette.MutedText);
        }
        _back.Draw(renderer, _buttonStyle, palette);
        _previous.Draw(renderer, _buttonStyle, palette);
        _next.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// Like DrawDefinitionIcon, but it looks the definition up from the item and shrinks the cell
    /// by 5 per side.
    /// </summary>
    private void DrawIcon(GraphicsDevice graphics, UiViewport viewport, InventoryItemSnapshot item, RectangleF cell)
    {
        if (!_textures.TryGet(_inventory.GetDefinition(item.ItemDefinitionId), out GraphicsTexture? texture)) return;
        cell.Inflate(-5f, -5f);
        graphics.DrawTexture(texture!, ItemPresentation.GetCellIconBounds(cell, texture!.Width, texture.Height, 1), viewport, TextureBlend.Alpha, 1, default, TextureEffect.None);
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;
    protected override void InvalidateChrome() => Invalidate();

    protected override void OnLeftPointerDown(PointF point)
    {
        RefreshInventory();
        ArrangeControls();
        // A click anywhere except the refine button drops the pending review, so a confirmation
        // needs consecutive clicks on refine.
        if (!_refine.Contains(point)) _reviewRequest = null;
        // Inputs clicked outside lose focus and their text is reset from the current values.
        if (!_fragmentInput.Contains(point)) { _fragmentInput.SetFocused(false); UpdateFragmentText(); }
        if (!_oreInput.Contains(point)) { _oreInput.SetFocused(false); UpdateOreText(); }
        // Switching tabs cancels gem and oil work and resets selection, status, reviews, picker
        // and bonus list, so no state carries over from one tab to another.
        if (_tabs.Contains(point))
        {
            CancelGemming();
            CancelOils();
            _tabs.Select(point);
            _status = string.Empty;
            RefreshText();
            _weaponId = null;
            _reviewRequest = null;
            _itemReview = null;
            _itemPickSlot = 0;
            _pickerOpen = false;
            _bonus.Collapse();
            Invalidate();
            return;
        }
        // Fragmentation clicks are handled before the _waiting check, so they are not blocked
        // while waiting.
        if (_tabs.Selected == UpgradeTab.Fragmentation)
        {
            ClickFragmentation(point);
            return;
        }
        if (_waiting) return;
        if (_tabs.Selected == UpgradeTab.Oils)
        {
            ClickOils(point);
            return;
        }
        if (_pickerOpen)
        {
            var weapons = VisibleWeapons();
            for (int index = 0; index < weapons.Length; index++)
            {
                // A row click selects that item and ends handling. Back, previous and next follow
                // below, and anything else falls through to the base handler.
                if (WeaponRow(index).Contains(point)) { SelectInventoryItem(weapons[index].Id); return; }
            }
            if (_back.Contains(point)) _pickerOpen = false;
            else if (_previous.Contains(point)) _page--;
            else if (_next.Contains(point)) _page++;
            else base.OnLeftPointerDown(point);
            RefreshInventory();
            Invalidate();
            return;
        }
        if (_tabs.Selected == UpgradeTab.Gemming)
        {
            ClickGemming(point);
            return;
        }
        if (_tabs.Selected == UpgradeTab.Item)
        {
            ClickItemRefine(point);
            return;
        }
        // The refine button takes priority over the other weapon-tab controls while it is enabled.
        if (_refine.Contains(point) && _refine.IsEnabled)
        {
            ReviewOrSubmit();
            return;
        }
        // ClickFragmentQuantity returns true when it consumed the click.
        if (ClickFragmentQuantity(point)) return;
        if (_bonus.Contains(point))
        {
            _bonus.Click(point);
            Invalidate();
            return;
        }
        // A click outside an expanded bonus list collapses it, then carries on to the checks
        // below.
        if (_bonus.IsExpanded)
        {
            _bonus.Collapse();
            Invalidate();
        }
        if (WeaponSlot.Contains(point)) { _slotClicked = true; return; }
        if (_choose.Contains(point)) { OpenWeaponPicker(); return; }
        if (_clear.Contains(point)) { _weaponId = null; _oreInput.SetFocused(false); RefreshInventory(); Invalidate(); return; }
        // The minus buttons clamp at 0 and the plus buttons at the owned count. For example, with
        // 3 ore owned and 3 set, plus leaves 3.
        if (_oreMinus.Contains(point) && _oreMinus.IsEnabled) { _ore.SetValue(Math.Max(0, _ore.Value - 1)); UpdateOreText(); _reviewRequest = null; RefreshUpgradeControls(); Invalidate(); UiButtonFeedback.Play(); return; }
        if (_orePlus.Contains(point) && _orePlus.IsEnabled) { _ore.SetValue(Math.Min(_oreOwned, _ore.Value + 1)); UpdateOreText(); _reviewRequest = null; RefreshUpgradeControls(); Invalidate(); UiButtonFeedback.Play(); return; }
        if (_fragMinus.Contains(point) && _fragMinus.IsEnabled) { _fragmentSlider.SetValue(Math.Max(0, _fragmentSlider.Value - 1)); UpdateFragmentText(); _reviewRequest = null; RefreshUpgradeControls(); Invalidate(); UiButtonFeedback.Play(); return; }
        if (_fragPlus.Contains(point) && _fragPlus.IsEnabled) { _fragmentSlider.SetValue(Math.Min(_fragmentOwned, _fragmentSlider.Value + 1)); UpdateFragmentText(); _reviewRequest = null; RefreshUpgradeControls(); Invalidate(); UiButtonFeedback.Play(); return; }
        // Clicks in the ore input go to its editor, with ExtendPointerSelection handling selection
        // dragging.
        if (CanRefineWeapon && _oreInput.Contains(point)) { _oreInput.PointerDown(_renderer, point, ExtendPointerSelection); return; }
        // The refiner-ore box only toggles while at least one is owned.
        if (CanRefineWeapon && _refinerOwned > 0 && _refinerOre.Contains(point)) { _refinerOre.IsChecked = !_refinerOre.IsChecked; _reviewRequest = null; Invalidate(); return; }
        base.OnLeftPointerDown(point);
    }

    /// <summary>
    /// Updates hover on every control of every tab on each move, without regard to which tab is
    /// visible, then invalidates.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        _pointer = point;
        ArrangeControls();
        _tabs.PointerMove(point);
        _fragmentTabs.PointerMove(point);
        // Grid hover is tracked only on the fragmentation tab and only while _conversion is false.
        if (_tabs.Selected == UpgradeTab.Fragmentation && !_conversion) _fragmentGrid.PointerMove(point, FragmentGridBounds);
        // Dragging the fragment slider rewrites its text and drops any pending review.
        if (_fragmentSlider.IsDragging) { _fragmentSlider.PointerMove(point); UpdateFragmentText(); _reviewRequest = null; }
        _bonus.PointerMove(point);
        _gems.PointerMove(point);
        _gemTarget.PointerMove(point);
        _gemStart.IsHovered = _gemStart.Contains(point);
        _gemMaximum.IsHovered = _gemMaximum.Contains(point);
        _oils.PointerMove(point);
        _oilTarget.PointerMove(point);
        _oilStart.IsHovered = _oilStart.Contains(point);
        _oilMaximum.IsHovered = _oilMaximum.Contains(point);
        _itemChange.IsHovered = _itemChange.Contains(point);
        _itemStart.IsHovered = _itemStart.Contains(point);
        _itemOre.IsHovered = _itemOre.Contains(point);
        foreach (UiCheckBox<ItemRefineType> option in _itemChoices) option.IsHovered = option.Contains(point);
        if (_ore.IsDragging) { _ore.PointerMove(point); UpdateOreText(); }
        // Hover for the shared buttons is recomputed on each move from the arranged rectangles.
        UiButton<UpgradeAction>[] chromeButtons = [_choose, _clear, _back, _previous, _next, _refine, _maximum, _oreMinus, _orePlus, _fragMinus, _fragPlus];
        foreach (UiButton<UpgradeAction> button in chromeButtons) button.IsHovered = button.Contains(point);
        // The refiner-ore box shows hover only when it could actually be toggled.
        _refinerOre.IsHovered = !_waiting && CanRefineWeapon && _refinerOwned > 0 && _refinerOre.Contains(point);
        Invalidate();
    }

    /// <summary>
    /// Ends the drags that a pointer-down may have started.
    /// </summary>
    protected override void OnLeftPointerUp()
    {
        _ore.EndDrag();
        _fragmentSlider.EndDrag();
        _fragmentGrid.EndLeftPointerInteraction();
    }

    /// <summary>
    /// Drops every transient interaction: reviews, drags, focus, hover, the expanded bonus list and
    /// the slot-click flag. The ore text is then resynced from its value.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        CancelGemming();
        CancelOils();
        _itemReview = null;
        _ore.CancelDrag();
        _fragmentSlider.CancelDrag();
        _fragmentInput.SetFocused(false);
        _fragmentGrid.CancelInteraction();
        _fragmentGrid.ResetHover();
        _reviewRequest = null;
        _bonus.Collapse();
        _oreInput.SetFocused(false);
        _slotClicked = false;
        _pointer = null;
        UpdateOreText();
        Invalidate();
    }

    /// <summary>
    /// Clears the fragment item entries so they are empty when the window reopens.
    /// </summary>
    protected override void OnClosed()
    {
        CancelInteraction();
        _pickerOpen = false;
        Array.Clear(_fragmentItems);
    }

    /// <summary>
    /// Returns true when the wheel was consumed. The fragmentation tab swallows every wheel event
    /// inside the window.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!Contains(point)) return false;
        if (_tabs.Selected == UpgradeTab.Fragmentation) return true;
        // Outside the picker, the wheel goes to the tab's option list first and then to its target
        // list. On the weapon tab it goes to the bonus list.
        if (!_pickerOpen) { bool changed = _tabs.Selected == UpgradeTab.Gemming ? _gems.Scroll(point, delta) || _gemTarget.Scroll(point, delta) : _tabs.Selected == UpgradeTab.Oils ? _oils.Scroll(point, delta) || _oilTarget.Scroll(point, delta) : _bonus.Scroll(point, delta); if (changed) Invalidate(); return changed; }
        // A positive delta moves back a page. The upper bound is (count − 1) / WeaponsPerPage. For
        // example, 13 items at 6 per page gives pages 0–2, and 0 items gives page 0.
        _page = Math.Clamp(_page - Math.Sign(delta), 0, Math.Max(0, Weapons().Count() - 1) / WeaponsPerPage);
        RefreshInventory();
        Invalidate();
        return true;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, spaces, separators, empty text or overflow
    /// all set the value to 0. Valid input is capped at the owned amount, so "12" with 5 owned
    /// gives 5.
    /// </summary>
    private void OreTextChanged()
    {
        _reviewRequest = null;
        if (int.TryParse(_oreEditor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value)) _ore.SetValue(Math.Min(value, _oreOwned));
        else _ore.SetValue(0);
        RefreshUpgradeControls();
        Invalidate();
    }

    /// <summary>
    /// Uses the invariant culture so the text round-trips through OreTextChanged's parse.
    /// </summary>
    private void UpdateOreText() => _oreEditor.SetText(_ore.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
