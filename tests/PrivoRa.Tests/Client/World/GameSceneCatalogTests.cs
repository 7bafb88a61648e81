using System.Drawing;
using PrivoRa.Client;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.World;
using PrivoRa.Shared;
using Xunit;

namespace PrivoRa.Tests.Client.World;

/// <summary>
/// Entering the game builds the monster presentation and audio catalogues (GameScene's
/// constructor) and the magic effect catalogue (GameScene.Load, through MapRenderer) from the data
/// shipped beside the client; if one of them throws, the client stays on "Entering the game...".
/// </summary>
public sealed class GameSceneCatalogTests
{
    [Fact]
    public void EnteringTheGame_BuildsTheMonsterAndMagicEffectCatalogues()
    {
        MonsterPresentationCatalog.Prepare();
        MonsterAudioPresentationCatalog.Prepare();
        using var graphics = new GraphicsDevice(0, new Size(1280, 720));
        using var effects = new MagicEffectCatalog(graphics, ClientAssetPaths.DataDirectory,
            MagicAudioCatalog.Load(ClientAssetPaths.SoundDirectory, CharacterGender.Male), _ => { });
    }
}
