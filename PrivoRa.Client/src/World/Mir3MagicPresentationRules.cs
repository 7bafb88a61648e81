using System.IO;
using PrivoRa.Client.Graphics;

namespace PrivoRa.Client.World;

/// <summary>
/// Documents and resolves the Mir3 body/blend contract used by world magic.
/// </summary>
internal static class Mir3MagicPresentationRules
{
  /// <summary>
  /// Returns the runtime library selected by <c>sm_body</c>, not by the row.
  /// </summary>
  public static string GetLibraryName(int imageFileNumber)
    => imageFileNumber switch
    {
      81 => "Magic",
      137 => "MagicEx",
      138 => "MonMagicEx",
      140 => "MonMagicEx2",
      143 => "MonMagicEx3",
      148 => "MonMagicEx4",
      158 => "MonMagicEx5",
      165 => "MonMagicEx6",
      149 => "MagicEx2",
      157 => "MagicEx3",
      197 => "MagicEx4",
      129 => "MonMagic",
      183 => "MonMagicEx8",
      _ => throw new InvalidDataException($"MInfo image file {imageFileNumber} has no runtime Magic library mapping.")
    };

  /// <summary>
  /// Maps legacy numeric blend semantics to Ametrine's texture blends.
  /// </summary>
  public static TextureBlend GetBlend(Mir3MagicPresentationDefinition definition)
    => definition.BlendKind switch
    {
      -1 or 0 => TextureBlend.Alpha,
      1 or 2 => TextureBlend.Additive,
      7 => TextureBlend.Subtractive,
      _ => throw new InvalidDataException($"Unsupported MInfo blend kind {definition.BlendKind} for effect {definition.EffectId}.")
    };

  /// <summary>
  /// Returns the normalized opacity with a no-adjustment default.
  /// </summary>
  public static float GetOpacity(Mir3MagicPresentationDefinition definition)
    => definition.Opacity > 2
      ? Math.Clamp(definition.Opacity / 255f, 0f, 1f)
      : 1f;
}
