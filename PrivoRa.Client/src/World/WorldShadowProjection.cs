namespace PrivoRa.Client.World;

/// <summary>
/// How a shadow is drawn: its own authored texture, the body drawn flat in black, or the body
/// squashed to half height and sheared sideways.
/// </summary>
internal enum WorldShadowProjection
{
    Authored,
    Flat,
    Projected
}
