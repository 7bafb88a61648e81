// Stand-in for the PrivoRa game server: the character roster of the signed-in account, character
// creation and deletion, each answered by a new character list.
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.GameServer;

internal sealed partial class GameServer
{
    private void SendCharacterList(Session session)
    {
        var summaries = session.Account!.Characters
            .Select(character => new CharacterSummary(character.Id, character.Name, character.Profile, character.Class,
                character.Gender, character.Level, $"{Content.Maps.Single(map => map.Id == character.MapId).Name} ({character.X}, {character.Y})"))
            .ToArray();
        session.Send(NetworkMessageId.CharacterList, new CharacterListMessage(summaries).Write);
    }

    private void CreateCharacter(Session session, CreateCharacterRequestMessage request)
    {
        var account = session.Account!;
        // Names are single words, so that a whisper (/Name text) can name any character.
        CharacterCreateResult result = request.Name.Length < NetworkProtocol.MinimumCharacterNameLength
                || request.Name.Length > NetworkProtocol.MaximumCharacterNameLength
                || !request.Name.All(char.IsLetterOrDigit) ? CharacterCreateResult.InvalidName
            : !Enum.IsDefined(request.Profile) ? CharacterCreateResult.InvalidProfile
            : !Enum.IsDefined(request.Class) ? CharacterCreateResult.InvalidClass
            : !Enum.IsDefined(request.Gender) ? CharacterCreateResult.InvalidGender
            : account.Characters.Count >= settings.CharacterLimit ? CharacterCreateResult.CharacterLimit
            : FindCharacter(request.Name) is not null ? CharacterCreateResult.AlreadyExists
            : CharacterCreateResult.Success;
        session.Log($"create character {request.Name}: {result}");
        if (result == CharacterCreateResult.Success)
        {
            account.Characters.Add(new Character
            {
                Id = ++_nextCharacterId,
                Account = account,
                Name = request.Name,
                Profile = request.Profile,
                Class = request.Class,
                Gender = request.Gender,
                // Style 1 is within CharacterAppearanceRules' bounds for every profile, class and gender.
                Hair = 1
            });
            GiveStartingItems(account.Characters[^1]);
        }
        session.Send(NetworkMessageId.CreateCharacterResponse, new CreateCharacterResponseMessage(result).Write);
        if (result == CharacterCreateResult.Success) SendCharacterList(session);
    }

    private void DeleteCharacter(Session session, CharacterIdMessage request)
    {
        var character = session.Account!.Characters.FirstOrDefault(value => value.Id == request.CharacterId);
        CharacterDeleteResult result = character is null ? CharacterDeleteResult.CharacterNotFound
            : character.Session is not null ? CharacterDeleteResult.CharacterInUse
            : CharacterDeleteResult.Success;
        if (result == CharacterDeleteResult.Success) session.Account.Characters.Remove(character!);
        session.Log($"delete character {request.CharacterId}: {result}");
        session.Send(NetworkMessageId.DeleteCharacterResponse, new DeleteCharacterResponseMessage(result).Write);
        if (result == CharacterDeleteResult.Success) SendCharacterList(session);
    }

    private Character? FindCharacter(string name) =>
        _accounts.Values.SelectMany(account => account.Characters)
            .FirstOrDefault(character => string.Equals(character.Name, name, StringComparison.OrdinalIgnoreCase));
}
