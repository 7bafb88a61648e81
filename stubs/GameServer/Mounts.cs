// Stand-in for the PrivoRa game server: mounts. The account owns mounts bought with a character's
// gold; one may be equipped by one character, upgraded along the grade chain, and ridden (Shift+M)
// where the map allows it, which lets a run cover three cells. Also what entering and leaving the
// world means for a player's mount, companion and Hunt Gold.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;

namespace PrivoRa.GameServer;

/// <summary>A mount the account owns; AssignedCharacter is the character that has it equipped.</summary>
internal sealed class OwnedMount(long id, long definitionId)
{
    public long Id { get; } = id;
    public long DefinitionId { get; set; } = definitionId;
    public Character? AssignedCharacter { get; set; }
}

internal sealed partial class GameServer
{
    /// <summary>The most mounts one account may own, as MountStateMessage carries them.</summary>
    private const int MountCollectionLimit = 10;

    private readonly Dictionary<Account, List<OwnedMount>> _mounts = [];
    private readonly HashSet<Character> _mounted = [];
    private long _nextMountId;

    private List<OwnedMount> Mounts(Account account) =>
        _mounts.TryGetValue(account, out var mounts) ? mounts : _mounts[account] = [];

    private OwnedMount? EquippedMount(Character character) =>
        Mounts(character.Account).FirstOrDefault(mount => mount.AssignedCharacter == character);

    /// <summary>The shape others see: the equipped grade's, while riding; -1 on foot.</summary>
    private int MountShape(Character character) =>
        _mounted.Contains(character) && EquippedMount(character) is { } mount
            ? Content.Mounts.Single(grade => grade.Id == mount.DefinitionId).PresentationFor(character.Profile).Shape
            : -1;

    /// <summary>A run covers three cells only when riding; on foot a run stops at two.</summary>
    private byte AllowedDistance(Character character, byte distance) =>
        _mounted.Contains(character) ? distance : Math.Min(distance, MovementRules.RunDistance);

    private void SendMountState(Session session)
    {
        var character = session.Character!;
        var grades = Content.Mounts.Select(grade => new MountWindowEntry(grade.Id, grade.PreviousMountId, grade.Price,
            grade.EquippedStats, grade.PresentationFor(character.Profile))).ToArray();
        var mounts = Mounts(character.Account).Select(mount => new MountInstanceEntry(mount.Id, mount.DefinitionId,
            mount.AssignedCharacter?.Id ?? 0, mount.AssignedCharacter?.Name ?? string.Empty)).ToArray();
        session.Send(NetworkMessageId.MountState, new MountStateMessage(character.Gold, EquippedMount(character)?.Id ?? 0,
            _mounted.Contains(character), grades, mounts).Write);
    }

    private void PurchaseMount(Session session, MountPurchaseMessage request)
    {
        var character = session.Character!;
        var mounts = Mounts(character.Account);
        var grade = Content.Mounts.Single(value => value.PreviousMountId == 0);
        MountPurchaseResult result = request.ExpectedDefinitionId != grade.Id || request.ExpectedPrice != grade.Price ? MountPurchaseResult.Stale
            : mounts.Count >= MountCollectionLimit ? MountPurchaseResult.CollectionFull
            : character.Gold < grade.Price ? MountPurchaseResult.InsufficientGold
            : MountPurchaseResult.Success;
        session.Log($"mount purchase {request.ExpectedDefinitionId} for {request.ExpectedPrice}: {result}");
        if (result == MountPurchaseResult.Success)
        {
            SpendGold(session, grade.Price);
            mounts.Add(new(++_nextMountId, grade.Id));
        }
        session.Send(NetworkMessageId.MountPurchaseResult, new MountPurchaseResultMessage(result).Write);
        SendMountState(session);
    }

    private void UpgradeMount(Session session, MountUpgradeMessage request)
    {
        var character = session.Character!;
        var mount = Mounts(character.Account).FirstOrDefault(value => value.Id == request.MountId);
        var next = mount is null ? (MountDefinition?)null
            : Content.Mounts.Where(grade => grade.PreviousMountId == mount.DefinitionId).Select(grade => (MountDefinition?)grade).SingleOrDefault();
        MountUpgradeResult result = mount is null ? MountUpgradeResult.NotOwned
            : mount.AssignedCharacter is { } holder && holder != character ? MountUpgradeResult.AlreadyInUse
            : mount.AssignedCharacter == character && _mounted.Contains(character) ? MountUpgradeResult.Mounted
            : next is null ? MountUpgradeResult.MaximumGrade
            // The window names the mount's current grade and the next grade's price.
            : request.ExpectedDefinitionId != mount.DefinitionId || request.ExpectedPrice != next.Value.Price ? MountUpgradeResult.Stale
            : character.Gold < next.Value.Price ? MountUpgradeResult.InsufficientGold
            : MountUpgradeResult.Success;
        session.Log($"mount upgrade {request.MountId}: {result}");
        if (result == MountUpgradeResult.Success)
        {
            SpendGold(session, next!.Value.Price);
            mount!.DefinitionId = next.Value.Id;
        }
        session.Send(NetworkMessageId.MountUpgradeResult, new MountUpgradeResultMessage(result).Write);
        SendMountState(session);
    }

