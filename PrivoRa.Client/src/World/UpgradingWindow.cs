/*
 * Drives the refine and fragmentation controls of the weapon upgrade window: it counts owned
 * materials from the inventory, bounds the fragment quantity slider and text box, sets the refine
 * button's enabled state and label, and builds upgrade request messages. Requests take two clicks
 * through ReviewOrSubmit: the first stores a review request, the second moves it into the pending
 * request that the caller collects with TakeRequest. Apply takes server state, clears the waiting
 * and review flags when a result arrives, and starts a one-minute local refine lock after refine
 * results. RefreshUpgradeControls follows these state changes so flags and labels match the
 * current tab and amounts.
 */
using System.Drawing;
using System.Globalization;
using System.Numerics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

/// <summary>Permanent equipped-weapon upgrade window.</summary>
internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
    private UiTextBox _fragmentInput = null!;
    private bool _waiting;
    private decimal _points;
    private int _fragmentOwned;
    /// <summary>
    /// _request is the outgoing message handed out once by TakeRequest; _reviewRequest is a built
    /// request waiting for a second, confirming click.
    /// </summary>
    private UpgradeRequestMessage? _request, _reviewRequest;
    private const float Width = 660, Height = 680, Inset = 20, ContentWidth = 620; const int WeaponsPerPage = 6;
    private readonly CharacterInventory _inventory;
    private readonly ItemTextureCatalog _textures;
    private readonly UiRasterizer _renderer;
    private readonly UiTabControl<UpgradeTab> _tabs;
    private readonly UiComboBox<WeaponRefineType> _bonus;
    private readonly UiTextBox _oreInput;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle = null!, _bodyStyle = null!, _smallStyle = null!, _buttonStyle = null!;
    private long? _weaponId;
    private PointF? _pointer;
    private bool _pickerOpen, _slotClicked;
    private int _page, _oreOwned, _refinerOwned;
    /// <summary>
    /// Level is 0 without a selected weapon, and refining stops at 25, so both costs read 0 for a
    /// fully refined weapon.
    /// </summary>
    private int Level => SelectedWeapon?.Progress.Level ?? 0;
    private bool CanRefineWeapon => SelectedWeapon is not null && Level < 25;
    private long RefineGoldCost => CanRefineWeapon ? WeaponRefineRules.GoldRequired(Level) : 0;
    private long RefinePointsCost => CanRefineWeapon ? WeaponRefineRules.PointsRequired(Level) : 0;
    /// <summary>
    /// Clamping to 24 keeps a level-25 weapon mapped to the last grade's fragment type.
    /// </summary>
    private int RequiredGrade => WeaponRefineRules.FragmentGrade(Math.Min(Level, 24));
    private bool OnCooldown => SelectedWeapon?.Progress.IsOnCooldown(DateTime.UtcNow) == true;
    /// <summary>
    /// Remaining time is clamped at zero and formatted as hours, minutes and seconds, e.g. 90
    /// minutes left gives 01:30:00.
    /// </summary>
    private string CooldownRemaining => SelectedWeapon is { } w ? TimeSpan.FromTicks(Math.Max(0, w.Progress.RefineCooldownUtcTicks - DateTime.UtcNow.Ticks)).ToString(@"hh\:mm\:ss") : "";
    /// <summary>
    /// Reports throttling from two sources: the local lock set in Apply after a refine result, and
    /// the first minute of the weapon's refine cooldown.
    /// </summary>
    private bool IsRefineThrottled(out int remainingSeconds)
    {
        var now = DateTime.UtcNow;
        if (_refineLockedUntilUtc > now)
        {
            remainingSeconds = (int)Math.Ceiling((_refineLockedUntilUtc - now).TotalSeconds);
            return true;
        }

        if (SelectedWeapon is { } weapon && weapon.Progress.RefineCooldownUtcTicks > now.Ticks)
        {
            // Elapsed time since the cooldown began, taking the cooldown as 24 hours long; e.g.
            // 23h59m20s left gives 40 seconds elapsed.
            var penaltyStart = TimeSpan.FromHours(24).Ticks - (weapon.Progress.RefineCooldownUtcTicks - now.Ticks);
            if (penaltyStart >= 0 && penaltyStart < TimeSpan.FromMinutes(1).Ticks)
            {
                // 1 minute minus the time that has passed since the penalty started
                var remainingTime = TimeSpan.FromMinutes(1) - TimeSpan.FromTicks(penaltyStart);
                // Continuing the example, 60 minus 40 leaves 20 seconds; rounding up keeps a
                // partial second from showing as 0.
                remainingSeconds = (int)Math.Ceiling(remainingTime.TotalSeconds);
                if (remainingSeconds > 0) return true;
            }
        }

        // The out value must be set on every path, and 0 means no wait.
        remainingSeconds = 0;
        return false;
    }
    private const float FragmentCellSize = 54f;
    private ItemGrid _fragmentGrid = null!;
    private UiTextStyle _countStyle = null!;
    private UiTextBox _gemLimitInput = null!;
    private UiTextStyle _gemHeadingStyle = null!, _gemCountStyle = null!, _gemTargetStyle = null!;
    private long? _gemItemId;
    private GemmingPlan? _gemReview;
    private GemmingRun _gemRun;
    private int _itemPickSlot;
    private ItemRefineType _itemBonus;
    private ItemRefinePlan _itemReview;
    private UiTextBox _oilLimitInput = null!;
    private WeaponOilPlan? _oilReview;
    private WeaponOilRun _oilRun;
    private void InitializeUpgrading(UiTextInputScope textInput)
    {
        // Starts the text at 0 so it agrees with the slider's starting value.
        _fragmentEditor.SetText("0");
        _fragmentInput = new UiTextBox(130, 28, _fragmentEditor, _buttonStyle, false, textInput, 10, Invalidate, () =>
        {
            // NumberStyles.None rejects signs, spaces and separators, and any failed or
            // overflowing parse becomes 0; the review is dropped so a changed amount is never
            // confirmed from a stale request.
            int typed = int.TryParse(_fragmentEditor.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
            _fragmentSlider.SetValue(typed);
            _reviewRequest = null;
            RefreshUpgradeControls();
            Invalidate();
        });
        // Five by three cells; the predicate accepts only slots 0 to 14.
        _fragmentGrid = new ItemGrid(5, 3, false, () => 15, slot => slot >= 0 && slot < 15,
            GetFragmentGridItem, _textures, Invalidate, null, FragmentCellSize);
        _countStyle = _renderer.CreateTextStyle(_language.Locale, 12, Vortice.DirectWrite.TextAlignment.Trailing, _language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center);
    }
    /// <summary>
    /// Sums material amounts of the given sub-type as long and clamps to int.MaxValue; a Standard
    /// profile argument accepts every item, Standard items match any profile, and otherwise the
    /// profiles must be equal.
    /// </summary>
    private int Owned(ItemSubType type, MirProfile profile) => (int)Math.Min(int.MaxValue, _inventory.Items.Where(item => _inventory.GetDefinition(item.ItemDefinitionId) is var definition && definition.Type == ItemType.Material && definition.SubType == type && (profile == ItemProfile.Standard || definition.Profile == ItemProfile.Standard || definition.Profile == profile)).Sum(item => (long)item.Amount));
    private void UpdateFragmentText() => _fragmentEditor.SetText(_fragmentSlider.Value.ToString(CultureInfo.InvariantCulture));
    private void RefreshUpgradeControls()
    {
        bool fragmentation = _tabs.Selected == UpgradeTab.Fragmentation;
        // The fragmentation tab, or having no weapon, uses the belt profile; otherwise the
        // selected weapon's own profile decides which materials count.
        MirProfile profile = !fragmentation && SelectedWeapon is { } selected ? _inventory.GetDefinition(selected.ItemDefinitionId).Profile : _inventory.BeltProfile;
        // The fragmentation tab counts fragments of the chosen conversion grade, the weapon tab
        // those of the grade its level needs.
        _fragmentOwned = Owned(WeaponRefineRules.FragmentType(fragmentation ? _conversionGrade : RequiredGrade), profile);
        int maximum = fragmentation ? MaximumConversion : _fragmentOwned;
        int previousValue = _fragmentSlider.Value;
        // The range never shrinks below 1, but the value is still clamped to the real maximum, so
        // owning nothing leaves it at 0.
        _fragmentSlider.SetRange(0, Math.Max(1, maximum));
        _fragmentSlider.SetValue(Math.Min(_fragmentSlider.Value, maximum));
        // Text is rewritten only when clamping changed the value, so text the player typed is
        // otherwise left as it is.
        if (_fragmentSlider.Value != previousValue) UpdateFragmentText();
        _maximum.IsEnabled = !_waiting && maximum > 0;
        bool refining = !_waiting && CanRefineWeapon;
        _oreMinus.IsEnabled = refining && _ore.Value > 0;
        _orePlus.IsEnabled = refining && _ore.Value < _oreOwned;
        _fragMinus.IsEnabled = refining && _fragmentSlider.Value > 0;
        _fragPlus.IsEnabled = refining && _fragmentSlider.Value < _fragmentOwned;
        int remainingSeconds = 0;
        // The wait countdown replaces the normal label only on the weapon tab with a refinable
        // weapon.
        if (_tabs.Selected == UpgradeTab.Weapon && CanRefineWeapon && IsRefineThrottled(out remainingSeconds))
        {
            _refine.IsEnabled = false;
            _refine.Text = $"Please wait ({remainingSeconds}s)";
        }
        else
        {
            // Conversion needs an in-range count and a definition for the next grade; fragmenting
            // needs a total that fits an int, 200 gold per fragment (3 fragments need 600) and a
            // grade-1 definition; refining needs gold, points, and ore and fragment counts within
            // what is owned.
            _refine.IsEnabled = !_waiting && (fragmentation ? _conversion ? _fragmentSlider.Value > 0 && _fragmentSlider.Value <= maximum && FragmentDefinition(_conversionGrade + 1, null) is not null : FragmentTotal > 0 && FragmentTotal <= int.MaxValue && _inventory.Gold >= FragmentTotal * 200 && FragmentDefinition(1, null) is not null : CanRefineWeapon && _inventory.Gold >= RefineGoldCost && _points >= RefinePointsCost && _ore.Value > 0 && _ore.Value <= _oreOwned && _fragmentSlider.Value > 0 && _fragmentSlider.Value <= _fragmentOwned);
            // Label precedence: waiting, pending review, fragmentation mode, finished weapon,
            // active cooldown, then the localized default.
            _refine.Text = _waiting ? "Waiting…" : _reviewRequest is not null ? "Confirm" : fragmentation ? _conversion ? "Create fragments" : "Fragment items" : SelectedWeapon is { } weapon && !CanRefineWeapon ? "Refining complete" : OnCooldown ? "Refine (High Risk)" : _language.UpgradeRefineNow;
        }

    }
    /// <summary>
    /// The shared fragment text box sits beside the slider on the fragmentation tab and between the
    /// minus and plus buttons on the weapon tab.
    /// </summary>
    private void ArrangeUpgradeControls()
    {
        if (_tabs.Selected == UpgradeTab.Fragmentation)
        {
            _fragmentSlider.Arrange(R(0, 326, 430, 28), _language.FlowDirection);
            _fragmentInput.Arrange(R(446, 326, 94, 28), _language.FlowDirection);
            _maximum.Arrange(R(556, 326, 64, 28), _language.FlowDirection);
        }
        else
        {
            _oreMinus.Arrange(R(45, 290, 28, 24), _language.FlowDirection);
            _oreInput.Arrange(R(77, 290, 56, 24), _language.FlowDirection);
            _orePlus.Arrange(R(137, 290, 28, 24), _language.FlowDirection);
            _fragMinus.Arrange(R(250, 290, 28, 24), _language.FlowDirection);
            _fragmentInput.Arrange(R(282, 290, 56, 24), _language.FlowDirection);
            _fragPlus.Arrange(R(342, 290, 28, 24), _language.FlowDirection);
            _refinerOre.Arrange(R(418, 290, 195, 24), _language.FlowDirection);
        }
        _fragmentTabs.Arrange(R(0, 142, ContentWidth, 32), _language.FlowDirection);
    }
    /// <summary>
    /// A refresh carries only zero and default fields, and clears the status line.
    /// </summary>
    public void RequestRefresh() { _request = new UpgradeRequestMessage(UpgradeOperation.Refresh, 0, 0, WeaponRefineType.DC, 0, 0, false); _status = ""; }
    /// <summary>
    /// Hands the pending request out once; later calls return null until another request is set.
    /// </summary>
    public UpgradeRequestMessage? TakeRequest() { var request = _request; _request = null; return request; }
    public void Apply(UpgradingStateMessage message)
    {
        // Points arrive in tenths, e.g. 125 becomes 12.5.
        _points = message.PointsTenths / 10m;
        // An empty result is a plain state update and leaves waiting and review state untouched.
        if (message.Result.Length > 0)
        {
            _waiting = false;
            _reviewRequest = null;
            _status = message.Result;
            // Refine results start the one-minute lock that IsRefineThrottled checks first.
            if (message.Result.StartsWith("Refine"))
                _refineLockedUntilUtc = DateTime.UtcNow.AddMinutes(1);
        }

        RefreshUpgradeControls();
        Invalidate();
    }
    private bool ClickFragmentQuantity(PointF point)
    {
        // Clicks are ignored while waiting or when the current tab has nothing to act on.
        if (_waiting || (_tabs.Selected == UpgradeTab.Fragmentation ? MaximumConversion == 0 : !CanRefineWeapon)) return false;
        // The slider is arranged only on the fragmentation tab, so it takes drags only there.
        if (_tabs.Selected == UpgradeTab.Fragmentation && _fragmentSlider.Contains(point))
        {
            _fragmentSlider.BeginDrag(point);
            UpdateFragmentText();
            Invalidate();
            return true;
        }
        if (_fragmentInput.Contains(point)) { _fragmentInput.PointerDown(_renderer, point, ExtendPointerSelection); return true; }
        return false;
    }
    private void ReviewOrSubmit()
    {
        if (_reviewRequest is { } reviewed)
        {
            // Confirming moves the reviewed request out for sending and sets waiting until Apply
            // delivers a result; input focus is dropped so typing cannot change amounts meanwhile.
            _request = reviewed;
            _reviewRequest = null;
            _waiting = true;
            _status = "";
            _fragmentInput.SetFocused(false);
            _oreInput.SetFocused(false);
        }
        else if (_tabs.Selected == UpgradeTab.Weapon && SelectedWeapon is { } weapon)
        {
            // The throttle is checked when a review is built, not when it is confirmed.
            if (IsRefineThrottled(out var remainingSeconds))
            {
                _status = $"Please wait {remainingSeconds}s before refining again.";
                Invalidate();
                return;
            }
            // The weapon's current level goes into the request along with the chosen bonus,
            // amounts and refiner option.
            _reviewRequest = new UpgradeRequestMessage(UpgradeOperation.Refine, weapon.Id, weapon.Progress.Level, _bonus.Selected, _ore.Value, _fragmentSlider.Value, _refinerOre.IsChecked);
        }
        else _reviewRequest = _conversion ? new UpgradeRequestMessage(UpgradeOperation.Convert, 0, 0, WeaponRefineType.DC, 0, 0, false, _conversionGrade, _fragmentSlider.Value) : new UpgradeRequestMessage(UpgradeOperation.Fragment, 0, 0, WeaponRefineType.DC, 0, 0, false, 1, 1, [.. _fragmentItems.Where(id => id.HasValue).Select(id => id!.Value)]);
        RefreshUpgradeControls();
        Invalidate();
    }
}
