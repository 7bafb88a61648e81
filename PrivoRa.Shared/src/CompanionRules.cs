namespace PrivoRa.Shared;

/// <summary>Law that is independent of companion content and must not drift between server and client.</summary>
public static class CompanionRules
{
    /// <summary>
    /// These values are shared by server and client; changing them on only one side makes their
    /// validation disagree.
    /// </summary>
    public const int MaximumOwned = 10;
    /// <summary>The first companion's client skin. Server content may make any unlocked skin equippable.</summary>
    public const MirProfile StarterSkinProfile = MirProfile.Mir3;
    public const int BagCapacity = 20;
    /// <summary>
    /// BagCapacity is the starting size; growth is capped at MaximumBagCapacity.
    /// </summary>
    public const int MaximumBagCapacity = 40;
    public const int DefaultMoveDelayMilliseconds = 600;
    public const int DefaultViewRange = 20;

    /// <summary>Image library used to draw companions for the given profile.</summary>
    public static World.MirImageLibrary GetLibrary(MirProfile profile) => profile switch
    {
        MirProfile.Mir2 => World.MirImageLibrary.Pet,
        MirProfile.Mir3 => World.MirImageLibrary.Mon_34,
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };
}
