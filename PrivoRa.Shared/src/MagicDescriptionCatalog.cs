/*
 * Maps each listed MagicType value to a fixed English gameplay description through one switch
 * expression, and checks every lookup against a length limit. TryGetEnglish does the mapping and
 * the length check and reports the outcome as a bool. GetEnglish calls it and turns a false result
 * into an ArgumentOutOfRangeException. The class holds no mutable state, so the two methods can be
 * called in any order. Enum values with no arm in the switch, including integers cast to MagicType
 * that match no listed member, have no description.
 */
namespace PrivoRa.Shared;

/// <summary>
/// Contains authored gameplay descriptions for every supported Magic type.
/// </summary>
public static class MagicDescriptionCatalog
{
    /// <summary>
    /// The longest English gameplay description that is accepted.
    /// </summary>
    public const int MaximumEnglishDescriptionLength = 240;

    /// <summary>Returns the English gameplay description for a supported Magic type.</summary>
    public static string GetEnglish(MagicType type)
    {
        // Delegates the whole lookup to TryGetEnglish, so both methods agree on which types have
        // text. A false result comes either from a type with no switch arm or from one whose text
        // is longer than MaximumEnglishDescriptionLength. Both cases throw
        // ArgumentOutOfRangeException carrying the parameter name and the offending value. Callers
        // that expect gaps can call TryGetEnglish directly instead of catching the exception. The
        // null-forgiving operator only silences the nullable warning: on the true branch,
        // TryGetEnglish has already confirmed the string is not null.
        return TryGetEnglish(type, out var description)
            ? description!
            : throw new ArgumentOutOfRangeException(nameof(type), type, "The Magic type has no English gameplay description.");
    }

