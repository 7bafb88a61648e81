/*
 * Looks up monster presentations in Presentations by a key built from profile, image and form. Get
 * throws InvalidDataException naming the missing combination, while TryGet reports a miss through
 * its return value.
 */
using System.IO;

using PrivoRa.Shared;

namespace PrivoRa.Client.World;

internal static partial class MonsterPresentationCatalog
{
    public static void Prepare()
    {
        // The count is discarded; reading it only touches Presentations ahead of the first lookup.
        _ = Presentations.Count;
    }

    public static MonsterPresentation Get(MirProfile profile, ushort image, MonsterForm form = MonsterForm.Normal)
    {
        MonsterPresentationKey key = new(profile, image, form);
        if (!Presentations.TryGetValue(key, out MonsterPresentation presentation))
        {
            throw new InvalidDataException(
                $"No monster presentation exists for {profile} {MonsterImageRules.GetName(profile, image)} {form}.");
        }

        return presentation;
    }

    public static bool TryGet(MirProfile profile, ushort image, MonsterForm form, out MonsterPresentation presentation)
        => Presentations.TryGetValue(new MonsterPresentationKey(profile, image, form), out presentation);
}
