/*
 * Drives the Fragmentation tab of the upgrading window, plus the window's shared text, style and
 * disposal code. The tab has two sub-tabs. In dismantle mode, equipment placed in `_fragmentItems`
 * is destroyed for grade 1 fragments. In conversion mode, 25 fragments of one grade become 1 of
 * the next grade. `FragmentCells` is the one list of fragment cells that drawing, icons, counts
 * and hover tooltips all walk, so their layouts stay in step. Any change to the placed items or
 * the chosen grade sets `_reviewRequest` to null, so the confirm step must be redone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow
{
    /// <summary>
    /// Makes one combo option per enum value, in the order `Enum.GetValues` returns them. DC and
    /// SpellPower get fixed labels, and every other value is named after the element stat that
    /// `WeaponRefineRules.Element` maps it to.
    /// </summary>
    private UiComboOption<WeaponRefineType>[] BonusOptions()
        => Enum.GetValues<WeaponRefineType>().Select(type => new UiComboOption<WeaponRefineType>(type, type switch
        {
            WeaponRefineType.DC => "DC",
            WeaponRefineType.SpellPower => _language.UpgradeSpellPower,
            _ => _language.StatName(WeaponRefineRules.Element(type))
        })).ToArray();

    /// <summary>
    /// Sets every label that depends on the language or the tab. The choose button reads
    /// differently on the Gemming tab, so this must run again after the tab changes, as
    /// `OpenGemming` does.
    /// </summary>
    private void RefreshText()
    {
        _tabs.SetText(UpgradeTab.Weapon, _language.UpgradeWeapon);
        _tabs.SetText(UpgradeTab.Item, _language.UpgradeItem);
        _tabs.SetText(UpgradeTab.Gemming, _language.UpgradeGemming);
        _tabs.SetText(UpgradeTab.Oils, _language.OilTab);
        _tabs.SetText(UpgradeTab.Fragmentation, _language.UpgradeFragmentation);
        _choose.Text = _tabs.Selected == UpgradeTab.Gemming ? _language.GemChoose : _language.UpgradeChooseWeapon;
        _clear.Text = _language.SellClear;
        _refine.Text = _language.UpgradeRefineNow;
        _back.Text = _language.Back;
        _refinerOre.Text = "Use 1 (optional)";
    }

    /// <summary>
    /// Returns the title, body (14), small (12) and button (13, centred) styles in that order, so
    /// callers must deconstruct them in the same order.
    /// </summary>
    private static (UiTextStyle, UiTextStyle, UiTextStyle, UiTextStyle) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (UiWindowChrome.CreateTitleStyle(renderer, language, false),
            renderer.CreateTextStyle(language.Locale, 14, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, fontFamily: "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, fontFamily: "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 13, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection, fontFamily: "Segoe UI"));

    private void DisposeStyles()
    {
        _titleStyle.Dispose();
        _bodyStyle.Dispose();
        _smallStyle.Dispose();
        _buttonStyle.Dispose();
    }

    /// <summary>
    /// Cancels any pending interaction first, then disposes the inputs, styles, cache and
    /// foreground.
    /// </summary>
    public void Dispose()
    {
        CancelInteraction();
        _oreInput.Dispose();
        _fragmentInput.Dispose();
        _gemLimitInput.Dispose();
        _oilLimitInput.Dispose();
        _gemHeadingStyle.Dispose();
        _gemCountStyle.Dispose();
        _gemTargetStyle.Dispose();
        DisposeStyles();
        _countStyle.Dispose();
        _cache.Dispose();
        _fragmentForeground.Dispose();
    }

    /// <summary>
    /// True on the Upgrade sub-tab (conversion). False means dismantle mode with the item grid.
    /// </summary>
    private bool _conversion => _fragmentTabs.Selected == FragmentTab.Upgrade;
    private RectangleF FragmentGridBounds => R(8, 218, 270, 162);

    /// <summary>
    /// Grades 1 to 5 step 64 along x from 0, so grade 3 sits at 128.
    /// </summary>
    private RectangleF FragmentBalanceCell(int grade) => R((grade - 1) * 64, 68, FragmentCellSize, FragmentCellSize);
    /// <summary>
    /// Only grades 2 to 5 are targets: grade 2 sits at x 44 and grade 5 at 44 + 3 × 154 = 506.
    /// </summary>
    private RectangleF FragmentTargetCell(int grade) => R(44 + ((grade - 2) * 154), 224, FragmentCellSize, FragmentCellSize);
    private RectangleF FragmentResultCell => R(494, 258, 64, 64);
    private RectangleF ConversionSourceCell => R(188, 402, FragmentCellSize, FragmentCellSize);
    private RectangleF ConversionResultCell => R(378, 402, FragmentCellSize, FragmentCellSize);

    /// <summary>
    /// Takes the smaller of the fragments owned divided by 25 (integer division) and the gold
    /// divided by the cost of one conversion. For example, 130 owned gives 5 and 1,000 gold at 300
    /// each gives 3, so the maximum is 3.
    /// </summary>
    private int MaximumConversion => (int)Math.Min(_fragmentOwned / 25, _inventory.Gold / WeaponRefineRules.ConversionGold(_conversionGrade, 1));
    /// <summary>
    /// Sums over the occupied slots, each adding the grade 1 fragment value times the stack
    /// size, in long to avoid overflow. Slots that are empty, or whose item is gone, add 0; a
    /// negative fragment value counts as 0.
    /// </summary>
    private long FragmentTotal => Enumerable.Range(0, _fragmentItems.Length).Sum(slot => _fragmentItems[slot] is { } id && _inventory.TryGetItem(id, out var item) ? Math.Max(0, FragmentDefinition(1, _inventory.GetDefinition(item.ItemDefinitionId).Profile)?.FragmentValue ?? 0) * (long)item.Amount : 0L);

    /// <summary>
    /// Returns a definition only when exactly one usable definition of that grade's subtype exists
    /// for the profile, which defaults to the belt profile. `Take(2)` stops the scan at a second
    /// match, and both no match and several matches give null. Null shows the "not configured"
    /// message and suppresses the icon.
    /// </summary>
    private ItemDefinition? FragmentDefinition(int grade, MirProfile? profile = null)
        => _inventory.Definitions.Where(item => item.SubType == WeaponRefineRules.FragmentType(grade) && ItemProfileRules.IsUsableBy(item, profile ?? _inventory.BeltProfile)).Take(2).ToArray() is [var result] ? result : null;
    /// <summary>
    /// Grade 3 gives "Fragment III". Grades outside 1 to 5 throw from the array index.
    /// </summary>
    private static string FragmentName(int grade) => $"Fragment {new[] { "I", "II", "III", "IV", "V" }[grade - 1]}";

    /// <summary>
    /// Returns null for an empty slot, or for a slot whose item is no longer in the inventory.
    /// </summary>
    private ItemGridItem? GetFragmentGridItem(int slot)
    {
        var id = _fragmentItems[slot];
        if (id is null || !_inventory.TryGetItem(id.Value, out var item)) return null;
        return new ItemGridItem(item.Id, _inventory.GetDefinition(item.ItemDefinitionId), item.Amount, item.CurrentDurability, item.AddedStats, item.EnhancementStats, item.IsLocked, item.Progress);
    }

    public int? TakeFragmentSlotClick() => _fragmentGrid.TakeItemClick();

    /// <summary>
    /// Refuses while waiting, on another tab, for missing or ineligible items, and for items
    /// already placed, so one item never fills two slots. Without a target slot, the first empty
    /// slot is used. A full grid gives -1 and is refused, as is an occupied target.
    /// </summary>
    public bool SelectFragmentItem(long itemId, int? targetSlot = null)
    {
        if (_waiting || !AcceptsItemSelection || _tabs.Selected != UpgradeTab.Fragmentation || !_inventory.TryGetItem(itemId, out var item) || !IsEligible(item) || _fragmentItems.Contains(itemId)) return false;
        var slot = targetSlot ?? Array.IndexOf(_fragmentItems, (long?)null);
        if (slot < 0 || slot >= _fragmentItems.Length || _fragmentItems[slot] is not null) return false;
        _fragmentItems[slot] = itemId;
        // Contents changed, so any pending confirmation no longer matches and is dropped.
        _reviewRequest = null;
        _status = "";
        RefreshUpgradeControls();
        Invalidate();
        UiButtonFeedback.Play();
        return true;
    }

    /// <summary>
    /// `slot` must be a valid index; the array access throws otherwise. Removal is ignored while a
    /// request is in flight.
    /// </summary>
    public void RemoveFragmentItem(int slot)
    {
        if (_waiting)
            return;
        _fragmentItems[slot] = null;
        _reviewRequest = null;
        RefreshUpgradeControls();
        Invalidate();
    }

    /// <summary>
    /// Empties any slot whose item has left the inventory, is now locked, or can no longer be
    /// dismantled. Each removal drops the pending review, since the request it showed has changed.
    /// </summary>
    private void ReconcileFragmentItems()
    {
        for (var i = 0; i < _fragmentItems.Length; i++)
        {
            if (_fragmentItems[i] is not { } id) continue;
            if (!_inventory.TryGetItem(id, out var item) || item.IsLocked || !WeaponRefineRules.CanDismantle(_inventory.GetDefinition(item.ItemDefinitionId)))
            {
                _fragmentItems[i] = null;
                _reviewRequest = null;
                Invalidate();
            }
        }
    }

    private ItemTooltipItem? FragmentHoveredItem(PointF point)
    {
        // In dismantle mode the grid takes priority: a hit on an empty grid slot returns null and
        // does not fall through to the fragment cells.
        if (!_conversion)
        {
            var slot = _fragmentGrid.GetSlot(point, FragmentGridBounds);
            if (slot >= 0)
                return GetFragmentGridItem(slot)?.ToTooltipItem();
        }
        foreach (var cell in FragmentCells())
        {
            if (!cell.Bounds.Contains(point) || FragmentDefinition(cell.Grade) is not { } definition)
                continue;
            // Builds a display-only tooltip with item id 0 and empty stats. The quantity is
            // clamped to `int.MaxValue`, and a cell with no quantity (a target cell) shows 1.
            return new ItemTooltipItem(0, definition, (int)Math.Min(int.MaxValue, cell.Quantity ?? 1), 0, new Stats(), new Stats(), null, null);
        }
        return null;
    }

    /// <summary>
    /// Always yields the five balance cells with the owned counts first. Conversion mode then adds
    /// the four target cells, the source cell (slider × 25) and the result cell (slider value). For
    /// example, a slider at 3 shows 75 and 3. Dismantle mode instead adds one result cell holding
    /// `FragmentTotal`.
    /// </summary>
    private IEnumerable<(RectangleF Bounds, int Grade, long? Quantity)> FragmentCells()
    {
        for (var grade = 1; grade <= 5; grade++)
            yield return (FragmentBalanceCell(grade), grade, Owned(WeaponRefineRules.FragmentType(grade), _inventory.BeltProfile));
        if (_conversion)
        {
            for (var grade = 2; grade <= 5; grade++) yield return (FragmentTargetCell(grade), grade, null);
            yield return (ConversionSourceCell, _conversionGrade, _fragmentSlider.Value * 25L);
            yield return (ConversionResultCell, _conversionGrade + 1, _fragmentSlider.Value);
        }
        else
            yield return (FragmentResultCell, 1, FragmentTotal);
    }

    private void ClickFragmentation(PointF point)
    {
        // The refine button is checked before anything else and acts only when enabled.
        if (_refine.Contains(point) && _refine.IsEnabled) { ReviewOrSubmit(); return; }
        if (_fragmentTabs.Contains(point))
        {
            // Switching sub-tab resets the slider to 0 and clears the status and review, so
            // nothing carries between the two modes.
            _fragmentTabs.Select(point);
            _status = "";
            _reviewRequest = null;
            _fragmentSlider.SetValue(0);
            UpdateFragmentText();
            RefreshUpgradeControls();
            Invalidate();
            return;
        }
        if (!_waiting && _conversion)
        {
            for (var grade = 2; grade <= 5; grade++)
            {
                if (!FragmentTargetCell(grade).Contains(point)) continue;
                // The clicked cell is the output grade, so the source is one grade lower: clicking
                // Fragment III converts from grade 2.
                _conversionGrade = grade - 1;
                _reviewRequest = null;
                RefreshUpgradeControls();
                // Starts at 1 if at least one conversion is affordable, otherwise at 0.
                _fragmentSlider.SetValue(Math.Min(1, MaximumConversion));
                UpdateFragmentText();
                RefreshUpgradeControls();
                Invalidate();
                return;
            }
            if (_maximum.Contains(point) && _maximum.IsEnabled)
            {
                _fragmentSlider.SetValue(MaximumConversion);
                UpdateFragmentText();
                Invalidate();
                return;
            }
            if (ClickFragmentQuantity(point)) return;
        }
        else if (!_waiting && _fragmentGrid.BeginLeftPointerDown(point, FragmentGridBounds))
            return;
        // Clicks no fragment control handled reach the base pointer handling.
        base.OnLeftPointerDown(point);
    }

    private void DrawFragmentation(UiRasterizer renderer, InterfacePalette palette)
    {
        renderer.Text("Fragments in bag", R(0, 38, ContentWidth, 24), _smallStyle, palette.MutedText);
        foreach (var cell in FragmentCells()) ItemPresentation.DrawCellBackground(renderer, cell.Bounds, palette);
        for (var grade = 1; grade <= 5; grade++) renderer.Text(FragmentName(grade).Replace("Fragment ", ""), R((grade - 1) * 64, 122, FragmentCellSize, 18), _buttonStyle, palette.MutedText);
        _fragmentTabs.Draw(renderer, _buttonStyle, palette);
        if (_conversion)
        {
            renderer.Text("Choose the fragment to create", R(0, 190, ContentWidth, 24), _smallStyle, palette.MutedText);
            for (var grade = 2; grade <= 5; grade++) renderer.Text(FragmentName(grade), R(8 + ((grade - 2) * 154), 280, 126, 22), _buttonStyle, palette.Text);
            renderer.Text("Amount to create", R(0, 302, 300, 22), _smallStyle, palette.Text);
            renderer.Text($"Maximum: {MaximumConversion:N0}", R(400, 302, 220, 22), _countStyle, palette.MutedText);
            DrawFragmentQuantitySlider(renderer, palette);
            _fragmentInput.Draw(renderer, palette);
            _maximum.Draw(renderer, _buttonStyle, palette);
            if (_fragmentInput.TryGetCaret(out var caret)) renderer.Fill(caret, palette.Text);
            renderer.Text("Required", R(148, 372, 134, 24), _buttonStyle, palette.MutedText);
            renderer.Text("You receive", R(338, 372, 134, 24), _buttonStyle, palette.MutedText);
            renderer.Text("→", R(282, 414, 56, 28), _titleStyle, palette.MutedText);
            renderer.Text(FragmentName(_conversionGrade), R(148, 460, 134, 24), _buttonStyle, palette.Text);
            renderer.Text(FragmentName(_conversionGrade + 1), R(338, 460, 134, 24), _buttonStyle, palette.Text);
        }
        else
        {
            renderer.Text($"Items to fragment ({_fragmentItems.Count(id => id is not null)})", R(0, 190, 350, 24), _smallStyle, palette.MutedText);
            _fragmentGrid.DrawBackground(renderer, FragmentGridBounds, palette);
            renderer.Text("Move items here from your inventory. Click to return.", R(0, 390, 390, 42), _smallStyle, palette.MutedText);
            renderer.Fill(R(434, 226, 1, 145), palette.FieldBorder);
            renderer.Text("You receive", R(452, 224, 148, 24), _buttonStyle, palette.MutedText);
            renderer.Text(FragmentName(1), R(452, 328, 148, 24), _buttonStyle, palette.Text);
        }
        renderer.Fill(R(0, 506, ContentWidth, 1), palette.FieldBorder);
        // Conversion cost comes from `WeaponRefineRules` for the slider amount. Dismantling costs
        // 200 gold per grade 1 fragment produced, so a total of 12 costs 2,400.
        var cost = _conversion ? WeaponRefineRules.ConversionGold(_conversionGrade, _fragmentSlider.Value) : FragmentTotal * 200;
        renderer.Text("Gold cost", R(0, 518, 180, 22), _smallStyle, palette.Text);
        renderer.Text($"{cost:N0}", R(0, 540, 180, 26), _bodyStyle, ItemPresentation.Warning);
        renderer.Text("Gold in bag", R(216, 518, 196, 22), _smallStyle, palette.MutedText);
        renderer.Text($"{_inventory.Gold:N0}", R(216, 540, 196, 26), _bodyStyle, ItemPresentation.Warning);
        renderer.Text(_conversion ? $"{WeaponRefineRules.ConversionGold(_conversionGrade, 1):N0} gold per fragment created" : "200 gold per Fragment I", R(0, 562, 412, 22), _smallStyle, palette.MutedText);
        _refine.Draw(renderer, _buttonStyle, palette);
        // Message precedence: a non-empty status, then the review prompt, then a missing output
        // definition, then the mode hint. Status and review text are drawn in the warning colour.
        var missing = _reviewRequest is not null ? "Review the items and cost. Press Confirm to consume them." : FragmentDefinition(_conversion ? _conversionGrade + 1 : 1) is null ? "The fragment output is not configured for your profile." : _conversion ? $"25 {FragmentName(_conversionGrade)} → 1 {FragmentName(_conversionGrade + 1)}" : "Placed equipment will be destroyed.";
        renderer.Text(_status.Length > 0 ? _status : missing, R(0, 586, ContentWidth, 36), _smallStyle, _status.Length > 0 || _reviewRequest is not null ? ItemPresentation.Warning : palette.MutedText);
    }

    private void DrawFragmentationIcons(GraphicsDevice graphics, UiViewport viewport)
    {
        // Grid icons exist only in dismantle mode. A fragment icon appears only when its grade
        // resolves to one definition and a texture is available.
        if (!_conversion) _fragmentGrid.DrawIcons(graphics, viewport, FragmentGridBounds);
        foreach (var cell in FragmentCells())
            if (FragmentDefinition(cell.Grade) is { } definition && _textures.TryGet(definition, out var texture))
                graphics.DrawTexture(texture, ItemPresentation.GetCellIconBounds(cell.Bounds, texture.Width, texture.Height, 1), viewport, TextureBlend.Alpha, 1, default, TextureEffect.None);
    }

    private void DrawFragmentQuantitySlider(UiRasterizer renderer, InterfacePalette palette)
    {
        var track = _fragmentSlider.Bounds;
        // The fill fraction is value over maximum. For example, 5 of 10 on a 212-wide track gives
        // a 200-wide line filled to 100. The 12-wide knob is centred on that point by subtracting
        // 6.
        var ratio = _fragmentSlider.Value / (float)_fragmentSlider.Maximum;
        var line = new RectangleF(track.Left + 6, track.Top + 12, track.Width - 12, 4);
        renderer.FillRounded(line, 2, palette.FieldBorder);
        renderer.FillRounded(new RectangleF(line.Left, line.Top, line.Width * ratio, line.Height), 2, palette.Border);
        renderer.FillRounded(new RectangleF(line.Left + (line.Width * ratio) - 6, track.Top + 8, 12, 12), 6, palette.Text);
    }

    private void DrawFragmentationForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        if (!_conversion) _fragmentGrid.DrawForeground(renderer, FragmentGridBounds, palette, _countStyle);
        foreach (var cell in FragmentCells())
        {
            // Only cells that carry a quantity get a count along their bottom edge, so target
            // cells show none.
            if (cell.Quantity is { } amount) renderer.Text(amount.ToString("N0"), new RectangleF(cell.Bounds.Left + 2, cell.Bounds.Bottom - 18, cell.Bounds.Width - 4, 16), _countStyle, palette.Text);
            if (_pointer is { } location && cell.Bounds.Contains(location)) ItemPresentation.DrawHover(renderer, cell.Bounds, palette);
        }
        // Highlights the output grade, which is one above the source grade.
        if (_conversion)
            ItemPresentation.DrawSelection(renderer, FragmentTargetCell(_conversionGrade + 1), palette);
    }
}
