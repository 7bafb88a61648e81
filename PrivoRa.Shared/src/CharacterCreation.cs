/*
 * Defines byte-backed enums for character class, combinable class flags and gender; each flag bit
 * is one shifted left by that class's position in CharacterClass.
 */
using System.ComponentModel;

namespace PrivoRa.Shared;

public enum CharacterClass : byte
{
    Warrior,
    Wizard,
    Taoist,
    Assassin
}

[Flags]
public enum CharacterClassFlags : byte
{
    None = 0,
    Warrior = 1 << 0,
    Wizard = 1 << 1,
    Taoist = 1 << 2,
    Assassin = 1 << 3,
    [Description("Warrior Wizard Taoist")]
    WarriorWizardTaoist = Warrior | Wizard | Taoist,
    All = Warrior | Wizard | Taoist | Assassin
}

public enum CharacterGender : byte
{
    Male,
    Female
}
