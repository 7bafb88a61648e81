/*
 * Checks the frame that carries one of a watched player's messages to an observer. Write lays out
 * a two-byte message id, a four-byte payload length and then the payload, and Read returns the
 * same id and bytes. The tests also pin which messages may be wrapped or forwarded. They check
 * that the public inventory copy leaves out storage and companion items while the source snapshot
 * keeps them.
 */
using System.IO;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Xunit;
using static PrivoRa.Tests.Shared.Wire;

namespace PrivoRa.Tests.Client.Rankings;

/// <summary>What the watched player's stream may show an observer, as Shared wraps it.</summary>
public sealed class ObservationFrameTests
{
    [Fact]
    public void AFrame_IsWrappedAsIdLengthAndPayload_AndReadBack()
    {
        var inner = Bytes(new ObjectMovementMessage(12, 40, 41, MapDirection.Up, 1, false).Write);

        var wrapped = Bytes(new ObservationFrameMessage(NetworkMessageId.ObjectMovement, inner).Write);

        // The offsets follow the layout: the id is at byte 0, the length at byte 2 and the payload
        // from byte 6, so this frame is six bytes longer than the movement payload.
        Assert.Equal((ushort)NetworkMessageId.ObjectMovement, BitConverter.ToUInt16(wrapped, 0));
        Assert.Equal(inner.Length, BitConverter.ToInt32(wrapped, 2));
        Assert.Equal(inner, wrapped.Skip(6).ToArray());
        var read = ObservationFrameMessage.Read(wrapped);
        Assert.Equal(NetworkMessageId.ObjectMovement, read.MessageId);
        Assert.Equal(inner, read.Payload);
        Assert.Equal(new ObjectMovementMessage(12, 40, 41, MapDirection.Up, 1, false), ObjectMovementMessage.Read(read.Payload));
    }

    [Fact]
    public void OnlyWhatABystanderCouldSee_IsWrapped_AndAWrongFrameIsRefused()
    {
        var whisper = Bytes(new ChatReceivedMessage(3, ChatMessageType.WhisperIncoming, "Ann", "hi").Write);
        var local = Bytes(new ChatReceivedMessage(3, ChatMessageType.Local, "Ann", "hi").Write);
        // CanWrap looks at the payload as well as the id: the same ChatReceived id is refused for
        // a whisper and allowed for local chat.
        Assert.False(ObservationFrameMessage.CanWrap(NetworkMessageId.ChatReceived, whisper));
        Assert.True(ObservationFrameMessage.CanWrap(NetworkMessageId.ChatReceived, local));
        // Write applies the same rule and throws InvalidDataException rather than emitting a
        // frame, for the whisper and for MovementResult even with an empty payload.
        Assert.Throws<InvalidDataException>(() => Bytes(new ObservationFrameMessage(NetworkMessageId.ChatReceived, whisper).Write));
        Assert.Throws<InvalidDataException>(() => Bytes(new ObservationFrameMessage(NetworkMessageId.MovementResult, []).Write));

        // The watched player's own inventory is sent to observers on its own, never forwarded.
        Assert.True(ObservationFrameMessage.CanWrap(NetworkMessageId.InventorySnapshot, []));
        // CanForwardFromTarget is narrower than CanWrap: InventorySnapshot passes CanWrap but
        // fails here, while ObjectMovement passes.
        Assert.False(ObservationFrameMessage.CanForwardFromTarget(NetworkMessageId.InventorySnapshot, []));
        Assert.True(ObservationFrameMessage.CanForwardFromTarget(NetworkMessageId.ObjectMovement, []));

        var wrapped = Bytes(new ObservationFrameMessage(NetworkMessageId.PlayerStats, [1, 2]).Write);
        // One byte past the declared two-byte payload makes Read throw, so a frame must end
        // exactly where its length says.
        Assert.Throws<InvalidDataException>(() => ObservationFrameMessage.Read([.. wrapped, 0]));
        var tooLong = Bytes(writer => { writer.WriteUInt16((ushort)NetworkMessageId.PlayerStats); writer.WriteInt32(65_531); });
        // This header declares 65,531 payload bytes and none follow; Read throws
        // InvalidDataException for it too.
        Assert.Throws<InvalidDataException>(() => ObservationFrameMessage.Read(tooLong));
    }

    [Fact]
    public void ThePublicInventory_HidesStorageAndTheCompanionBag()
    {
        var snapshot = new InventorySnapshotMessage(7, 500, 40, 80, 20,
            [new InventoryItemSnapshot(1, 1, 0, 1, 0, 0, new Stats(), new Stats(), false)], [],
            [new StorageItemSnapshot(2, 1, 0, 1, 0, 0, new Stats(), new Stats(), false)],
            [new CompanionBagItemSnapshot(3, 1, 0, 1, 0, 0, new Stats(), new Stats(), false)])
        {
            CompanionEquipment = [new CompanionBagItemSnapshot(4, 1, 0, 1, 0, 0, new Stats(), new Stats(), false)]
        };

        // The public copy keeps id, gold, capacity, carried items and companion bag capacity, and
        // empties storage, its capacity, the companion bag and the companion equipment.
        var shown = ObservationProtocol.CreatePublicInventorySnapshot(snapshot);

        Assert.Equal((7L, 500L, 40, 1, 20), (shown.CharacterId, shown.Gold, shown.Capacity, shown.Items.Count, shown.CompanionBagCapacity));
        Assert.Equal(0, shown.StorageCapacity);
        Assert.Empty(shown.Storage);
        Assert.Empty(shown.CompanionBag);
        Assert.Empty(shown.CompanionEquipment);
        // The source still holds its storage item, so the public copy is a new value and not the
        // input cleared in place.
        Assert.Single(snapshot.Storage);
    }
}
