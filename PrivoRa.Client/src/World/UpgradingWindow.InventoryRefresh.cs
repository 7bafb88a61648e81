using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Keeps the weapon tab in step with the selection and the inventory: the picker stays on a
    /// page that holds items, owned ores follow the chosen weapon's profile (the belt profile
    /// without one) and the ore amount never exceeds them; the gem and oil controls follow too. A
    /// new inventory revision also drops stale item-refine choices and fragment items and redraws.
    /// </summary>
    private void RefreshInventory()
    {
        _page = Math.Clamp(_page, 0, Math.Max(0, Weapons().Count() - 1) / WeaponsPerPage);
        MirProfile profile = SelectedWeapon is { } selected ? _inventory.GetDefinition(selected.ItemDefinitionId).Profile : _inventory.BeltProfile;
        _oreOwned = OwnedMaterial(OreDefinition(profile));
        _refinerOwned = OwnedMaterial(RefinerOreDefinition(profile));
        int ore = _ore.Value;
        _ore.SetRange(0, Math.Max(1, _oreOwned));
        _ore.SetValue(Math.Min(ore, _oreOwned));
        // The text is rewritten only when clamping changed the amount, so typing is not disturbed.
        if (_ore.Value != ore) UpdateOreText();
        if (_refinerOwned == 0) _refinerOre.IsChecked = false;
        RefreshUpgradeControls();
        RefreshGemming();
        RefreshOils();
        if (_inventoryRevision == _inventory.Revision) return;
        _inventoryRevision = _inventory.Revision;
        RefreshItemRefine();
        ReconcileFragmentItems();
        Invalidate();
    }

    /// <summary>
    /// Carried units of one material definition, summed as long and capped at int; none without a
    /// definition.
    /// </summary>
    private int OwnedMaterial(ItemDefinition? material) => material is { } definition
        ? (int)Math.Min(int.MaxValue, _inventory.Items.Where(item => item.ItemDefinitionId == definition.Id).Sum(item => (long)item.Amount))
        : 0;

    /// <summary>
    /// Reads the chosen item's gem count, lists the owned gems that can upgrade it and the targets
    /// above its count, and sets the controls: while a run is busy the lists are locked, and the
    /// start button cancels an active run or starts only when a run can.
    /// </summary>
    private void RefreshGemming()
    {
        InventoryItemSnapshot? item = SelectedGemItem;
        int current = item?.Progress.GemUpgrades ?? 0;
        // Options are rebuilt only when the inventory or item changed, since rebuilding collapses
        // an open list.
        if (_gemInventoryRevision != _inventory.Revision)
        {
            _gemInventoryRevision = _inventory.Revision;
            ItemDefinition? target = item is { } chosen ? _inventory.GetDefinition(chosen.ItemDefinitionId) : null;
            UiComboOption<long>[] gems = _inventory.Items.Select(owned => owned.ItemDefinitionId).Distinct()
                .Select(_inventory.GetDefinition)
                .Where(gem => target is { } upgraded ? GemRules.CanUpgrade(gem, upgraded) : GemRules.IsGem(gem))
                .OrderBy(gem => gem.Shape).ThenBy(gem => gem.Name)
                .Select(gem => new UiComboOption<long>(gem.Id, gem.Name))
                .ToArray();
            _gems.SetOptions(gems.Length == 0 ? new[] { new UiComboOption<long>(0, "") } : gems);
        }
        if (_gemCurrentCount != current)
        {
            _gemCurrentCount = current;
            int first = Math.Min(current + 1, GemRules.MaximumUpgrades);
            _gemTarget.SetOptions(Enumerable.Range(first, GemRules.MaximumUpgrades - first + 1)
                .Select(value => new UiComboOption<int>(value, $"{value} / {GemRules.MaximumUpgrades}")).ToArray());
        }
        bool active = _gemRun is { IsActive: true };
        _gems.IsEnabled = !GemBusy;
        _gemTarget.IsEnabled = !GemBusy;
        _gemMaximum.IsEnabled = !GemBusy && GemOwned > 0;
        _gemStart.Text = active ? _language.Cancel : "Start gemming";
        _gemStart.IsEnabled = active || !GemBusy && CanStartGemming;
    }

    /// <summary>
    /// Lists the owned oils the belt profile can use and sets the controls the way RefreshGemming
    /// does for gems.
    /// </summary>
    private void RefreshOils()
    {
        if (_oilInventoryRevision != _inventory.Revision)
        {
            _oilInventoryRevision = _inventory.Revision;
            UiComboOption<long>[] oils = _inventory.Items.Select(owned => owned.ItemDefinitionId).Distinct()
                .Select(_inventory.GetDefinition)
                .Where(IsUsableOil)
                .OrderBy(oil => oil.Name)
                .Select(oil => new UiComboOption<long>(oil.Id, oil.Name))
                .ToArray();
            _oils.SetOptions(oils.Length == 0 ? new[] { new UiComboOption<long>(0, "") } : oils);
        }
        bool active = _oilRun is { IsActive: true };
        _oils.IsEnabled = !OilBusy;
        _oilTarget.IsEnabled = !OilBusy;
        _oilMaximum.Text = "Max";
        _oilMaximum.IsEnabled = !OilBusy && !GemBusy && OilOwned > 0;
        _oilStart.Text = active ? _language.Cancel : "Start oiling";
        _oilStart.IsEnabled = active || !OilBusy && CanStartOils;
    }
}
