/*
 * Draws a wrapping grid of square cells, one for each active item effect, and tracks which effect
 * the pointer is over. Each frame, Draw rebuilds a snapshot with times rounded up to whole seconds
 * and compares it to the previous one. Only a changed snapshot invalidates the two cached layers,
 * so they are re-rasterised about once per second rather than every frame. Item icons are drawn
 * uncached between the background and the countdown layers. SetPointer or ClearPointer feed the
 * hit test that sets HoveredEffect.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class ActiveItemEffectStrip : IDisposable {
    private const Single CellSize = 24f;
    private const Single CellGap = 2f;
    private const Single IconInset = 3f;
    private readonly IEquipmentView _definitions;
    private readonly ItemTextureCatalog _textures;
    private readonly UiTextureCache _background = new();
    private readonly UiTextureCache _foreground = new();
    private EffectSnapshot[] _snapshot = [];
    private UiTextStyle _timeStyle;
    /// <summary>
    /// (-1, -1) marks "no pointer", so ClearPointer can reset to a point outside any cell placed at
    /// non-negative coordinates.
    /// </summary>
    private PointF _pointer = new(-1f, -1f);
    public ActiveItemEffectState? HoveredEffect { get; private set; }

    public ActiveItemEffectStrip(UiRasterizer renderer, InterfaceLanguage language, IEquipmentView definitions, ItemTextureCatalog textures) {
        _definitions = definitions;
        _textures = textures;
        _timeStyle = CreateTimeStyle(renderer, language);
    }

    /// <summary>
    /// The new style is created before the old one is disposed, so _timeStyle never refers to a
    /// disposed style. The foreground cache is invalidated because its badges were rasterised with
    /// the old style.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language) {
        UiTextStyle previous = _timeStyle;
        _timeStyle = CreateTimeStyle(renderer, language);
        _foreground.Invalidate();
        previous.Dispose();
    }

    public void SetPointer(PointF point) => _pointer = point;

    public void ClearPointer() {
        _pointer = new PointF(-1f, -1f);
        HoveredEffect = null;
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF bounds, InterfacePalette palette, IReadOnlyList<ActiveItemEffectState> effects) {
        // DistinctBy keeps only the first effect for each item definition. Effects with no
        // remaining time are dropped.
        EffectSnapshot[] snapshot = effects.Where(effect => effect.RemainingMilliseconds > 0).DistinctBy(effect => effect.ItemDefinitionId).OrderBy(effect => effect.Stat)
            .Select(effect => {
                // Rounds up to whole seconds: 1500 ms gives 1499/1000+1 = 2, and 1000 ms gives 1.
                // The rewritten milliseconds make snapshots equal within one second, so the caches
                // are not rebuilt every frame.
                Int64 seconds = (effect.RemainingMilliseconds - 1) / 1000 + 1;
                return new EffectSnapshot(effect with { RemainingMilliseconds = seconds * 1000 }, seconds);
            }).ToArray();
        if (!_snapshot.SequenceEqual(snapshot)) {
            _snapshot = snapshot;
            _background.Invalidate();
            _foreground.Invalidate();
        }
        // Runs before the empty check, so an empty strip resets HoveredEffect to null.
        HoveredEffect = _snapshot.Where((effect, index) => GetCell(bounds, index).Contains(_pointer)).Select(effect => (ActiveItemEffectState?)effect.State).LastOrDefault();
        if (_snapshot.Length == 0) return;

        graphicsDevice.DrawUiCache(_background, bounds, viewport.Scale.Factor, renderer => {
            for (Int32 index = 0; index < _snapshot.Length; index++) {
                RectangleF cell = GetCell(bounds, index);
                renderer.FillRounded(cell, 5f, palette.Field);
                renderer.OutlineRounded(cell, 5f, palette.ButtonBorder, 1f);
            }
        });
        // Icons are drawn after the cached backgrounds and before the badge layer, which keeps the
        // countdown on top. An effect whose definition or texture is unknown keeps an empty cell.
        for (Int32 index = 0; index < _snapshot.Length; index++)
            if (_definitions.TryGetDefinition(_snapshot[index].State.ItemDefinitionId, out var definition) && _textures.TryGet(definition, out var texture)) {
                RectangleF cell = GetCell(bounds, index);
                cell.Inflate(-IconInset, -IconInset);
                graphicsDevice.DrawTexture(texture, cell, viewport);
            }
        graphicsDevice.DrawUiCache(_foreground, bounds, viewport.Scale.Factor, renderer => {
            // A countdown badge appears only in the last minute. It is a 10-unit strip along the
            // bottom of the cell, inset by 2.
            for (Int32 index = 0; index < _snapshot.Length; index++) if (_snapshot[index].RemainingSeconds < 60) {
                RectangleF cell = GetCell(bounds, index);
                RectangleF badge = new(cell.Left + 2f, cell.Bottom - 11f, cell.Width - 4f, 10f);
                renderer.Fill(badge, new(0f, 0f, 0f, .72f));
                renderer.Text(FormatSeconds(_snapshot[index].RemainingSeconds), badge, _timeStyle, Vortice.Mathematics.Colors.White);
            }
        });
    }

    public void Dispose() {
        _timeStyle.Dispose();
        _foreground.Dispose();
        _background.Dispose();
    }

    public static Single GetRequiredHeight(Single width, Int32 effectCount) {
        if (effectCount <= 0) return 0;
        // Uses the same per-row formula as GetCell, so the height matches the drawn layout. For
        // width 100: floor(102/26) = 3 per row. Seven effects then need 3 rows, giving 3*24 + 2*2
        // = 76.
        var perRow = Math.Max(1, (Int32)MathF.Floor((width + CellGap) / (CellSize + CellGap)));
        var rows = (effectCount + perRow - 1) / perRow;
        return rows * CellSize + (rows - 1) * CellGap;
    }

    private static RectangleF GetCell(RectangleF bounds, Int32 index) {
        var perRow = Math.Max(1, (Int32)MathF.Floor((bounds.Width + CellGap) / (CellSize + CellGap)));
        // Cells fill left to right, then wrap. Index 4 with 3 per row lands in column 1, row 1.
        return new(bounds.Left + (index % perRow) * (CellSize + CellGap), bounds.Top + (index / perRow) * (CellSize + CellGap), CellSize, CellSize);
    }
    private static UiTextStyle CreateTimeStyle(UiRasterizer renderer, InterfaceLanguage language) => renderer.CreateTextStyle(language.Locale, 8f, TextAlignment.Trailing, language.ReadingDirection, ParagraphAlignment.Center);
    /// <summary>
    /// Minutes round up: 61 seconds gives 120/60 = "2m".
    /// </summary>
    private static String FormatSeconds(Int64 seconds) => seconds < 60 ? seconds.ToString() : $"{(seconds + 59) / 60}m";

    private readonly record struct EffectSnapshot(ActiveItemEffectState State, Int64 RemainingSeconds);
}