    /// <summary>Attempts to return an authored English gameplay description.</summary>
    public static bool TryGetEnglish(MagicType type, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? description)
    {
        // Each arm returns a string literal, so a lookup builds no new string per call. The
        // discard arm yields null for any value not listed, which includes enum members without an
        // arm and undefined integers cast to MagicType. Several Mir2 and Mir3 entries share
        // identical wording, such as the two Thrusting entries, but each enum member still needs
        // its own arm. The out parameter is written here, before the length check, so it holds the
        // text even when the method then returns false.
        description = type switch
        {
            MagicType.Mir2Fencing => "Passively improves Accuracy. It trains when an ordinary front-cell melee attack deals damage.",
            MagicType.Mir2Slaying => "Passively improves Accuracy and may ready a stronger ordinary melee attack after you swing.",
            MagicType.Mir2Thrusting => "Toggle this attack mode to strike the monster in front and deal reduced damage to a monster one cell behind it.",
            MagicType.Mir2HalfMoon => "Toggle this attack mode to strike the monster in front and sweep several monsters in an arc around it.",
            MagicType.Mir2ShoulderDash => "Rush forward and push eligible monsters aside. Colliding with a wall without finding a target damages you.",
            MagicType.Mir2TwinDrakeBlade => "Charge your next melee attack with a two-hit strike. Against monsters, the first hit can apply Yellow Poison and the follow-up ignores armour. Against players, neither effect applies.",
            MagicType.Mir2Entrapment => "Attempt to pull a distant, eligible monster toward you and prevent it from acting after a successful pull.",
            MagicType.Mir2FlamingSword => "Charge your next melee attack with a powerful Fire strike. The charge expires if it is not used in time.",
            MagicType.Mir2LionRoar => "Roar to prevent eligible nearby monsters from acting for a short time.",
            MagicType.Mir2CrossHalfMoon => "Toggle this attack mode to strike the monster in front and deal reduced damage to every other adjacent monster.",
            MagicType.Mir2BladeAvalanche => "Deliver a heavy area attack against monsters in a broad cluster ahead of you, with a chance to critically strike.",
            MagicType.Mir2ProtectionField => "Temporarily increases both physical and Magic defence.",
            MagicType.Mir2Rage => "Temporarily increases your minimum and maximum physical attack power.",
            MagicType.Mir2SlashingBurst => "Passive melee attacks have a rare chance to execute an eligible monster regardless of its remaining health.",
            MagicType.Mir2CounterAttack => "Briefly blocks positive monster damage and reflects part of the prevented damage to the attacker.",
            MagicType.Mir2Fury => "Temporarily shortens the interval between ordinary attacks.",
            MagicType.Mir2FireBall => "Launches a Fire projectile that damages one monster at range.",
            MagicType.Mir2Repulsion => "Attempts to push every eligible adjacent monster away from you.",
            MagicType.Mir2ElectricShock => "Attempts to tame an eligible wild monster as a persistent pet. A tamed monster remains yours until it dies.",
            MagicType.Mir2GreatFireBall => "Launches a stronger Fire projectile that damages one monster at range.",
            MagicType.Mir2HellFire => "Sends a line of Fire through several cells in front of you, damaging monsters along its path.",
            MagicType.Mir2ThunderBolt => "Calls down Lightning on one monster and is especially effective against undead targets.",
            MagicType.Mir2Teleport => "Attempts to teleport you to a random open location near your profile and class starting point.",
            MagicType.Mir2FireBang => "Explodes at the selected location, dealing Fire damage to monsters in a small area.",
            MagicType.Mir2FireWall => "Creates a cross of persistent flames that repeatedly damages enemies standing on it, including players your attack mode allows. Recasting weakens your existing walls.",
            MagicType.Mir2Lightning => "Sends Lightning through a long line in front of you, damaging monsters along its path.",
            MagicType.Mir2FrostCrunch => "Launches an Ice projectile that damages one monster and may slow or completely freeze its actions.",
            MagicType.Mir2ThunderStorm => "Releases Lightning around you, damaging monsters in a wide nearby area.",
            MagicType.Mir2MagicShield => "Creates a shield that reduces incoming damage for its full duration. Taking damage does not shorten it.",
            MagicType.Mir2TurnUndead => "Attempts to destroy an eligible undead monster outright. Powerful or much higher-level undead resist the effect.",
            MagicType.Mir2Vampirism => "Damages one monster with Dark Magic and restores health from the spell's power.",
            MagicType.Mir2IceStorm => "Strikes a small target area with Ice damage and may slow or freeze affected monsters.",
            MagicType.Mir2FlameDisruptor => "Hits one monster with concentrated Fire damage and is especially effective against living targets.",
            MagicType.Mir2Mirroring => "Creates a temporary copy of you that seeks targets and attacks with Thunder Bolt while draining your mana.",
            MagicType.Mir2FlameField => "Releases Fire around you, damaging monsters in a wide nearby area.",
            MagicType.Mir2Blizzard => "Channels several waves of Ice damage over a wide area. Each wave may slow or freeze affected monsters.",
            MagicType.Mir2MeteorStrike => "Channels several powerful area-damage waves that ignore Magic defence.",
            MagicType.Mir2MagicBooster => "Sacrifices part of your health to temporarily increase minimum and maximum Magic attack power.",
            MagicType.Mir2Healing => "Applies a timed healing effect to one living player, restoring health in repeated pulses.",
            MagicType.Mir2SpiritSword => "Passively improves Accuracy. It trains when an ordinary melee attack deals damage.",
            MagicType.Mir2Poisoning => "Consumes equipped poison to apply its green damage or red vulnerability effect to an enemy monster or player.",
            MagicType.Mir2SoulFireBall => "Launches a Holy projectile that damages one monster at range.",
            MagicType.Mir2SummonSkeleton => "Summons a persistent Skeleton pet that follows you and attacks hostile monsters.",
            MagicType.Mir2Hiding => "Conceals you from monster targeting until the effect expires or you move.",
            MagicType.Mir2MassHiding => "Conceals living players around the selected location from monster targeting until they move or the effect expires.",
            MagicType.Mir2SoulShield => "Temporarily increases the target's Magic defence.",
            MagicType.Mir2Revelation => "Reveals a monster's current health for a limited time. It cannot refresh a monster that is already revealed.",
            MagicType.Mir2BlessedArmour => "Temporarily increases the target's physical defence.",
            MagicType.Mir2EnergyRepulsor => "Damages and attempts to push eligible adjacent monsters away from you.",
            MagicType.Mir2TrapOctagon => "Creates a ring that holds eligible nearby monsters in place until they attack, escape its rules, or the trap ends.",
            MagicType.Mir2Purification => "Removes supported negative status effects from one living player.",
            MagicType.Mir2MassHealing => "Applies timed healing to living players around the selected location.",
            MagicType.Mir2Hallucination => "Temporarily turns an eligible wild monster against other monsters. Its damage and kills are credited to you.",
            MagicType.Mir2UltimateEnchancer => "Temporarily improves your combat statistics, those of nearby group members and their pets, and the selected ally.",
            MagicType.Mir2SummonShinsu => "Summons a persistent Shinsu pet that follows you and attacks hostile monsters.",
            MagicType.Mir2Reincarnation => "Channel on a dead player to offer revival. A successful acceptance restores part of their health and mana.",
            MagicType.Mir2SummonHolyDeva => "Summons a persistent Holy Deva pet that follows you and attacks hostile monsters.",
            MagicType.Mir2Curse => "Temporarily reduces a monster's physical attack power, or an enemy player's physical, magic and spiritual power for a shorter time. Deals no direct damage.",
            MagicType.Mir2PoisonCloud => "Creates a persistent poisonous area that damages and applies green poison to enemy monsters and players inside it.",
            MagicType.Mir2Plague => "Copies every supported poison from the selected monster to other eligible monsters around it.",
            MagicType.Mir2EnergyShield => "Intercepts one lethal hit and restores part of the target's maximum health. Once saved, that character cannot receive Energy Shield again for 30 seconds.",
            MagicType.Mir2PetEnhancer => "Passively strengthens your pets and trains when they damage undead monsters.",
            MagicType.Mir2FatalSword => "Passively improves Accuracy and gives successful primary melee hits a chance to deal extra physical damage.",
            MagicType.Mir2DoubleSlash => "Toggle this attack mode to replace an ordinary attack with two reduced-power hits; the second ignores armour.",
            MagicType.Mir2Haste => "Temporarily increases attack rate by 10% at level 0, rising by 10% per level to 40%.",
            MagicType.Mir2FlashDash => "Attacks the enemy in front, dashing one cell first at higher Magic levels. A damaging hit may apply Yellow Poison to monsters, but never to players. Auto Play does not use this against players.",
            MagicType.Mir2LightBody => "Temporarily increases Agility, making physical attacks less likely to hit you.",
            MagicType.Mir2HeavenlySword => "Sends a physical-and-Magic strike through the first three cells in front of you.",
            MagicType.Mir2FireBurst => "Damages adjacent monsters and attempts to push eligible targets away from you.",
            MagicType.Mir2Trap => "Attempts to bind one monster in place until it takes ordinary damage, begins an in-range attack, or the trap expires.",
            MagicType.Mir2PoisonSword => "Consumes equipped poison to apply green poison to monsters in a five-cell arc in front of you.",
            MagicType.Mir2MoonLight => "Toggle concealment from monsters at a recurring health cost. Running, melee attacks, and offensive Assassin Magic end it.",
            MagicType.Mir2MPEater => "Successful primary melee hits can passively deal extra physical damage and restore mana.",
            MagicType.Mir2SwiftFeet => "Temporarily enables three-cell running, stopping safely at the farthest open cell when the path is obstructed.",
            MagicType.Mir2DarkBody => "Builds charges from credited monster kills. A charge caps an unusually large incoming hit before being consumed.",
            MagicType.Mir2Hemorrhage => "Successful primary melee hits can passively deal extra damage and inflict a long-lasting red poison.",
            MagicType.Mir2CresentSlash => "Deals physical-and-Magic damage across a broad three-lobed area in front of you.",
            MagicType.Mir2DanceOfSwallows => "Teleports to an open selected cell, then returns to the captured origin after a short delay if you remain on the same map.",
            MagicType.Mir3Swordsmanship => "Passively improves Accuracy and trains when a melee attack deals damage.",
            MagicType.Mir3PotionMastery => "Passively increases health and mana restored by potions and trains whenever a potion can restore either resource.",
            MagicType.Mir3Slaying => "Passively improves Accuracy and physical attack power, with a chance to ready extra power for the next front melee hit.",
            MagicType.Mir3Thrusting => "Toggle this attack mode to strike the monster in front and deal reduced damage to a monster one cell behind it.",
            MagicType.Mir3HalfMoon => "Toggle this attack mode to strike the monster in front and sweep several monsters in an arc around it.",
            MagicType.Mir3ShoulderDash => "Rush forward and push eligible monsters aside. Unlike the Mir 2 version, blocked movement causes no impact or wall damage.",
            MagicType.Mir3FlamingSword => "Charge your next melee attack with a powerful Fire strike. The charge expires if it is not used in time.",
            MagicType.Mir3DragonRise => "Charge your next melee attack with a powerful rising strike. The charge expires if it is not used in time.",
            MagicType.Mir3BladeStorm => "Charge your next melee attack with the highest-priority Warrior charge, dividing its damage across two hits.",
            MagicType.Mir3DestructiveSurge => "Toggle this attack mode to strike the monster in front and deal reduced damage to every other adjacent monster.",
            MagicType.Mir3Interchange => "Swaps positions with an eligible lower-level monster.",
            MagicType.Mir3Defiance => "Temporarily increases physical and Magic defence. Activating Might replaces it and halves current health.",
            MagicType.Mir3Beckon => "Pulls an eligible non-boss monster to the cell in front of you and briefly prevents it from acting.",
            MagicType.Mir3Might => "Temporarily increases physical attack power. Activating Defiance replaces it and halves current health.",
            MagicType.Mir3SwiftBlade => "Deals unavoidable physical damage to monsters in a wide area around the selected location.",
            MagicType.Mir3Assault => "Passively adds an action-blocking effect to successful Shoulder Dashes, limited by its own cooldown.",
            MagicType.Mir3Endurance => "Activates and trains as a defensive stance. It has no defensive effect against current monster attacks.",
            MagicType.Mir3ReflectDamage => "Temporarily reflects part of the actual monster damage you receive back to the attacker.",
            MagicType.Mir3Fetter => "Doubles action delays for eligible monsters in a nearby area. Monsters far above your level are unaffected.",
            MagicType.Mir3FireBall => "Launches a Fire projectile that damages one monster or travels through an empty selected cell.",
            MagicType.Mir3LightningBall => "Launches a Lightning projectile that damages one monster or travels through an empty selected cell.",
            MagicType.Mir3IceBolt => "Launches an Ice projectile that damages and may slow an eligible non-boss monster.",
            MagicType.Mir3GustBlast => "Launches a Wind projectile that damages one monster and may push an eligible lower-level target.",
            MagicType.Mir3Repulsion => "Attempts to push every eligible adjacent monster away without dealing damage.",
            MagicType.Mir3ElectricShock => "Attempts to tame an eligible wild monster as a persistent pet. A tamed monster remains yours until it dies.",
            MagicType.Mir3Teleportation => "Attempts to relocate you to a random valid open cell.",
            MagicType.Mir3AdamantineFireBall => "Launches a stronger Fire projectile that damages one monster or travels through an empty selected cell.",
            MagicType.Mir3ThunderBolt => "Calls down Lightning at the selected location, damaging a monster when one is present. Deals 50% extra damage to undead monsters.",
            MagicType.Mir3IceBlades => "Launches Ice blades that damage and may slow an eligible non-boss monster.",
            MagicType.Mir3Cyclone => "Creates a Wind impact at the selected location, damaging and potentially pushing a monster there.",
            MagicType.Mir3ScortchedEarth => "Scorches a directional area with Fire damage.",
            MagicType.Mir3LightningBeam => "Fires a line of Lightning through monsters in front of you.",
            MagicType.Mir3FrozenEarth => "Freezes a target area, dealing Ice damage and slowing eligible non-boss monsters.",
            MagicType.Mir3BlowEarth => "Sends a directional Wind attack through monsters and may push eligible lower-level targets.",
            MagicType.Mir3FireWall => "Creates persistent Fire cells that repeatedly damage enemy monsters and players standing on them and replace overlapping Tempest cells.",
            MagicType.Mir3ExpelUndead => "Attempts to destroy an eligible undead monster outright. Casting at an empty or invalid target still presents the Magic.",
            MagicType.Mir3GeoManipulation => "Attempts to relocate an eligible monster to another valid position.",
            MagicType.Mir3MagicShield => "Creates a shield that halves incoming damage for its full duration. Taking damage does not shorten it.",
            MagicType.Mir3FireStorm => "Strikes a broad target area with Fire damage.",
            MagicType.Mir3LightningWave => "Releases Lightning through a broad target area.",
            MagicType.Mir3IceStorm => "Strikes a broad target area with Ice damage and may slow eligible non-boss monsters.",
            MagicType.Mir3DragonTornado => "Unleashes a powerful Wind attack that damages and may push eligible lower-level monsters.",
            MagicType.Mir3GreaterFrozenEarth => "Freezes a larger target area, dealing Ice damage and slowing eligible non-boss monsters.",
            MagicType.Mir3ChainLightning => "Chains Lightning from the selected monster to additional nearby targets, losing power with each jump.",
            MagicType.Mir3MeteorShower => "Calls meteors onto the selected monster and other targets in its surrounding area.",
            MagicType.Mir3Renounce => "Temporarily sacrifices maximum health to increase minimum and maximum Magic attack power, restoring the lost health when it ends.",
            MagicType.Mir3Tempest => "Creates a persistent Wind field that repeatedly damages enemy monsters and players and replaces overlapping Fire Wall cells.",
            MagicType.Mir3JudgementOfHeaven => "Temporarily counters incoming monster damage with a rapid Lightning strike and can trigger alongside Reflect Damage.",
            MagicType.Mir3ThunderStrike => "Calls down a powerful Lightning strike on the selected target area.",
            MagicType.Mir3MirrorImage => "Creates a temporary copy of you that seeks targets and attacks with Thunder Bolt while draining your mana.",
            MagicType.Mir3Heal => "Restores health to one living player over a short recovery pulse.",
            MagicType.Mir3SpiritSword => "Passively improves Accuracy and trains when a melee attack deals damage.",
            MagicType.Mir3PoisonDust => "Consumes equipped poison per target to apply its green damage or red vulnerability effect.",
            MagicType.Mir3ExplosiveTalisman => "Consumes a talisman per target and launches a Dark projectile that damages monsters in the selected area.",
            MagicType.Mir3EvilSlayer => "Launches a Holy talisman attack at one monster. A Holy talisman adds the Magic's affinity bonus.",
            MagicType.Mir3Invisibility => "Conceals one living player from monster targeting until they move or the effect expires.",
            MagicType.Mir3MagicResistance => "Temporarily increases Magic defence for living players around the selected location.",
            MagicType.Mir3MassInvisibility => "Conceals living players around the selected location from monster targeting until they move or the effect expires.",
            MagicType.Mir3GreaterEvilSlayer => "Expands Evil Slayer into a Holy area attack. Available Holy talismans add the affinity bonus to one target each.",
            MagicType.Mir3Resilience => "Temporarily reduces physical damage received by living players around the selected location.",
            MagicType.Mir3TrapOctagon => "Creates a ring that holds eligible nearby monsters in place until they attack, escape its rules, or the trap ends.",
            MagicType.Mir3TaoistCombatKick => "Kicks and pushes an eligible adjacent monster away from you.",
            MagicType.Mir3ElementalSuperiority => "Temporarily improves elemental attack and resistance for living players around the selected location.",
            MagicType.Mir3MassHeal => "Restores health to living players around the selected location over a short recovery pulse.",
            MagicType.Mir3BloodLust => "Temporarily increases physical attack power for living players around the selected location.",
            MagicType.Mir3Resurrection => "Consumes a Soul talisman per target to revive eligible dead players in the selected area.",
            MagicType.Mir3Purification => "Consumes talismans to remove supported negative status effects from living players in the selected area.",
            MagicType.Mir3Transparency => "Relocates you and applies strong concealment until broken. A successful cast starts a 45-second cooldown.",
            MagicType.Mir3CelestialLight => "Intercepts one lethal hit and restores part of your health. Saving you starts a 30-second cooldown.",
            MagicType.Mir3EmpoweredHealing => "Passively increases successful health recovery from Heal and Mass Heal.",
            MagicType.Mir3LifeSteal => "Temporarily restores some health whenever your physical attacks damage monsters, up to the authored recovery limit.",
            MagicType.Mir3ImprovedExplosiveTalisman => "Launches an improved Dark talisman attack across the selected target area.",
            MagicType.Mir3GreaterPoisonDust => "Passively expands Poison Dust to additional nearby targets, limited by the amount of equipped poison.",
            MagicType.Mir3Scarecrow => "Creates a stationary construct linked to one living monster or player. Part of the damage it receives is redirected to that target.",
            MagicType.Mir3AugmentExplosiveTalisman => "Passively expands Explosive Talisman to additional nearby targets, limited by the number of available talismans.",
            MagicType.Mir3AugmentEvilSlayer => "Passively expands Evil Slayer to additional nearby targets; Holy talismans add the affinity bonus one target at a time.",
            MagicType.Mir3AugmentPurification => "Passively expands Purification to additional nearby players, limited by the number of available talismans.",
            MagicType.Mir3OathOfThePerished => "Passively expands Resurrection to additional nearby dead players, limited by the number of available Soul talismans.",
            MagicType.Mir3DemonExplosion => "Commands your Demonic Creature to explode at a cost to its health. Damages nearby enemies, up to 500 damage per player.",
            MagicType.Mir3StrengthOfFaith => "Temporarily strengthens your nearby persistent summoned pets.",
            MagicType.Mir3SummonSkeleton => "Summons a persistent White Bone pet that follows you and attacks hostile monsters.",
            MagicType.Mir3SummonJinSkeleton => "Summons a persistent Jin Skeleton pet that follows you and attacks hostile monsters.",
            MagicType.Mir3SummonShinsu => "Summons a persistent Shinsu pet that follows you and attacks hostile monsters.",
            MagicType.Mir3SummonDemonicCreature => "Summons a persistent Infernal Soldier pet that can be sacrificed with Demon Explosion.",
            MagicType.Mir3WillowDance => "Passively increases Agility and trains when a monster's physical attack misses you.",
            MagicType.Mir3VineTreeDance => "Passively increases Accuracy and trains when your physical attack damages a monster.",
            MagicType.Mir3Discipline => "Passively increases Accuracy and minimum physical attack power, training when your physical attack damages a monster.",
            MagicType.Mir3PoisonousCloud => "Creates a poisonous field around you that repeatedly damages monsters. Standing at its centre also increases Agility.",
            MagicType.Mir3FullBloom => "Begins the Lotus melee chain with an unavoidable DC-scaled strike when no Lotus stage is active. Positive damage opens White Lotus for 15 seconds.",
            MagicType.Mir3Cloak => "Toggle concealment and damage reduction at a recurring health cost. Attacking or allowing the drain to become lethal ends it.",
            MagicType.Mir3WhiteLotus => "Consumes Full Bloom on positive damage to make an unavoidable DC-scaled strike and open Red Lotus for 15 seconds.",
            MagicType.Mir3CalamityOfFullMoon => "Successful primary melee hits have a passive chance to deal additional physical damage.",
            MagicType.Mir3WraithGrip => "Restrains one monster for a limited time. Touch of the Departed upgrades the grip to prevent all actions.",
            MagicType.Mir3RedLotus => "Consumes White Lotus on positive damage to make an unavoidable DC-scaled strike and open Sweetbrier for 15 seconds.",
            MagicType.Mir3HellFire => "Deals Dark Magic damage plus your basic physical power to one monster.",
            MagicType.Mir3PledgeOfBlood => "Passively reduces the recurring health drained while Cloak is active.",
            MagicType.Mir3Rake => "Strikes the monster directly in front with a percentage of your physical power and applies its disabling impact.",
            MagicType.Mir3SweetBrier => "Consumes Red Lotus on positive damage for the strongest unavoidable DC-scaled Lotus strike, then ends the chain.",
            MagicType.Mir3SummonPuppet => "Summons a temporary puppet that seeks hostile monsters and attacks on your behalf.",
            MagicType.Mir3Karma => "Replaces an ordinary melee attack with a powerful strike that adds damage based on the target's current health.",
            MagicType.Mir3TouchOfTheDeparted => "Passively upgrades Wraith Grip so the restrained monster cannot perform any actions.",
            MagicType.Mir3WaningMoon => "Ordinary primary melee attacks have a passive chance to trigger and train Waning Moon. It currently adds no combat effect.",
            MagicType.Mir3GhostWalk => "Passively gives Cloak a chance to activate the stronger Ghost Walk concealment state.",
            MagicType.Mir3ElementalPuppet => "Passively lets an Ice puppet slow non-bosses and a Wind puppet push eligible lower-level monsters.",
            MagicType.Mir3Rejuvenation => "Passively increases natural health and mana regeneration and trains when the additional recovery is useful.",
            MagicType.Mir3FlameSplash => "Replaces an ordinary melee attack and splashes reduced physical damage onto additional nearby monsters.",
            MagicType.Mir3BloodyFlower => "Passively restores health from physical damage dealt to monsters, subject to per-attack recovery limits.",
            MagicType.Mir3DanceOfSwallow => "Teleports beside the selected enemy monster or player and follows with an unavoidable physical strike.",
            MagicType.Mir3DarkConversion => "Toggle periodic conversion of mana into twice as much health. It ends automatically when there is not enough mana.",
            MagicType.Mir3DragonRepulse => "Toggle repeated pulses that push eligible nearby monsters away from you.",
            MagicType.Mir3AdventOfDemon => "Passively increases maximum physical defence and trains when a monster deals physical damage to you.",
            MagicType.Mir3AdventOfDevil => "Passively increases maximum Magic defence and trains when a monster deals Magic damage to you.",
            MagicType.Mir3Abyss => "Afflicts one non-boss monster, giving each of its attacks a chance to fail for the effect's duration.",
            MagicType.Mir3FlashOfLight => "Strikes enemy monsters and players in the first two cells ahead with a percentage of your physical power.",
            MagicType.Mir3Evasion => "Temporarily gives incoming monster Magic attacks a chance to miss you completely.",
            MagicType.Mir3RagingWind => "Temporarily strengthens and redistributes your physical and Magic defence ranges while active.",
            _ => null
        };

        // Accepts only non-null text of at most MaximumEnglishDescriptionLength characters,
        // counted as UTF-16 code units by String.Length. For example, a 240-character text returns
        // true and a 241-character text returns false. GetEnglish therefore treats a too-long
        // entry the same as a missing one and throws. The NotNullWhen(true) contract holds because
        // the null test comes first and short-circuits, so a true result always comes with a
        // non-null description.
        return description is not null && description.Length <= MaximumEnglishDescriptionLength;
    }
}
