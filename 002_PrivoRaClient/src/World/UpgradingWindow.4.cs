using PrivoRa.Client.Graphics;
using PrivoRa.Client.Networking;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Assets;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed partial class UpgradingWindow : GameFloatingWindow, IDisposable
{
}
