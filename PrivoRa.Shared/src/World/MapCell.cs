namespace PrivoRa.Shared.World;

/// <summary>
/// Map cell containing gameplay collision, light, and up to three layers.
/// </summary>
public readonly record struct MapCell(
    bool Blocked,
    byte Light,
    MapLayer? Floor,
    MapLayer? Middle,
    MapLayer? Front);

/// <summary>
/// Reference to a decoded Ametrine map library image.
/// </summary>
public readonly record struct MapLayer
{
    /// <summary>
    /// Rejects negative IDs and indexes, and DrawOnFloor without Blend. MapFile.ReadLayer relies on
    /// these ArgumentExceptions to reject bad file data.
    /// </summary>
    public MapLayer(
        int libraryId,
        int imageIndex,
        byte animationFrameCount = 0,
        bool blend = false,
        bool ignoreImageOffset = false,
        bool drawOnFloor = false)
    {
        if (libraryId < 0)
            throw new ArgumentOutOfRangeException(nameof(libraryId), "Map library IDs cannot be negative.");
        if (imageIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(imageIndex), "Map image indexes cannot be negative.");
        // DrawOnFloor is only meaningful for a blended layer, so the combination without Blend is
        // refused.
        if (drawOnFloor && !blend)
            throw new ArgumentException("Only blended map layers can be drawn on the floor.", nameof(drawOnFloor));

        LibraryId = libraryId;
        ImageIndex = imageIndex;
        AnimationFrameCount = animationFrameCount;
        Blend = blend;
        IgnoreImageOffset = ignoreImageOffset;
        DrawOnFloor = drawOnFloor;
    }

    /// <summary>
    /// Map-library identifier.
    /// </summary>
    public int LibraryId { get; }

    /// <summary>
    /// Absolute image index inside the map library.
    /// </summary>
    public int ImageIndex { get; }

    /// <summary>
    /// Number of animation frames.
    /// </summary>
    public byte AnimationFrameCount { get; }

    /// <summary>
    /// Whether the layer is blended.
    /// </summary>
    public bool Blend { get; }

    /// <summary>
    /// Whether to ignore the image's stored draw offset.
    /// </summary>
    public bool IgnoreImageOffset { get; }

    /// <summary>
    /// Whether the blended layer is drawn on the floor.
    /// </summary>
    public bool DrawOnFloor { get; }
}
