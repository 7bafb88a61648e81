namespace PrivoRa.Client.World;

/// <summary>
/// The shadow a monster presentation asks for. None draws no shadow; every other value draws the
/// shadow carried by the frame's image data, authored or generated from its shadow type.
/// </summary>
internal enum MonsterShadowPresentation
{
    None,
    Default,
    Monster,
    Rectangular,
    RuntimeMetadata,
    StandStrike
}
