namespace PrivoRa.Shared.Networking;

/// <summary>
/// Describes the placement or removal of one visible server-owned Magic effect.
/// </summary>
/// <param name="Kind">The event classification.</param>
/// <param name="Magic">The source Magic.</param>
/// <param name="ObjectId">The server-scoped effect identifier.</param>
/// <param name="X">The cell X coordinate, or -1 for removal.</param>
/// <param name="Y">The cell Y coordinate, or -1 for removal.</param>
/// <param name="DurationMilliseconds">The server lifetime for placement, or zero for removal.</param>
/// <param name="Variant">The deterministic shared visual variant for Mir2 Fire Wall, or zero for events without one.</param>
/// <param name="SourceObjectId"> 0 for area effects,the visible caster object for Mir2 Fire Wall origin placement, and the visible relocation target for Mir2 Flash Dash marker placement.</param>
/// <param name="Presentation"> <see cref="MagicEffectPresentation.Forward"/> for the outer Flash Dash visual, <see cref="MagicEffectPresentation.Return"/> for the synchronized return visual, <see cref="MagicEffectPresentation.Cancelled"/> for a nonempty observed return cancellation, otherwise <see cref="MagicEffectPresentation.EffectOnly"/>.</param>
/// <param name="RelocationCancelledSequence">For <see cref="MagicEffectEventKind.Placed"/> with <see cref="MagicEffectPresentation.Cancelled"/>, the visible target's nonnegative effective cancelled Flash Dash cast sequence; otherwise null and written as -1.</param>
public readonly record struct MagicEffectEventMessage(
    MagicEffectEventKind Kind,
    MagicType Magic,
    long ObjectId,
    int X,
    int Y,
    int DurationMilliseconds,
    byte Variant = 0,
    long SourceObjectId = 0,
    MagicEffectPresentation Presentation = MagicEffectPresentation.EffectOnly,
    int? RelocationCancelledSequence = null)
{
    /// <summary>
    /// Writes this event without packet namespace or type identifier fields.
    /// </summary>
    /// <param name="writer">The destination packet writer.</param>
    public void Write(PacketWriter writer)
    {
        // Kind and Presentation are narrowed to single bytes, so their enums must stay within byte
        // range for a reader to recover them.
        writer.WriteByte((byte)Kind);
        writer.WriteInt32((int)Magic);
        writer.WriteInt64(ObjectId);
        writer.WriteInt32(X);
        writer.WriteInt32(Y);
        writer.WriteInt32(DurationMilliseconds);
        // Variant is written even when unused, keeping the body at a fixed layout whatever the
        // Kind.
        writer.WriteByte(Variant);
        // Zero means no source object, as for area effects; a nonzero value names the caster or
        // relocation target.
        writer.WriteInt64(SourceObjectId);
        writer.WriteByte((byte)Presentation);
        // A null sequence is encoded as -1, which is why a real cancelled sequence must be
        // nonnegative; a reader treats -1 as null, for example null writes -1 and 7 writes 7.
        writer.WriteInt32(RelocationCancelledSequence ?? -1);
    }

    /// <summary>
    /// Reads a payload written by <see cref="Write"/>, in the same field order.
    /// </summary>
    public static MagicEffectEventMessage Read(ReadOnlySpan<byte> payload)
    {
        var reader = new PacketReader(payload);
        var message = new MagicEffectEventMessage(
            (MagicEffectEventKind)reader.ReadByte(),
            (MagicType)reader.ReadInt32(),
            reader.ReadInt64(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadInt32(),
            reader.ReadByte(),
            reader.ReadInt64(),
            (MagicEffectPresentation)reader.ReadByte(),
            reader.ReadInt32() is var sequence and not -1 ? sequence : null);
        reader.Complete();
        return message;
    }
}
