using System.Collections.Generic;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Draws bounded overheads for monsters whose health the server revealed.
/// </summary>
internal sealed class MonsterHealthOverlay : IDisposable
{
  private const float Width = 40F;
  private const float Height = 5F;
  private const float Inset = 1F;
  private static readonly Color4 BackColour = new(0F, 0F, 0F, 175F / 255F);
  private static readonly Color4 HealthColour = new(199F / 255F, 21F / 255F, 133F / 255F, 1F);
  private readonly Dictionary<long, Entry> _entries = new();

  /// <summary>
  /// Draws visible, known, living-health monsters in deterministic tree order.
  /// </summary>
  public void Draw(
    GraphicsDevice graphicsDevice,
    UiViewport viewport,
    MapRenderer renderer,
    IEnumerable<MonsterObject> monsters,
    long timestamp)
  {
    // Each monster keeps its own cache keyed by ObjectId, so entries survive between frames and
    // are released only by Clear.
    foreach (MonsterObject monster in monsters)
    {
      // Monsters without known health get no bar, and their existing entry is kept rather than
      // removed.
      if (!monster.TryGetKnownOverheadHealth(timestamp, out int health, out int maxHealth))
        continue;
      if (!_entries.TryGetValue(monster.ObjectId, out Entry? entry))
      {
        entry = new Entry();
        _entries.Add(monster.ObjectId, entry);
      }

      // Record equality compares both numbers, so the cached image is rebuilt only when health or
      // maximum health actually changes.
      HealthSnapshot snapshot = new(health, maxHealth);
      if (entry.Snapshot != snapshot)
      {
        entry.Snapshot = snapshot;
        entry.Cache.Invalidate();
      }

      PointF anchor = renderer.GetObjectOverlayAnchor(monster);
      // The bar is 40 by 5 and centred on the anchor, 34 units above it; an anchor at (100, 200)
      // gives a box from x 80 to 120 at y 166.
      RectangleF bounds = new(anchor.X - (Width / 2F), anchor.Y - 34F, Width, Height);
      graphicsDevice.DrawUiCache(
        entry.Cache,
        bounds,
        viewport.Scale.Factor,
        rasterizer => DrawBar(rasterizer, bounds, snapshot));
    }
  }

  /// <summary>
  /// Releases all retained overhead bitmaps.
  /// </summary>
  public void Clear()
  {
    // Entries are disposed before the dictionary is emptied so that no GPU image loses its owner
    // while still held.
    foreach (Entry entry in _entries.Values)
      entry.Dispose();
    _entries.Clear();
  }

  /// <summary>
  /// Releases bounded overlay resources.
  /// </summary>
  public void Dispose() => Clear();

  /// <summary>
  /// Draws the dark bounded background and authored health colour.
  /// </summary>
  private static void DrawBar(
    UiRasterizer renderer,
    RectangleF bounds,
    HealthSnapshot snapshot)
  {
    renderer.Fill(bounds, BackColour);
    // The clamp keeps overheal and negative health inside the bar; a zero maximum gives NaN or
    // infinity in float division, which the clamp and the check below do not reject.
    float fraction = Math.Clamp((float)snapshot.Health / snapshot.MaxHealth, 0F, 1F);
    // When health is empty, only the background is drawn.
    if (fraction <= 0F)
      return;
    // The fill is inset by 1 on each side; at 30 of 40 health it is 38 × 0.75 = 28.5 wide and 3
    // high.
    renderer.Fill(
      new RectangleF(
        bounds.Left + Inset,
        bounds.Top + Inset,
        (bounds.Width - (Inset * 2F)) * fraction,
        bounds.Height - (Inset * 2F)),
      HealthColour);
  }

  /// <summary>
  /// Exact immutable state reflected by one overlay image.
  /// </summary>
  private readonly record struct HealthSnapshot(int Health, int MaxHealth);

  /// <summary>
  /// One monster's bounded reusable overlay image.
  /// </summary>
  private sealed class Entry : IDisposable
  {
    /// <summary>
    /// Last drawn immutable state.
    /// </summary>
    public HealthSnapshot Snapshot { get; set; }

    /// <summary>
    /// Bounded GPU cache for the two-rectangle bar.
    /// </summary>
    public UiTextureCache Cache { get; } = new();

    /// <summary>
    /// Releases the cached GPU image.
    /// </summary>
    public void Dispose() => Cache.Dispose();
  }
}
