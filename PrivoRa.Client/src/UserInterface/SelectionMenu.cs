/*
 * Holds the size and side settings for a selection panel, and a client-side character record built
 * from seven fields of a shared CharacterSummary.
 */
using PrivoRa.Shared;

namespace PrivoRa.Client.UserInterface;

internal readonly record struct SelectionPanelPlacement(
    SelectionPanelSide Side,
    float Width,
    float Height,
    float Margin,
    bool DrawBorder);

internal sealed record SelectionCharacter(
    long Id,
    string Name,
    int Level,
    string Location,
    MirProfile Profile,
    CharacterClass Class,
    CharacterGender Gender)
{
    /// <summary>
    /// Each value is copied across unchanged, in the same order as the record's parameters.
    /// </summary>
    public static SelectionCharacter From(CharacterSummary value)
    {
        return new SelectionCharacter(
            value.Id,
            value.Name,
            value.Level,
            value.Location,
            value.Profile,
            value.Class,
            value.Gender);
    }
}
