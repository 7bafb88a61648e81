namespace PrivoRa.Client.World;

/// <summary>
/// The section of the Mir 3 magic presentation table that an effect number belongs to.
/// </summary>
internal enum Mir3MagicPresentationSection
{
    Magic,
    Spell,
    Explosion
}
