/*
 * Maps a monster's profile, image and AI kind to the defence stats its attack is checked against
 * (AC, AMC, both or none), and decides whether a monster may be hit physically. The public entry
 * point picks the Mir2 or Mir3 table by profile and casts the raw ushort codes to that profile's
 * enums; the Mir3 table ignores the image. Within each table, earlier checks win: listed AI kinds
 * such as Tree return None first, then image rules, then AI rules. Last, the attack element picks
 * AC for non-elemental attacks and AMC otherwise.
 */
using PrivoRa.Shared.World;

namespace PrivoRa.Shared;

/// <summary>
/// Shared projection of the two supported retail monster-defence schemes.
/// </summary>
public static class MonsterAttackRules
{
    /// <summary>
    /// Returns the defence schemes that apply against a monster's attack.
    /// Elemental monster attacks without a specific rule use the magic-evasion scheme.
    /// </summary>
    public static MonsterAttackDefences GetImplementedDefences(
        MirProfile profile,
        ushort image,
        ushort ai,
        CombatElement attackElement)
    {
        // Any profile other than Mir2 goes to the Mir3 table. The casts do no range check, so an
        // unknown code misses every named case and reaches the element fallback.
        return profile == MirProfile.Mir2
            ? GetMir2ImplementedDefences((Mir2MonsterImage)image, (Mir2MonsterAI)ai, attackElement)
            : GetMir3ImplementedDefences((Mir3MonsterAI)ai, attackElement);
    }

    /// <summary>
    /// A living monster is a target when it is a scarecrow or not controlled;
    /// a controlled monster is a target only when the combat rules allow attacking it.
    /// </summary>
    public static bool IsEligiblePhysicalTarget(
        bool isDead,
        bool isControlled,
        bool isScarecrow,
        AttackMode attackMode,
        bool ownedBySelf,
        bool sharesGroup,
        bool sharesGuild,
        bool ownerIsRedBrown)
    {
        // Short-circuit order matters: dead monsters are rejected first, and the combat-rule check
        // runs only for a controlled non-scarecrow. Example: a living controlled scarecrow is
        // eligible whatever the attack mode.
        return !isDead && (isScarecrow || !isControlled || CombatRules.CanAttackControlledTarget(
            attackMode,
            ownedBySelf,
            sharesGroup,
            sharesGuild,
            ownerIsRedBrown));
    }

    private static MonsterAttackDefences GetMir2ImplementedDefences(
        Mir2MonsterImage image,
        Mir2MonsterAI ai,
        CombatElement attackElement)
    {
        // These AI kinds return None before any image rule, so a HolyDeva image with Tree AI still
        // gets no defence.
        if (ai is Mir2MonsterAI.Tree or Mir2MonsterAI.Trainer or Mir2MonsterAI.NestSpawner or Mir2MonsterAI.DevilNode)
            return MonsterAttackDefences.None;

        if (image == Mir2MonsterImage.HolyDeva)
            return MonsterAttackDefences.AMC;

        // Image rules come before AI rules: a listed image yields AMC even when its AI would map
        // to AC or AC|AMC below.
        if (image is Mir2MonsterImage.VisceralWorm or Mir2MonsterImage.SpiderBat or Mir2MonsterImage.CaveMaggot
            or Mir2MonsterImage.WedgeMoth or Mir2MonsterImage.Dung or Mir2MonsterImage.Woomataurus
            or Mir2MonsterImage.RedMoonEvil or Mir2MonsterImage.ZumaTaurus or Mir2MonsterImage.SandWorm)
        {
            return MonsterAttackDefences.AMC;
        }

        // Example: LineAttack with the ElectricZombie image gives AMC and with other images AC; an
        // unlisted AI gives AC when the element is None, and AMC for any other element.
        return ai switch
        {
            Mir2MonsterAI.BanyaLeftGuard or Mir2MonsterAI.BanyaRightGuard or Mir2MonsterAI.CrystalSpider
                or Mir2MonsterAI.FrostTiger or Mir2MonsterAI.SpiritFiend or Mir2MonsterAI.Khazard
                or Mir2MonsterAI.RedThunderZuma or Mir2MonsterAI.KingScorpion or Mir2MonsterAI.DarkDevil
                or Mir2MonsterAI.GreatFoxSpirit or Mir2MonsterAI.DarkDevourer or Mir2MonsterAI.Yimoogi
                or Mir2MonsterAI.Behemoth
                => MonsterAttackDefences.AC | MonsterAttackDefences.AMC,
            Mir2MonsterAI.UmaKing or Mir2MonsterAI.ArchLichTaedu or Mir2MonsterAI.ZumaKing or Mir2MonsterAI.EmperorSaWoo
                => MonsterAttackDefences.AC | MonsterAttackDefences.AMC,
            Mir2MonsterAI.LordNiJae => MonsterAttackDefences.AMC,
            Mir2MonsterAI.RedMoonTheFallen => MonsterAttackDefences.AC,
            Mir2MonsterAI.LineAttack => image == Mir2MonsterImage.ElectricZombie
                ? MonsterAttackDefences.AMC
                : MonsterAttackDefences.AC,
            Mir2MonsterAI.SpittingSpider or Mir2MonsterAI.Larva or Mir2MonsterAI.VenomSpider or Mir2MonsterAI.FlamingWooma
                or Mir2MonsterAI.FoxElement or Mir2MonsterAI.CloudElement or Mir2MonsterAI.TrapRock
                or Mir2MonsterAI.RedFox or Mir2MonsterAI.WhiteFox or Mir2MonsterAI.GreenPoisonOnHit
                => MonsterAttackDefences.AMC,
            Mir2MonsterAI.BlackFox => MonsterAttackDefences.AC,
            _ => attackElement == CombatElement.None ? MonsterAttackDefences.AC : MonsterAttackDefences.AMC,
        };
    }

    private static MonsterAttackDefences GetMir3ImplementedDefences(
        Mir3MonsterAI ai,
        CombatElement attackElement)
    {
        // Mir3 has no image rules, so after these AI kinds return None, the switch alone decides.
        if (ai is Mir3MonsterAI.Tree or Mir3MonsterAI.NetherworldGate or Mir3MonsterAI.JinamStoneGate)
            return MonsterAttackDefences.None;

        return ai switch
        {
            Mir3MonsterAI.BanyaLeftGuard or Mir3MonsterAI.Werewolf or Mir3MonsterAI.JinchonDevil
                or Mir3MonsterAI.IcySpiritWarrior or Mir3MonsterAI.IcySpiritGeneral or Mir3MonsterAI.OxFeralGeneral
                or Mir3MonsterAI.BanyoCaptain or Mir3MonsterAI.QueenOfDawn or Mir3MonsterAI.EnragedArchLichTaedu
                => MonsterAttackDefences.AC | MonsterAttackDefences.AMC,
            Mir3MonsterAI.ApparitionSoldier => MonsterAttackDefences.AC,
            Mir3MonsterAI.EscortCommander or Mir3MonsterAI.LordNiJae => MonsterAttackDefences.AMC,
            Mir3MonsterAI.RedMoonTheFallen => MonsterAttackDefences.AC,
            Mir3MonsterAI.SpittingSpider or Mir3MonsterAI.Larva or Mir3MonsterAI.PinkGoddess
                or Mir3MonsterAI.GreenGoddess => MonsterAttackDefences.AMC,
            _ => attackElement == CombatElement.None ? MonsterAttackDefences.AC : MonsterAttackDefences.AMC,
        };
    }
}
