/*
 * Builds and drives a floating upgrade window with five tabs: weapon, item, gemming, oils and
 * fragmentation. It holds the sliders, buttons, check boxes, combo boxes and text inputs that the
 * tabs draw, plus revision counters and status strings that follow inventory changes. The
 * constructor creates text styles and tabs, runs the upgrading, gemming and oil initializers, then
 * fills localized text. Inventory clicks reach SelectInventoryItem, which AcceptsItemSelection
 * gates and which routes to the current tab's handler. HoveredItem maps the pointer to a tooltip
 * item the same way, and Invalidate clears both texture caches so the next draw re-renders.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Client.World;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
    private readonly UiSlider _ore = new(470, 28, 0, 1, 0);
    private readonly TextEditor _oreEditor = new();
    private readonly UiCheckBox<UpgradeAction> _refinerOre = new(620, 28, UpgradeAction.RefinerOre);
    private readonly UiButton<UpgradeAction> _choose = new(170, 28, "", UpgradeAction.Choose);
    private readonly UiButton<UpgradeAction> _clear = new(100, 28, "", UpgradeAction.Clear);
    private readonly UiButton<UpgradeAction> _refine = new(180, 36, "", UpgradeAction.Refine) { IsEnabled = false };
    private readonly UiButton<UpgradeAction> _back = new(130, 28, "", UpgradeAction.Back);
    private readonly UiButton<UpgradeAction> _previous = new(44, 28, "‹", UpgradeAction.Previous);
    private readonly UiButton<UpgradeAction> _next = new(44, 28, "›", UpgradeAction.Next);
    private readonly UiButton<UpgradeAction> _oreMinus = new(28, 24, "-", UpgradeAction.OreMinus);
    private readonly UiButton<UpgradeAction> _orePlus = new(28, 24, "+", UpgradeAction.OrePlus);
    private readonly UiButton<UpgradeAction> _fragMinus = new(28, 24, "-", UpgradeAction.FragMinus);
    private readonly UiButton<UpgradeAction> _fragPlus = new(28, 24, "+", UpgradeAction.FragPlus);
    /// <summary>
    /// Starts at -1 so the weapon tab does not look in sync with any inventory revision yet; the
    /// gem and oil revisions below start the same way.
    /// </summary>
    private long _inventoryRevision = -1;
    private long _cooldownSecond = -1;
    private string _status = string.Empty;
    private readonly UiSlider _fragmentSlider = new(470, 28, 0, 1, 0);
    private readonly TextEditor _fragmentEditor = new();
    /// <summary>
    /// Shares UpgradeAction.Choose with _choose, so the action value alone does not tell these two
    /// buttons apart.
    /// </summary>
    private readonly UiButton<UpgradeAction> _maximum = new(64, 28, "Max", UpgradeAction.Choose);
    private readonly UiTextureCache _cache = new();
    private readonly UiTabControl<FragmentTab> _fragmentTabs = new(620, 8, new UiTab<FragmentTab>(FragmentTab.Items, "Fragment items"), new UiTab<FragmentTab>(FragmentTab.Upgrade, "Upgrade fragments"));
    /// <summary>
    /// Fifteen fragment-item slots, each holding an inventory item id or null when the slot is
    /// empty.
    /// </summary>
    private readonly long?[] _fragmentItems = new long?[15];
    private readonly UiTextureCache _fragmentForeground = new();
    private int _conversionGrade = 1;
    private readonly UiComboBox<long> _gems = new(430, 58, 58, 5, new UiComboOption<long>(0, ""));
    private readonly UiComboBox<int> _gemTarget = new(166, 30, 30, 6, new UiComboOption<int>(1, "1 / 10"));
    private readonly TextEditor _gemLimitEditor = new();
    private readonly UiButton<UpgradeAction> _gemMaximum = new(64, 30, "Max", UpgradeAction.Choose);
    private readonly UiButton<UpgradeAction> _gemStart = new(200, 36, "", UpgradeAction.Refine);
    private long _gemInventoryRevision = -1;
    private int _gemCurrentCount = -1;
    private string _gemStatus = "";
    /// <summary>
    /// DateTime.MinValue means no refine lock is pending.
    /// </summary>
    private DateTime _refineLockedUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Three item-refine slots, each an item id or null.
    /// </summary>
    private readonly long?[] _itemRefineIds = new long?[3];
    private readonly UiCheckBox<UpgradeAction> _itemOre = new(264, 30, UpgradeAction.RefinerOre);
    private readonly UiButton<UpgradeAction> _itemChange = new(140, 28, "", UpgradeAction.Choose);
    private readonly UiButton<UpgradeAction> _itemStart = new(200, 36, "", UpgradeAction.Refine);
    /// <summary>
    /// One check box per ItemRefineType value, in the enum's declared order.
    /// </summary>
    private readonly UiCheckBox<ItemRefineType>[] _itemChoices = Enum.GetValues<ItemRefineType>().Select(bonus => new UiCheckBox<ItemRefineType>(148, 30, bonus)).ToArray();
    private readonly UiComboBox<long> _oils = new(430, 58, 58, 5, new UiComboOption<long>(0, ""));
    /// <summary>
    /// Enumerable.Range(0, 8) yields 0 through 7, so the targets run from "+0" to "+7".
    /// </summary>
    private readonly UiComboBox<int> _oilTarget = new(166, 30, 30, 8, Enumerable.Range(0, 8).Select(value => new UiComboOption<int>(value, $"+{value}")).ToArray());
    private readonly TextEditor _oilLimitEditor = new();
    private readonly UiButton<UpgradeAction> _oilMaximum = new(64, 30, "", UpgradeAction.Choose);
    private readonly UiButton<UpgradeAction> _oilStart = new(200, 36, "", UpgradeAction.Refine);
    private long _oilInventoryRevision = -1;
    private string _oilStatus = "";

    /// <summary>
    /// Styles are created before _oreInput so it can receive _buttonStyle, and the editor gets "0"
    /// before it is wrapped. RefreshText runs last, after every tab's controls exist.
    /// </summary>
    public UpgradingWindow(UiRasterizer renderer, InterfaceLanguage language, CharacterInventory inventory, ItemTextureCatalog textures, UiTextInputScope textInput) : base(660, 680, 34, 660, 680, 660, 680, null, UiWindowAnchor.Center, 0, false, true, true, false)
    { _renderer = renderer; _language = language; _inventory = inventory; _textures = textures;
        (_titleStyle, _bodyStyle, _smallStyle, _buttonStyle) = CreateStyles(renderer, language);
        _tabs = new(ContentWidth, 0, new UiTab<UpgradeTab>(UpgradeTab.Weapon, language.UpgradeWeapon), new UiTab<UpgradeTab>(UpgradeTab.Item, language.UpgradeItem), new UiTab<UpgradeTab>(UpgradeTab.Gemming, language.UpgradeGemming), new UiTab<UpgradeTab>(UpgradeTab.Oils, language.OilTab), new UiTab<UpgradeTab>(UpgradeTab.Fragmentation, language.UpgradeFragmentation));
        // The bonus combo starts on the default bonus value rather than with no selection.
        _bonus = new(280, 28, 28, 6, BonusOptions()); _bonus.SetSelected(default);
        _oreEditor.SetText("0");
        _oreInput = new(130, 28, _oreEditor, _buttonStyle, false, textInput, 10, Invalidate, OreTextChanged);
        InitializeUpgrading(textInput);
        InitializeGemming(textInput);
        InitializeOils(textInput);
        RefreshText();
    }

    /// <summary>
    /// True only while the window is open, no request is waiting, and neither a gem nor an oil run
    /// is busy. The tab must be weapon, item or gemming, or fragmentation outside conversion mode;
    /// the oils tab never accepts item clicks.
    /// </summary>
    public bool AcceptsItemSelection => IsOpen && !_waiting && !GemBusy && !OilBusy && (_tabs.Selected is UpgradeTab.Weapon or UpgradeTab.Item or UpgradeTab.Gemming || _tabs.Selected == UpgradeTab.Fragmentation && !_conversion);

    public InventoryItemSnapshot? SelectedWeapon => _weaponId is { } itemId && _inventory.TryGetItem(itemId, out var item) && IsEligible(item) ? item : null;

    public ItemTooltipItem? HoveredItem
    {
        get
        {
            // No tooltip is produced while the pointer is unknown or while the bonus, gem or
            // gem-target list is open over the content.
            if (!IsOpen || _pointer is not { } pointer || _bonus.IsExpanded || _gems.IsExpanded || _gemTarget.IsExpanded) return null;
            if (_tabs.Selected == UpgradeTab.Fragmentation) return FragmentHoveredItem(pointer);
            if (_tabs.Selected == UpgradeTab.Oils) return OilHoveredItem(pointer);
            if (_tabs.Selected is not (UpgradeTab.Weapon or UpgradeTab.Item or UpgradeTab.Gemming)) return null;
            // While the picker is open, only the visible weapon rows of the current page are
            // hit-tested, and the first row that contains the pointer gives the tooltip.
            if (_pickerOpen)
            {
                var weapons = VisibleWeapons();
                for (var visibleIndex = 0; visibleIndex < weapons.Length; visibleIndex++)
                {
                    if (!WeaponRow(visibleIndex).Contains(pointer)) continue;
                    var weapon = weapons[visibleIndex];
                    return new(weapon.Id, _inventory.GetDefinition(weapon.ItemDefinitionId), weapon.Amount, weapon.CurrentDurability, weapon.AddedStats, weapon.EnhancementStats, Progress: weapon.Progress);
                }

                return null;
            }
            if (_tabs.Selected == UpgradeTab.Item) return ItemRefineHovered(pointer);
            // Gemming and weapon share this path and differ only in which slot and which selected
            // item are used.
            var slot = _tabs.Selected == UpgradeTab.Gemming ? GemItemSlot : WeaponSlot;
            if (slot.Contains(pointer) && (_tabs.Selected == UpgradeTab.Gemming ? SelectedGemItem : SelectedWeapon) is { } source)
                return new(source.Id, _inventory.GetDefinition(source.ItemDefinitionId), source.Amount, source.CurrentDurability, source.AddedStats, source.EnhancementStats, Progress: source.Progress);
            // On the gemming tab the only other hover target is the gem combo, shown with the
            // owned gem count and id 0 because it is not one inventory item.
            if (_tabs.Selected == UpgradeTab.Gemming)
            {
                if (!_gems.Bounds.Contains(pointer) || SelectedGem is not { } gem) return null;
                return new(0, gem, GemOwned, 0, new(), new());
            }

            // Ore, fragment and refiner definitions depend on the selected weapon's profile,
            // falling back to the belt profile when no weapon is selected.
            var profile = (SelectedWeapon, _inventory.BeltProfile) switch { ({ } selected, _) => _inventory.GetDefinition(selected.ItemDefinitionId).Profile, (_, { } belt) => belt };
            if (OreSlot.Contains(pointer) && OreDefinition(profile) is { } ore) return new(0, ore, _oreOwned, 0, new(), new());
            // The fragment shown is the one for RequiredGrade, so the tooltip follows the grade
            // the current weapon needs.
            if (FragSlot.Contains(pointer) && FragmentDefinition(RequiredGrade, profile) is { } fragment) return new(0, fragment, _fragmentOwned, 0, new(), new());
            if (RefinerSlot.Contains(pointer) && RefinerOreDefinition(profile) is { } refiner) return new(0, refiner, _refinerOwned, 0, new(), new());
            return null;
        }
    }

    /// <summary>
    /// Returns false without changes when selection is not accepted. Gemming, item and
    /// fragmentation each use their own handler; otherwise the item must exist and be eligible
    /// before it becomes the weapon.
    /// </summary>
    public bool SelectInventoryItem(long itemId)
    {
        if (!AcceptsItemSelection) return false;
        if (_tabs.Selected == UpgradeTab.Gemming) return SelectGemItem(itemId);
        if (_tabs.Selected == UpgradeTab.Item) return SelectRefineItem(itemId);
        if (_tabs.Selected == UpgradeTab.Fragmentation) return SelectFragmentItem(itemId);
        if (!_inventory.TryGetItem(itemId, out var item) || !IsEligible(item)) return false;
        _weaponId = itemId;
        // The review request, fragment amount, ore amount and refiner choice are all reset, so
        // amounts chosen for a previous weapon do not carry over.
        _reviewRequest = null;
        _fragmentSlider.SetValue(0);
        UpdateFragmentText();
        _pickerOpen = false;
        _ore.SetValue(0); _refinerOre.IsChecked = false; UpdateOreText();
        RefreshInventory();
        Invalidate();
        UiButtonFeedback.Play();
        return true;
    }

    /// <summary>
    /// Reads and clears the slot-click flag in one step, so each click is reported once; a second
    /// call returns false until the slot is clicked again.
    /// </summary>
    public bool TakeWeaponSlotClick()
    {
        var clicked = _slotClicked;
        _slotClicked = false;
        return clicked;
    }

    /// <summary>
    /// Resets to the first page, collapses every dropdown and drops text focus so keystrokes do not
    /// go to a hidden input while the picker covers the tab.
    /// </summary>
    public void OpenWeaponPicker()
    {
        _pickerOpen = true;
        _page = 0;
        _bonus.Collapse(); _gems.Collapse(); _gemTarget.Collapse();
        _gemLimitInput.SetFocused(false); _oreInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// Both texture caches must be cleared together; clearing only one would leave the other
    /// showing stale content.
    /// </summary>
    public void Invalidate()
    {
        _cache.Invalidate();
        _fragmentForeground.Invalidate();
    }

    /// <summary>
    /// New styles are built before the old ones are disposed. Every text input is then rebound to
    /// the new _buttonStyle, and the gem and count styles are rebuilt for the new locale and
    /// reading direction.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        var styles = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _bodyStyle, _smallStyle, _buttonStyle) = styles;
        _oreInput.SetTextStyle(_buttonStyle);
        _fragmentInput.SetTextStyle(_buttonStyle);
        _gemLimitInput.SetTextStyle(_buttonStyle);
        _oilLimitInput.SetTextStyle(_buttonStyle);
        _language = language;
        _gemHeadingStyle.Dispose(); _gemCountStyle.Dispose(); _gemTargetStyle.Dispose();
        CreateGemStyles();
        _countStyle.Dispose();
        _countStyle = renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Trailing, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center);
        // Bonus option labels come from the language, so the options are rebuilt before the text
        // refresh and redraw.
        _bonus.SetOptions(BonusOptions());
        RefreshText();
        Invalidate();
    }

    /// <summary>
    /// The window frame is arranged first, then the controls, so they are placed against the
    /// updated window area.
    /// </summary>
    public override void Arrange(UiViewport viewport)
    {
        ArrangeWindow(viewport);
        ArrangeControls();
    }
}
