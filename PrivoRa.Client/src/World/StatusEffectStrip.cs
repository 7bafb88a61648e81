/*
 * Draws a grid of the active status effects on a monster as small rounded cells, each with a spell
 * icon or a letter symbol and, under a minute, a seconds countdown. Draw filters the incoming
 * statuses, rounds their timers up to whole seconds and sorts them into a snapshot. When the
 * snapshot changes, both UI caches are invalidated. It then lays out cells, picks the hovered one
 * from the last pointer position, and paints in three layers: cached backgrounds, icon textures,
 * and cached text. SetPointer and ClearPointer only record input, so hover results appear on the
 * next Draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Vortice.Mathematics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed class StatusEffectStrip : IDisposable
{
    /// <summary>
    /// Cell edge length; GetCell and GetRequiredHeight share these constants so reserved height
    /// matches the drawn grid.
    /// </summary>
    private const float CellSize = 24f;
    private const float CellGap = 2f;
    /// <summary>
    /// Amount each side of a cell is shrunk by before an icon texture is drawn into it.
    /// </summary>
    private const float IconInset = 3f;

    private readonly MagicIconCatalog _icons;
    private readonly UiTextureCache _background = new();
    private readonly UiTextureCache _foreground = new();
    private UiTextStyle _symbolStyle;
    private UiTextStyle _timeStyle;
    /// <summary>
    /// Record structs compare by value, which lets Draw detect an unchanged snapshot with
    /// SequenceEqual.
    /// </summary>
    private readonly record struct StatusSnapshot(
        MonsterStatusState State,
        int RemainingSeconds);
    private readonly record struct IconPlacement(
        StatusSnapshot Status,
        RectangleF Cell,
        GraphicsTexture? Texture);

    /// <summary>
    /// Last sorted, rounded status list; compared against each new frame to decide whether the
    /// cached layers are stale.
    /// </summary>
    private StatusSnapshot[] _snapshot = [];
    private IconPlacement[] _placements = [];
    /// <summary>
    /// Sentinel position meaning no pointer.
    /// </summary>
    private PointF _pointer = new(-1f, -1f);

    /// <summary>
    /// Set by Draw from the pointer recorded before it, and cleared by ClearPointer or when no
    /// statuses remain.
    /// </summary>
    public MonsterStatusState? HoveredStatus { get; private set; }

    public StatusEffectStrip(
        UiRasterizer renderer,
        InterfaceLanguage language,
        MagicIconCatalog icons)
    {
        _icons = icons;
        _symbolStyle = renderer.CreateTextStyle(
            language.Locale,
            13f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center);
        _timeStyle = renderer.CreateTextStyle(
            language.Locale,
            8f,
            Vortice.DirectWrite.TextAlignment.Trailing,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center);
    }

    /// <summary>
    /// Builds the replacement styles before disposing the old ones, so the fields never refer to a
    /// disposed style. Only the foreground cache is invalidated because only its drawing uses the
    /// text styles.
    /// </summary>
    public void SetLanguage(
        UiRasterizer renderer,
        InterfaceLanguage language)
    {
        UiTextStyle oldSymbol = _symbolStyle;
        UiTextStyle oldTime = _timeStyle;
        _symbolStyle = renderer.CreateTextStyle(
            language.Locale,
            13f,
            Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center);
        _timeStyle = renderer.CreateTextStyle(
            language.Locale,
            8f,
            Vortice.DirectWrite.TextAlignment.Trailing,
            language.ReadingDirection,
            Vortice.DirectWrite.ParagraphAlignment.Center);
        _foreground.Invalidate();
        oldTime.Dispose();
        oldSymbol.Dispose();
    }

    public void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        RectangleF bounds,
        InterfacePalette palette,
        MirProfile fallbackProfile,
        IReadOnlyList<MonsterStatusState> statuses)
    {
        // Expired statuses are dropped. Ordering is by priority group, then Kind, then
        // SourceMagic, so the same set of statuses always produces the same order and the equality
        // check below is stable.
        StatusSnapshot[] nextSnapshot = statuses
            .Where(status => status.RemainingMilliseconds > 0)
            .OrderBy(status => GetPriority(status.Kind))
            .ThenBy(status => status.Kind)
            .ThenBy(status => status.SourceMagic)
            .Select(static status =>
            {
                // Rounds up to whole seconds with a floor of 1. For example, 1500 ms gives
                // (1500+999)/1000 = 2 seconds, and 1 ms gives 1. The checked cast throws rather
                // than wrapping if the result exceeds int.
                int remainingSeconds = checked((int)Math.Max(
                    1L,
                    (status.RemainingMilliseconds + 999L) / 1000L));
                // A tick time of zero or less stays 0 instead of being raised to 1.
                int nextSeconds = status.NextTickMilliseconds <= 0
                    ? 0
                    : checked((int)Math.Max(
                        1L,
                        (status.NextTickMilliseconds + 999L) / 1000L));
                // Timers are replaced by their rounded millisecond values, so two frames within
                // the same displayed second compare equal and the caches are not invalidated every
                // frame.
                MonsterStatusState roundedStatus = status with
                {
                    RemainingMilliseconds = ToSnapshotMilliseconds(
                        remainingSeconds),
                    NextTickMilliseconds = ToSnapshotMilliseconds(
                        nextSeconds)
                };
                return new StatusSnapshot(roundedStatus, remainingSeconds);
            })
            .ToArray();
        if (!_snapshot.SequenceEqual(nextSnapshot))
        {
            _snapshot = nextSnapshot;
            _background.Invalidate();
            _foreground.Invalidate();
        }
        // With nothing to show, the layout and hover are reset and nothing is drawn.
        if (_snapshot.Length == 0)
        {
            _placements = Array.Empty<IconPlacement>();
            HoveredStatus = null;
            return;
        }
        _placements = _snapshot
            .Select((status, index) =>
            {
                RectangleF cell = GetCell(bounds, index);
                MirProfile owner = status.State.SourceMagic == MagicType.None
                    ? fallbackProfile
                    : MagicTypeRules.GetProfile(status.State.SourceMagic);
                // Yellow poison and statuses with no source magic never get a texture. They fall
                // back to the letter symbol drawn in the foreground pass.
                GraphicsTexture? icon = status.State.Kind != MonsterStatusKind.YellowPoison &&
                    status.State.SourceMagic != MagicType.None &&
                    _icons.TryGet(
                        owner,
                        status.State.SourceMagic,
                        out GraphicsTexture resolved)
                        ? resolved
                        : null;
                return new IconPlacement(status, cell, icon);
            })
            .ToArray();
        // Cells do not overlap, so at most one matches. LastOrDefault yields null when the pointer
        // is outside every cell.
        HoveredStatus = _placements
            .Where(placement => placement.Cell.Contains(_pointer))
            .Select(placement => (MonsterStatusState?)placement.Status.State)
            .LastOrDefault();

        // First layer: a filled rounded cell with an outline coloured by status kind, drawn
        // beneath the icons.
        graphicsDevice.DrawUiCache(
            _background,
            bounds,
            viewport.Scale.Factor,
            renderer =>
            {
                foreach (IconPlacement placement in _placements)
                {
                    renderer.FillRounded(
                        placement.Cell,
                        5f,
                        palette.Field);
                    renderer.OutlineRounded(
                        placement.Cell,
                        5f,
                        GetColour(placement.Status.State.Kind),
                        1f);
                }
            });
        // Icon textures are drawn directly each frame between the two cached layers, so countdown
        // overlays sit on top of them.
        foreach (IconPlacement placement in _placements)
        {
            if (placement.Texture is { } icon)
            {
                RectangleF iconBounds = placement.Cell;
                iconBounds.Inflate(-IconInset, -IconInset);
                graphicsDevice.DrawTexture(
                    icon,
                    iconBounds,
                    viewport);
            }
        }
        // Third layer: symbols for icon-less cells, plus a dark countdown strip along the bottom
        // of any cell with under 60 seconds left.
        graphicsDevice.DrawUiCache(
            _foreground,
            bounds,
            viewport.Scale.Factor,
            renderer =>
            {
                foreach (IconPlacement placement in _placements)
                {
                    if (placement.Texture is null)
                    {
                        renderer.Text(
                            GetSymbol(placement.Status.State.Kind),
                            placement.Cell,
                            _symbolStyle,
                            GetColour(placement.Status.State.Kind));
                    }
                    if (placement.Status.RemainingSeconds < 60)
                    {
                        RectangleF time = new(
                            placement.Cell.Left + 2f,
                            placement.Cell.Bottom - 11f,
                            placement.Cell.Width - 4f,
                            10f);
                        renderer.Fill(
                            time,
                            new Color4(0f, 0f, 0f, 0.72f));
                        renderer.Text(
                            FormatSeconds(placement.Status.RemainingSeconds),
                            time,
                            _timeStyle,
                            Colors.White);
                    }
                }
            });
    }

    public void SetPointer(PointF point) => _pointer = point;
    /// <summary>
    /// Resets the pointer to the sentinel and clears hover immediately, without waiting for the
    /// next Draw.
    /// </summary>
    public void ClearPointer()
    {
        _pointer = new PointF(-1f, -1f);
        HoveredStatus = null;
    }

    /// <summary>
    /// Releases both text styles and both UI caches.
    /// </summary>
    public void Dispose()
    {
        _timeStyle.Dispose();
        _symbolStyle.Dispose();
        _foreground.Dispose();
        _background.Dispose();
    }

    /// <summary>
    /// Column count matches GetCell. For example, width 100 gives floor((100+2)/26) = 3 columns.
    /// Seven statuses then need 3 rows, giving 3*24 + 2*2 = 76 pixels. Zero or negative counts need
    /// no height.
    /// </summary>
    public static float GetRequiredHeight(float width, int statusCount)
    {
        if (statusCount <= 0)
        {
            return 0f;
        }
        // At least one column is used even when the width is narrower than a cell, so the division
        // below never divides by zero.
        int columns = Math.Max(
            1,
            (int)MathF.Floor((width + CellGap) / (CellSize + CellGap)));
        int rows = (statusCount + columns - 1) / columns;
        return rows * CellSize + (rows - 1) * CellGap;
    }

    /// <summary>
    /// Fills rows left to right, then top to bottom. With 3 columns, index 4 lands in row 1, column
    /// 1, at offset (26, 26) from the bounds' top left.
    /// </summary>
    private static RectangleF GetCell(RectangleF bounds, int index)
    {
        int columns = Math.Max(
            1,
            (int)MathF.Floor(
                (bounds.Width + CellGap) / (CellSize + CellGap)));
        int row = index / columns;
        int column = index % columns;
        return new RectangleF(
            bounds.Left + column * (CellSize + CellGap),
            bounds.Top + row * (CellSize + CellGap),
            CellSize,
            CellSize);
    }

    /// <summary>
    /// Lower values sort first. Kinds not listed, such as healing or shields, share the last group.
    /// </summary>
    private static int GetPriority(MonsterStatusKind kind)
    {
        return kind switch
        {
            MonsterStatusKind.GreenPoison or
            MonsterStatusKind.RedPoison or
            MonsterStatusKind.Curse or
            MonsterStatusKind.MagicWeakness or
            MonsterStatusKind.YellowPoison => 0,
            MonsterStatusKind.Cold or
            MonsterStatusKind.Trap or
            MonsterStatusKind.Hallucination or
            MonsterStatusKind.Slow or
            MonsterStatusKind.Frozen or
            MonsterStatusKind.Paralysis or
            MonsterStatusKind.ElectricShock => 1,
            _ => 2
        };
    }

    /// <summary>
    /// Outline and symbol colour for each kind. Unlisted kinds use the final default colour.
    /// </summary>
    private static Color4 GetColour(MonsterStatusKind kind)
    {
        return kind switch
        {
            MonsterStatusKind.GreenPoison =>
                new Color4(0.28f, 0.90f, 0.32f, 1f),
            MonsterStatusKind.RedPoison =>
                new Color4(0.94f, 0.25f, 0.22f, 1f),
            MonsterStatusKind.YellowPoison =>
                new Color4(1f, 0.90f, 0.25f, 1f),
            MonsterStatusKind.Curse or
            MonsterStatusKind.Hallucination or
            MonsterStatusKind.MagicWeakness =>
                new Color4(0.72f, 0.35f, 0.90f, 1f),
            MonsterStatusKind.Cold or
            MonsterStatusKind.Slow =>
                new Color4(0.32f, 0.72f, 1f, 1f),
            MonsterStatusKind.Frozen =>
                new Color4(0.58f, 0.90f, 1f, 1f),
            MonsterStatusKind.Paralysis =>
                new Color4(0.84f, 0.44f, 1f, 1f),
            MonsterStatusKind.ElectricShock =>
                new Color4(0.30f, 0.94f, 1f, 1f),
            MonsterStatusKind.Trap =>
                new Color4(1f, 0.58f, 0.18f, 1f),
            MonsterStatusKind.Healing or
            MonsterStatusKind.MassHealing =>
                new Color4(0.30f, 0.90f, 0.65f, 1f),
            MonsterStatusKind.Mir2RewardBonus or
            MonsterStatusKind.Mir3RewardBonus =>
                new Color4(1f, 0.78f, 0.24f, 1f),
            _ => new Color4(0.95f, 0.76f, 0.28f, 1f)
        };
    }

    /// <summary>
    /// Some kinds share a letter, such as Hallucination, Hiding and MassHiding all using H.
    /// Unlisted kinds show "?".
    /// </summary>
    private static string GetSymbol(MonsterStatusKind kind)
    {
        return kind switch
        {
            MonsterStatusKind.GreenPoison => "G",
            MonsterStatusKind.RedPoison => "R",
            MonsterStatusKind.YellowPoison => "Y",
            MonsterStatusKind.Curse => "C",
            MonsterStatusKind.MagicWeakness => "W",
            MonsterStatusKind.Cold => "I",
            MonsterStatusKind.Slow => "S",
            MonsterStatusKind.Frozen => "F",
            MonsterStatusKind.Paralysis => "P",
            MonsterStatusKind.ElectricShock => "E",
            MonsterStatusKind.Trap => "T",
            MonsterStatusKind.Hallucination => "H",
            MonsterStatusKind.Healing => "+",
            MonsterStatusKind.MassHealing => "+",
            MonsterStatusKind.Hiding => "H",
            MonsterStatusKind.MassHiding => "H",
            MonsterStatusKind.SoulShield => "S",
            MonsterStatusKind.BlessedArmour => "B",
            MonsterStatusKind.UltimateEnhancer => "U",
            MonsterStatusKind.EnergyShield => "E",
            MonsterStatusKind.Abyss => "B",
            MonsterStatusKind.Mir2RewardBonus => "2",
            MonsterStatusKind.Mir3RewardBonus => "3",
            _ => "?"
        };
    }

    /// <summary>
    /// The threshold is int.MaxValue / 1000. That is the largest whole-second value
    /// ToSnapshotMilliseconds can represent before clamping, and it is shown as infinite. Values of
    /// 60 or more round up to minutes, so 61 seconds gives (61+59)/60 = 2 and reads "2m".
    /// </summary>
    private static string FormatSeconds(int seconds)
    {
        if (seconds >= 2147483)
        {
            return "∞";
        }
        return seconds < 60
            ? seconds.ToString()
            : $"{(seconds + 59) / 60}m";
    }

    /// <summary>
    /// Multiplies in long and clamps to int.MaxValue, so large second counts saturate instead of
    /// overflowing.
    /// </summary>
    private static int ToSnapshotMilliseconds(int seconds)
    {
        return checked((int)Math.Min(int.MaxValue, seconds * 1000L));
    }
}
