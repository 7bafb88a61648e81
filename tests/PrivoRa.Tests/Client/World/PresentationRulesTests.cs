/*
 * Checks rules the client applies without a server: which shadow projection a shadow code selects,
 * what light a magic gives for each role, and how elemental attack and resistance change spell
 * damage. Each rule is called directly with literal inputs, and its exact result is asserted.
 */
using PrivoRa.Client.World;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using Xunit;

namespace PrivoRa.Tests.Client.World;

public sealed class PresentationRulesTests
{
    [Fact]
    public void GeneratedShadows_FollowTheShadowCode_AndUnknownCodesAreRefused()
    {
        // Code 0 yields no generated shadow at all.
        Assert.Null(WorldShadowRules.GetGeneratedProjection(0));
        Assert.Equal(WorldShadowProjection.Flat, WorldShadowRules.GetGeneratedProjection(50));
        Assert.Equal(WorldShadowProjection.Projected, WorldShadowRules.GetGeneratedProjection(49));
        // A code outside the known ones throws instead of falling back to a projection.
        Assert.Throws<InvalidDataException>(() => WorldShadowRules.GetGeneratedProjection(52));
    }

    [Fact]
    public void MagicLights_TakeTheirSizeFromTheRole_AndTheirColourFromTheMagic()
    {
        // The role is looked up first and then passed to GetLight, so the impact and the loop of
        // the same magic differ in size.
        Assert.Equal((20, 70, CombatElement.Fire),
            Mir2MagicLightRules.GetLight(MagicType.FIRESTORM, Mir2MagicLightRules.GetImpactRole(MagicType.FIRESTORM)));
        Assert.Equal((60, 60, CombatElement.Fire),
            Mir2MagicLightRules.GetLight(MagicType.FIRESTORM, Mir2MagicLightRules.GetLoopRole(MagicType.FIRESTORM)));
        // FIREBALL is expected to give a Phantom-coloured light, so the colour follows the magic's
        // own entry.
        Assert.Equal((50, 80, CombatElement.Phantom),
            Mir2MagicLightRules.GetLight(MagicType.FIREBALL, Mir2MagicLightRules.GetImpactRole(MagicType.FIREBALL)));

        // An unlisted spell still lights its impact, without colour; some loops stay dark.
        Assert.Equal((10, 35, CombatElement.None),
            Mir2MagicLightRules.GetLight(MagicType.None, Mir2MagicLightRules.GetImpactRole(MagicType.None)));
        // ELECTRICSHOCK's loop role gives null, so that loop casts no light.
        Assert.Null(Mir2MagicLightRules.GetLight(MagicType.ELECTRICSHOCK, Mir2MagicLightRules.GetLoopRole(MagicType.ELECTRICSHOCK)));
        Assert.Equal(Mir2MagicLightRole.LesserMeleeArt, Mir2MagicLightRules.GetMeleeArtRole(MagicType.CRICUT));
        // A magic with no listed melee role gets the plain MeleeArt role.
        Assert.Equal(Mir2MagicLightRole.MeleeArt, Mir2MagicLightRules.GetMeleeArtRole(MagicType.None));
    }
}

public sealed class ElementalDamageTests
{
    [Fact]
    public void ElementalSpell_LosesTenPercentPerResistancePoint_OnItsWholeDamage()
    {
        var caster = Stats.Parse("FireAttack=5;IceAttack=7");

        // A 50-point fire spell with no caster affinity. Every expected result below is a scaling
        // of the 50 alone, so the caster's FireAttack 5 does not show in them.
        int Fire(string target) => AutoPlayElementalDamage.ApplyMagic(50, 10, CombatElement.Fire, CombatElement.None, caster, Stats.Parse(target));

        // Resistance 5 removes half of the damage: 10% per point.
        Assert.Equal(25, Fire("FireResistance=5"));
        // A 150% cut is floored at zero instead of going negative.
        Assert.Equal(0, Fire("FireResistance=15"));
        // Negative resistance raises the damage: -10 doubles 50 to 100.
        Assert.Equal(100, Fire("FireResistance=-10"));
        // Only the resistance of the spell's own element counts.
        Assert.Equal(50, Fire("IceResistance=10"));
        // Unknown stats are taken as resistance 5.
        Assert.Equal(25, AutoPlayElementalDamage.ApplyMagic(50, 10, CombatElement.Fire, CombatElement.None, caster, null!));
    }

    [Fact]
    public void PlainSpell_KeepsItsBase_AndAddsEachElementReducedByItsOwnResistance()
    {
        var caster = Stats.Parse("FireAttack=5;PhantomAttack=10");

        // Trace: 40 of the 50 is kept. Fire, at resistance 10 (a full 100% cut), adds 0, and
        // phantom, at resistance 5 (a 50% cut), adds 10.
        Assert.Equal(40 + 0 + 10, AutoPlayElementalDamage.ApplyMagic(50, 10, CombatElement.None, CombatElement.None, caster,
            Stats.Parse("FireResistance=10;PhantomResistance=5")));
        // The caster's own affinity stands in when the spell has none.
        Assert.Equal(25, AutoPlayElementalDamage.ApplyMagic(50, 10, CombatElement.None, CombatElement.Fire, caster,
            Stats.Parse("FireResistance=5")));
        // The estimate is fractional and compared to three places. The caster's only element is
        // ice, so the negative ice resistance is what lifts the result above the plain 40.
        Assert.Equal(55, AutoPlayElementalDamage.EstimateMagic(50, 10, CombatElement.None, CombatElement.None,
            Stats.Parse("IceAttack=5"), Stats.Parse("IceResistance=-5;FireResistance=-10")), 3);
    }
}
