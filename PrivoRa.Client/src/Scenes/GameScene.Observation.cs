/*
 * Draws the observation view by painting the world renderer first and then layering overlays on
 * top, with the item tooltip last. The update method only forwards frame timing to the renderer.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.Scenes;

internal sealed partial class GameScene : IDisposable
{
    public void DrawObservation(GraphicsDevice graphicsDevice)
    {
        _renderer?.Draw(graphicsDevice, Viewport, null, null, null);
        // The overlays below take the renderer as an argument, so without one nothing further is
        // drawn.
        if (_renderer is null) return;
        // One shared timestamp keeps the health and name overlays on the same frame time.
        var now = Stopwatch.GetTimestamp();
        _monsterHealth?.Draw(graphicsDevice, Viewport, _renderer, _objects.OfType<MonsterObject>(), now);
        if (_worldNameDisplay.Any)
            _worldNames?.Draw(graphicsDevice, Viewport, _renderer, _objects, _worldNameDisplay, _language.Unknown, now);
        _damageNumbers?.Draw(graphicsDevice, Viewport, _renderer);
        // Later windows in this order paint over earlier ones.
        foreach (var item in _floatingWindowOrder)
            if (IsObservationVisibleWindow(item))
                GetFloatingWindow(item)?.Draw(graphicsDevice, Viewport, Palette);
        // The tooltip is refreshed just before drawing, so it sits above every window at the
        // pointer's logical position.
        UpdateItemTooltip();
        _itemTooltip?.Draw(graphicsDevice, Viewport, Palette, Viewport.Scale.ToLogical(_pointer));
    }

    public void UpdateObservation(ClientFrameTime frameTime, bool smoothMovement) => _renderer?.Update(frameTime, smoothMovement);
}
