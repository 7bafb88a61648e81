/*
 * Applies server results and refreshed world knowledge to the scene. A belt-shortcut result needs
 * a pending request that was already sent: it is dropped on failure or marked accepted on success,
 * then item interaction is resynced. Appearance messages resolve the local user or one remote
 * player by object id and call the renderer only for fields that changed. World-knowledge updates
 * resync navigation, cancel travel to maps that have no history, and refresh the windows, ambient
 * light and minimap.
 */
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    public void Apply(BeltShortcutConfigureResultMessage message)
    {
        // This throws both when nothing is pending and when a configuration exists but its request
        // has not been sent yet.
        if (_pendingBeltConfiguration is not { RequestSent: true })
            throw new InvalidDataException("A belt-shortcut result arrived without a pending request.");
        if (message.Result != BeltShortcutConfigureResult.Success) _pendingBeltConfiguration = null;
        else _pendingBeltConfiguration = _pendingBeltConfiguration.Value with { Accepted = true };
        SyncItemInteraction();
    }

    public void Apply(PlayerAppearanceMessage message)
    {
        UserObject user = _user ?? throw new InvalidOperationException("The game scene has no active user.");
        PlayerObject player = message.ObjectId == user.ObjectId ? user
            : _objects.OfType<RemotePlayerObject>().SingleOrDefault(value => value.ObjectId == message.ObjectId)
            ?? throw new InvalidDataException("The player appearance names an absent player.");
        // This is computed before ApplyIdentity, because afterwards the player's name and hair
        // would already match the message.
        bool identity = player.Name != message.Name || player.Appearance.Hair != message.Hair
            || player.Appearance.HairColour != message.HairColour;
        player.ApplyIdentity(message.Name, message.Hair, message.HairColour);
        if (ReferenceEquals(player, user)) _equipmentWindow?.UpdateHair(message.Hair, message.HairColour);
        // If nothing differs, this returns before equipment is applied and before any renderer
        // work.
        if (!identity && player.Appearance.WeaponShape == message.WeaponShape
            && player.Appearance.WeaponColour == message.WeaponColour
            && player.Appearance.ArmourShape == message.ArmourShape
            && player.Appearance.ArmourColour == message.ArmourColour
            && player.Appearance.ArmourImage == message.ArmourImage
            && player.Appearance.Light == message.Light) return;
        // Light is left out here, so a change to Light alone skips ApplyAppearance and only
        // invalidates lighting.
        bool visuals = identity || player.Appearance.WeaponShape != message.WeaponShape
            || player.Appearance.WeaponColour != message.WeaponColour || player.Appearance.ArmourShape != message.ArmourShape
            || player.Appearance.ArmourColour != message.ArmourColour || player.Appearance.ArmourImage != message.ArmourImage;
        bool localLight = player.Appearance.Light != message.Light;
        player.ApplyEquipmentAppearance(message.WeaponShape, message.WeaponColour,
            message.ArmourShape, message.ArmourColour, message.ArmourImage, message.Light);
        if (visuals) _renderer.ApplyAppearance(player);
        if (localLight) _renderer.InvalidateLighting();
    }

    public void ApplyWorldKnowledge(WorldKnowledgeCache knowledge)
    {
        SynchronizeWorldNavigation(knowledge, knowledge.NavigationChangedMapIds);
        // Manual travel whose goal map has lost its history is abandoned, along with travel
        // combat, auto-combat intent and map travel.
        if (_manualTravelIntent is { } manual
            && !knowledge.TryGetHistory(manual.Goal.MapId, out _))
        {
            _manualTravelIntent = null;
            CancelTravelCombat("destination-removed");
            ClearAutoCombatIntent();
            ClearMapTravel();
        }
        if (_mapTravelGoal is { } route)
        {
            // The route is rebuilt only when the navigation revision differs from the one recorded
            // after the last rebuild.
            if (!knowledge.TryGetHistory(route.MapId, out _)) ClearMapTravel();
            else if (_mapTravelNavigationRevision != knowledge.NavigationRevision)
            {
                InvalidateMapTravelRoute();
                _mapTravelNavigationRevision = knowledge.NavigationRevision;
            }
        }
        _bestiaryWindow?.ApplyWorldKnowledge();
        _mapWindow?.ApplyWorldKnowledge();
        // When the map id is 0, or the current map has no history, ambient light and the minimap
        // are left unchanged.
        if (_mapId == 0 || !knowledge.TryGetHistory(_mapId, out AccountMapHistory history)) return;
        _renderer?.ApplyAmbientLight(history.AmbientLight);
        _miniMap?.ApplyMapHistory(history);
    }
}
