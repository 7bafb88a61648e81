/*
 * Holds the text shown by the character creation window and turns character class and
 * creation-result values into the matching string.
 */
using System;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.UserInterface;

/// <summary>
/// Every string is a positional constructor parameter, so a new class or result needs a parameter
/// here and a case in the matching Get switch.
/// </summary>
internal sealed record CharacterCreationWindowText(
    string Title,
    string Name,
    string Gender,
    string Class,
    string Warrior,
    string Wizard,
    string Taoist,
    string Assassin,
    string Male,
    string Female,
    string InvalidName,
    string InvalidProfile,
    string InvalidClass,
    string InvalidGender,
    string CharacterLimit,
    string AlreadyExists,
    string StartPointUnavailable,
    string Busy,
    string Disabled)
{
    /// <summary>
    /// Returns the label for one of the four named classes; any other value, such as an undefined
    /// cast integer, throws ArgumentOutOfRangeException.
    /// </summary>
    public string Get(CharacterClass characterClass) => characterClass switch
    {
        CharacterClass.Warrior => Warrior,
        CharacterClass.Wizard => Wizard,
        CharacterClass.Taoist => Taoist,
        CharacterClass.Assassin => Assassin,
        _ => throw new ArgumentOutOfRangeException(nameof(characterClass)),
    };

    /// <summary>
    /// Returns the message for one of the nine listed results; any other value throws
    /// ArgumentOutOfRangeException, so callers must pass only these outcomes.
    /// </summary>
    public string Get(CharacterCreateResult result) => result switch
    {
        CharacterCreateResult.InvalidName => InvalidName,
        CharacterCreateResult.InvalidProfile => InvalidProfile,
        CharacterCreateResult.InvalidClass => InvalidClass,
        CharacterCreateResult.InvalidGender => InvalidGender,
        CharacterCreateResult.CharacterLimit => CharacterLimit,
        CharacterCreateResult.AlreadyExists => AlreadyExists,
        CharacterCreateResult.StartPointUnavailable => StartPointUnavailable,
        CharacterCreateResult.Busy => Busy,
        CharacterCreateResult.Disabled => Disabled,
        _ => throw new ArgumentOutOfRangeException(nameof(result)),
    };
}