    /// <summary>Mount id 0 unequips.</summary>
    private void EquipMount(Session session, MountEquipMessage request)
    {
        var character = session.Character!;
        var mount = Mounts(character.Account).FirstOrDefault(value => value.Id == request.MountId);
        MountEquipResult result = _mounted.Contains(character) ? MountEquipResult.Mounted
            : request.MountId != 0 && mount is null ? MountEquipResult.NotOwned
            : mount?.AssignedCharacter is { } holder && holder != character ? MountEquipResult.AlreadyInUse
            : MountEquipResult.Success;
        session.Log($"mount equip {request.MountId}: {result}");
        if (result == MountEquipResult.Success)
        {
            if (EquippedMount(character) is { } previous) previous.AssignedCharacter = null;
            if (mount is not null) mount.AssignedCharacter = character;
        }
        session.Send(NetworkMessageId.MountEquipResult, new MountEquipResultMessage(result).Write);
        SendMountState(session);
    }

    /// <summary>Shift+M: mounts or dismounts; everyone on the map sees the new shape.</summary>
    private void ToggleMount(Session session, MountToggleMessage request)
    {
        if (session.Stage != ConnectionStage.Game) return;
        var character = session.Character!;
        var result = EquippedMount(character) is null ? MountToggleResult.NoMountEquipped
            : !_mounted.Contains(character) && !Content.Maps.Single(map => map.Id == character.MapId).MountsAllowed ? MountToggleResult.MapRestricted
            : MountToggleResult.Success;
        if (result == MountToggleResult.Success && !_mounted.Remove(character)) _mounted.Add(character);
        session.Log($"mount toggle: {result}, mounted {_mounted.Contains(character)}");
        session.Send(NetworkMessageId.MountToggleResult, new MountToggleResultMessage(request.Sequence, result, _mounted.Contains(character)).Write);
        if (result != MountToggleResult.Success) return;
        var changed = new PlayerMountChangedMessage(session.ObjectId, MountShape(character));
        session.Send(NetworkMessageId.PlayerMountChanged, changed.Write);
        Broadcast(session, NetworkMessageId.PlayerMountChanged, changed.Write);
    }

    /// <summary>
    /// A player who has loaded a map: the rider stays mounted where the map allows it (the client
    /// learns it again, as GameReady carries no mount) and gets off where it does not; its
    /// companion appears; its time in the game starts counting toward Hunt Gold.
    /// </summary>
    private void EnteredWorld(Session session)
    {
        var character = session.Character!;
        if (_mounted.Contains(character) && !Content.Maps.Single(map => map.Id == character.MapId).MountsAllowed)
        {
            _mounted.Remove(character);
            Broadcast(session, NetworkMessageId.PlayerMountChanged, new PlayerMountChangedMessage(session.ObjectId, -1).Write);
        }
        else if (_mounted.Contains(character))
            session.Send(NetworkMessageId.PlayerMountChanged, new PlayerMountChangedMessage(session.ObjectId, MountShape(character)).Write);
        ShowCompanions(session);
        _huntGoldCountedUntil.TryAdd(session, DateTime.UtcNow);
    }

    /// <summary>Leaving the world, the rider gets off, the companion goes and the time played counts toward Hunt Gold.</summary>
    private void LeftWorld(Session session)
    {
        _mounted.Remove(session.Character!);
        Dismiss(session, toOwner: false);
        if (_huntGoldCountedUntil.ContainsKey(session)) EarnHuntGold(session);
        _huntGoldCountedUntil.Remove(session);
    }


    /// <summary>Takes the price from the character's gold, which the caller has checked, and shows the bag's gold.</summary>
    private static void SpendGold(Session session, long amount)
    {
        ChangeGold(session.Character!, -amount);
        SendInventory(session);
    }
}
