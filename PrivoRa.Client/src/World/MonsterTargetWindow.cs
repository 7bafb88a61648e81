/*
 * Draws a floating panel for the selected monster with a level badge, a name, a health gauge and
 * an expand toggle. When expanded it also shows defence ranges and per-element resistances, with a
 * status-effect strip below either form. Each Draw reads the current statuses, resizes the window
 * to fit them, builds a snapshot of the target, and invalidates the cached panel raster only when
 * that snapshot changes. Element icons and the status strip are drawn over the cached panel every
 * frame. The expanded state is persisted only through the saved layout height.
 */
using System.Diagnostics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.World;
using System.Drawing;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

internal sealed class MonsterTargetWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// The collapsed height holds the header row and the health gauge, and the expanded height adds
    /// the stats area. ExpandedHeight is also the threshold IsSavedExpanded uses to read a saved
    /// layout back.
    /// </summary>
    public const float WindowWidth = 264F;
    public const float CollapsedHeight = 52F;
    public const float ExpandedHeight = 148F;

    private const float MaximumWindowHeight = 260F;
    private const float HeaderInset = 8F;
    private const float LevelWidth = 36F;
    private const float NameLeft = 52F;
    private const float NameWidth = 154F;
    /// <summary>
    /// The expand button spans 238 to 256 horizontally, leaving the same 8-pixel inset before the
    /// 264-pixel right edge.
    /// </summary>
    private const float ExpandLeft = 238F;
    private const float ExpandSize = 18F;
    private const float StatusBottomPadding = 6F;

    /// <summary>
    /// The order fixes the grid cell of each element (row = index / 4, column = index % 4), so
    /// seven entries fill four cells on the first row and three on the second. DrawStats and
    /// DrawStatIcons both walk this array, so their values and icons line up.
    /// </summary>
    private static readonly CombatElement[] Elements =
    [
        CombatElement.Fire,
        CombatElement.Ice,
        CombatElement.Lightning,
        CombatElement.Wind,
        CombatElement.Holy,
        CombatElement.Dark,
        CombatElement.Phantom
    ];
    /// <summary>
    /// Positive resistance values get the first colour and negative values the second, while zero
    /// falls back to the palette's muted text.
    /// </summary>
    private static readonly Color4 ElementResistanceColour = new(.35F, .9F, .4F, 1);
    private static readonly Color4 ElementVulnerabilityColour = new(.8F, .36F, .36F, 1);

    /// <summary>
    /// Holds the rasterised panel. Anything DrawPanel paints, including the expand button's hover
    /// state, must invalidate this cache when it changes.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// Ownership passes to this window, because Dispose disposes the catalog.
    /// </summary>
    private readonly ElementStatIconCatalog _elementIcons;
    private readonly StatusEffectStrip _statusStrip;
    private InterfaceLanguage _language;
    private UiTextStyle _levelStyle;
    private UiTextStyle _nameStyle;
    private UiTextStyle _valueStyle;
    private UiTextStyle _defenceStyle;
    private UiTextStyle _elementValueStyle;
    private UiTextStyle _smallCenterStyle;
    /// <summary>
    /// The snapshot last painted into the cache. Record-struct equality across all its fields
    /// decides whether Draw repaints.
    /// </summary>
    private TargetSnapshot _snapshot;
    /// <summary>
    /// The last pointer position. The release check and the expand button's hover drawing both read
    /// it.
    /// </summary>
    private PointF _pointer;
    private bool _expandPressed;
    private bool _expandHovered;
    /// <summary>
    /// Recomputed on every Draw from the status count. GetWindowHeight adds the strip's gap and
    /// padding only when this is positive.
    /// </summary>
    private float _statusHeight;

    public MonsterTargetWindow(
        UiRasterizer renderer,
        ElementStatIconCatalog elementIcons,
        MagicIconCatalog magicIcons,
        InterfaceLanguage language,
        UiWindowLayout? layout)
        : base(WindowWidth, CollapsedHeight, CollapsedHeight, WindowWidth,
            CollapsedHeight, WindowWidth, MaximumWindowHeight, layout,
            UiWindowAnchor.TopCenter, 50F, closable: false)
    {
        _elementIcons = elementIcons;
        _statusStrip = new StatusEffectStrip(renderer, language, magicIcons);
        _language = language;
        (_levelStyle, _nameStyle, _valueStyle, _defenceStyle, _elementValueStyle, _smallCenterStyle) =
            CreateStyles(renderer, language);
        // The saved height only signals whether the panel was expanded, so the window is resized
        // to the fixed height right after reading it.
        Expanded = IsSavedExpanded(layout);
        SetWindowSizePreservingPosition(WindowWidth, Expanded ? ExpandedHeight : CollapsedHeight);
    }

    public MonsterObject? Target { get; private set; }
    public bool Expanded { get; private set; }
    /// <summary>
    /// Set through SetPointer in OnPointerMove.
    /// </summary>
    public Shared.Networking.MonsterStatusState? HoveredStatus => _statusStrip.HoveredStatus;

    /// <summary>
    /// Compares object identity, not ObjectId.
    /// </summary>
    public bool IsTarget(MonsterObject monster) => ReferenceEquals(Target, monster);

    /// <summary>
    /// Expanded is read before ApplyLayout so the resize that follows uses the restored state. The
    /// cache is invalidated because the button glyph and the stats section depend on Expanded.
    /// </summary>
    public void ApplySavedLayout(UiWindowLayout? layout)
    {
        Expanded = IsSavedExpanded(layout);
        ApplyLayout(layout);
        SetWindowSizePreservingPosition(WindowWidth, Expanded ? ExpandedHeight : CollapsedHeight);
        _cache.Invalidate();
    }

    public void SetTarget(MonsterObject? monster)
    {
        // Returning early on the same reference keeps the window from reopening or repainting
        // without a target change. A null target closes the window.
        if (ReferenceEquals(Target, monster)) return;
        Target = monster;
        _cache.Invalidate();
        if (monster is null)
            Close();
        else
            OpenWindow();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        // Nothing is drawn while the window is closed or has no target.
        if (!IsOpen || Target is null) return;
        // Statuses are taken at the current timestamp, and their count sets the strip height. For
        // example, the strip width is 264 - 2 × 8 = 248.
        var statuses = Target.GetStatuses(Stopwatch.GetTimestamp());
        _statusHeight = StatusEffectStrip.GetRequiredHeight(WindowWidth - 2F * HeaderInset, statuses.Count);
        // The size is set before ArrangeWindow so arrangement uses this frame's height, and Bounds
        // is read only afterwards.
        SetWindowSizePreservingPosition(WindowWidth, GetWindowHeight());
        ArrangeWindow(viewport);
        // Pointer hover is not part of the snapshot. OnPointerMove invalidates the cache for hover
        // changes on its own.
        var snapshot = CreateSnapshot(Target);
        if (_snapshot != snapshot)
        {
            _snapshot = snapshot;
            _cache.Invalidate();
        }
        var bounds = Bounds;
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor, renderer => DrawPanel(renderer, bounds, snapshot, palette));
        // Icons are textures drawn after the cached panel, so they sit on top of it.
        DrawStatIcons(graphicsDevice, viewport, bounds, snapshot);
        // The strip starts 4 pixels below the fixed panel area, for example at top + 56 when
        // collapsed.
        _statusStrip.Draw(
            graphicsDevice,
            viewport,
            new RectangleF(
                bounds.Left + HeaderInset,
                bounds.Top + (Expanded ? ExpandedHeight : CollapsedHeight) + 4F,
                bounds.Width - 2F * HeaderInset,
                _statusHeight),
            palette,
            Target.Definition.Profile,
            statuses);
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // New styles are installed before the old ones are disposed, so no field ever holds a
        // disposed style. The old styles are disposed in reverse creation order.
        var replacement = CreateStyles(renderer, language);
        var oldStyles = (_levelStyle, _nameStyle, _valueStyle, _defenceStyle, _elementValueStyle, _smallCenterStyle);
        (_levelStyle, _nameStyle, _valueStyle, _defenceStyle, _elementValueStyle, _smallCenterStyle) = replacement;
        _statusStrip.SetLanguage(renderer, language);
        _language = language;
        _cache.Invalidate();
        foreach (var style in new[] { oldStyles.Item6, oldStyles.Item5, oldStyles.Item4, oldStyles.Item3, oldStyles.Item2, oldStyles.Item1 })
            style.Dispose();
    }

    public void Dispose()
    {
        // Interaction is cancelled first to clear the press and pointer state before the resources
        // go. The element icon catalog received in the constructor is disposed here as well.
        CancelInteraction();
        _smallCenterStyle.Dispose();
        _elementValueStyle.Dispose();
        _defenceStyle.Dispose();
        _valueStyle.Dispose();
        _nameStyle.Dispose();
        _levelStyle.Dispose();
        _cache.Dispose();
        _statusStrip.Dispose();
        _elementIcons.Dispose();
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        // A press on the expand button is recorded and not passed to the base handler.
        if (GetExpandBounds(Bounds).Contains(point))
        {
            _expandPressed = true;
            return;
        }

        base.OnLeftPointerDown(point);
    }

    protected override void OnLeftPointerUp()
    {
        // The toggle fires only if the pointer is still over the button on release. The press flag
        // is cleared in every case.
        if (_expandPressed && GetExpandBounds(Bounds).Contains(_pointer))
            ToggleExpanded();
        _expandPressed = false;
    }

    protected override void OnPointerMove(PointF point)
    {
        _pointer = point;
        _statusStrip.SetPointer(point);
        bool expandHovered = GetExpandBounds(Bounds).Contains(point);
        // Hover is painted inside the cached panel, so the cache is invalidated only when hover
        // actually flips.
        if (_expandHovered != expandHovered)
        {
            _expandHovered = expandHovered;
            _cache.Invalidate();
        }
    }

    protected override void OnCancelInteraction()
    {
        // Clearing the press keeps a later release from toggling the panel.
        _expandPressed = false;
        _statusStrip.ClearPointer();
    }

    private void ToggleExpanded()
    {
        Expanded = !Expanded;
        // The window is resized and the layout is reported as changed so the new state is saved.
        // The snapshot is reset so the next Draw sees a mismatch.
        SetWindowSizePreservingPosition(WindowWidth, GetWindowHeight());
        NotifyLayoutChanged();
        _snapshot = default;
        _cache.Invalidate();
    }

    private TargetSnapshot CreateSnapshot(MonsterObject monster)
    {
        bool hasHealth = monster.TryGetKnownHealth(out int health, out int maxHealth);
        // When the health is unknown, HasHealth is false and DrawHealth shows "??" whatever the
        // health fields hold.
        return new TargetSnapshot(monster.ObjectId, monster.Definition, hasHealth, health, maxHealth, Expanded);
    }

    private void DrawPanel(UiRasterizer renderer, RectangleF bounds, TargetSnapshot snapshot, InterfacePalette palette)
    {
        // The surface is drawn with a translucent panel and border, replacing the palette's alpha
        // values.
        UiWindowChrome.DrawCompactSurface(renderer, bounds, palette with
        {
            Panel = WithAlpha(palette.Panel, .82F),
            Border = WithAlpha(palette.Border, .58F)
        });

        var levelBounds = new RectangleF(bounds.Left + HeaderInset, bounds.Top + HeaderInset, LevelWidth, LevelWidth);
        renderer.FillRounded(levelBounds, 5F, WithAlpha(palette.Button, .72F));
        renderer.OutlineRounded(levelBounds, 5F, palette.ButtonBorder);
        // A null Basic means the monster's details are not known. The panel then shows "??" for
        // the level, the language's unknown text for the name, and a "?" affinity badge.
        var basic = snapshot.Definition.Basic;
        renderer.Text(
            basic is { } value ? value.Level.ToString() : "??",
            levelBounds,
            _levelStyle,
            palette.Text);

        var nameBounds = new RectangleF(bounds.Left + NameLeft, bounds.Top + HeaderInset, NameWidth, 16F);
        renderer.Text(basic?.Name ?? _language.Unknown, nameBounds, _nameStyle, palette.Text);
        if (basic is null) DrawUnknownAffinity(renderer, bounds, palette);

        DrawExpandButton(renderer, bounds, palette);
        DrawHealth(renderer, bounds, snapshot, palette);
        // A collapsed panel stops after the header and the gauge.
        if (!snapshot.Expanded) return;

        // The separator sits 4 pixels below the collapsed height, for example at top + 56.
        float top = bounds.Top + CollapsedHeight + 4F;
        renderer.Fill(
            new RectangleF(bounds.Left + HeaderInset, top, bounds.Width - 2F * HeaderInset, 1F),
            WithAlpha(palette.Border, .46F));
        // Without basic knowledge, the expanded area shows the required-grade message instead of
        // the stats.
        if (basic is not { } authoritative)
            renderer.Text(
                _language.BestiaryGradeRequired(KnowledgeGrade.Basic),
                new RectangleF(bounds.Left + HeaderInset, top + 1F, bounds.Width - 2F * HeaderInset, 85F),
                _smallCenterStyle,
                palette.MutedText);
        else
            DrawStats(renderer, bounds, authoritative.Stats, palette);
    }

    private void DrawHealth(UiRasterizer renderer, RectangleF bounds, TargetSnapshot snapshot, InterfacePalette palette)
    {
        // The gauge runs from 52 to 256 (width 154 + 50 = 204), ending where the expand button
        // ends.
        var gauge = new RectangleF(bounds.Left + NameLeft, bounds.Top + 28F, NameWidth + 50F, 16F);
        renderer.FillRounded(gauge, 5F, palette.Field);
        if (snapshot.HasHealth)
        {
            // For example, 30 of 120 health gives a ratio of 0.25 and a fill of (204 - 2) × 0.25 =
            // 50.5 pixels. The fill is skipped entirely at zero.
            float ratio = Math.Clamp((float)snapshot.Health / snapshot.MaxHealth, 0F, 1F);
            if (ratio > 0F)
                renderer.FillRounded(
                    new RectangleF(gauge.Left + 1F, gauge.Top + 1F, (gauge.Width - 2F) * ratio, gauge.Height - 2F),
                    5F,
                    new Color4(.6117647F, .22745098F, .21176471F, .8862745F));
        }

        renderer.OutlineRounded(gauge, 5F, palette.FieldBorder);
        // The N0 format inserts the current culture's group separators, for example "1,200 /
        // 5,000".
        renderer.Text(
            snapshot.HasHealth ? $"{snapshot.Health:N0} / {snapshot.MaxHealth:N0}" : "??",
            gauge,
            _valueStyle,
            palette.Text);
    }

    private void DrawUnknownAffinity(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        // The badge sits at 210 to 232, just left of the expand button, near where DrawStatIcons
        // places the attack-element icon when details are known.
        var affinity = new RectangleF(bounds.Left + ExpandLeft - 28F, bounds.Top + 6F, 22F, 20F);
        renderer.FillRounded(affinity, 5F, WithAlpha(palette.MutedText, .16F));
        renderer.OutlineRounded(affinity, 5F, WithAlpha(palette.MutedText, .48F));
        renderer.Text("?", affinity, _smallCenterStyle, palette.MutedText);
    }

    private void DrawExpandButton(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        var button = GetExpandBounds(bounds);
        // Hover is read at paint time, so it updates only when the cache is repainted.
        bool hover = button.Contains(_pointer);
        UiWindowChrome.DrawButtonSurface(renderer, button, palette, true, false, hover);
        renderer.Text(Expanded ? "▲" : "▼", button, _smallCenterStyle, palette.Text);
    }

    private void DrawStats(UiRasterizer renderer, RectangleF bounds, Stats stats, InterfacePalette palette)
    {
        (string Label, string Value)[] defenceRows =
        [
            ("AC", FormatRange(stats, StatType.MinAC, StatType.MaxAC)),
            ("AMC", FormatRange(stats, StatType.MinAMC, StatType.MaxAMC)),
            ("DC", FormatRange(stats, StatType.MinDC, StatType.MaxDC))
        ];
        // Three equal columns, each (264 - 16) / 3 ≈ 82.7 pixels wide, at top + 65.
        float columnWidth = (bounds.Width - 2F * HeaderInset) / 3F;
        for (int index = 0; index < defenceRows.Length; index++)
        {
            var row = new RectangleF(
                bounds.Left + HeaderInset + index * columnWidth,
                bounds.Top + 65F,
                columnWidth,
                20F);
            renderer.Text($"{defenceRows[index].Label}  {defenceRows[index].Value}", row, _defenceStyle, palette.Text);
        }

        for (int index = 0; index < Elements.Length; index++)
        {
            var element = Elements[index];
            int row = index / 4;
            int column = index % 4;
            // Each cell is (264 - 20) / 4 = 61 wide. For example, index 5 maps to row 1, column 1,
            // so its cell starts at left 71 and top 121.
            float cellWidth = (bounds.Width - 2F * 10F) / 4F;
            var cell = new RectangleF(
                bounds.Left + 10F + column * cellWidth,
                bounds.Top + 96F + row * 25F,
                cellWidth,
                20F);
            int value = stats[GetResistanceStat(element)];
            // Values start 22 pixels into the cell, leaving the cell's left edge for the icon from
            // DrawStatIcons.
            var value_bounds = new RectangleF(cell.Left + 22F, cell.Top, cell.Width - 22F, cell.Height);
            // The format "+0;-0;0" gives 15 as "+15", -5 as "-5" and 0 as "0".
            renderer.Text(
                $"{value:+0;-0;0}",
                value_bounds,
                _elementValueStyle,
                value > 0 ? ElementResistanceColour : value < 0 ? ElementVulnerabilityColour : palette.MutedText);
        }
    }

    /// <summary>
    /// Uses the same cell geometry as DrawStats so each icon lands in front of its value. Icons are
    /// drawn every frame, outside the cache.
    /// </summary>
    private void DrawStatIcons(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        RectangleF bounds,
        TargetSnapshot snapshot)
    {
        if (snapshot.Definition.Basic is not { } basic) return;

        // The attack-element icon is drawn at offset (211, 6) in the header whenever it exists,
        // even when the panel is collapsed.
        if (_elementIcons.TryGet(basic.AttackElement, out var attack))
            DrawIcon(graphicsDevice, viewport, attack, bounds.Left + 211F, bounds.Top + 6F);
        if (!snapshot.Expanded) return;

        float cellWidth = (bounds.Width - 2F * 10F) / 4F;
        for (int index = 0; index < Elements.Length; index++)
        {
            // An element with no icon simply leaves its slot empty.
            if (!_elementIcons.TryGet(Elements[index], out var texture)) continue;
            int row = index / 4;
            int column = index % 4;
            DrawIcon(
                graphicsDevice,
                viewport,
                texture,
                bounds.Left + 10F + cellWidth * column,
                bounds.Top + 96F + row * 25F);
        }
    }

    /// <summary>
    /// Draws the texture at its own width and height in UI coordinates.
    /// </summary>
    private static void DrawIcon(GraphicsDevice graphicsDevice, UiViewport viewport, GraphicsTexture texture, float left, float top) =>
        graphicsDevice.DrawTexture(
            texture,
            new RectangleF(left, top, texture.Width, texture.Height),
            viewport);

    private static RectangleF GetExpandBounds(RectangleF bounds) =>
        new(bounds.Left + ExpandLeft, bounds.Top + HeaderInset, ExpandSize, ExpandSize);
    /// <summary>
    /// Any saved height of at least 148 counts as expanded, and a null layout counts as collapsed.
    /// </summary>
    private static bool IsSavedExpanded(UiWindowLayout? layout) =>
        layout is { Height: >= ExpandedHeight };
    protected override UiWindowLayout CaptureLayout()
    {
        var layout = base.CaptureLayout();
        // Only the fixed height is saved, without the status strip. Otherwise a collapsed window
        // with tall statuses (52 + 4 + strip + 6) could reach 148 and be restored as expanded.
        return layout with { Height = Expanded ? ExpandedHeight : CollapsedHeight };
    }
    /// <summary>
    /// For example, an expanded panel with a 20-pixel strip gives 148 + 4 + 20 + 6 = 178.
    /// </summary>
    private float GetWindowHeight() =>
        (Expanded ? ExpandedHeight : CollapsedHeight) + (_statusHeight > 0F ? 4F + _statusHeight + StatusBottomPadding : 0F);
    private static string FormatRange(Stats stats, StatType minimum, StatType maximum) =>
        $"{stats[minimum]:N0} - {stats[maximum]:N0}";
    /// <summary>
    /// Any element other than the seven listed throws.
    /// </summary>
    private static StatType GetResistanceStat(CombatElement element) => element switch
    {
        CombatElement.Fire => StatType.FireResistance,
        CombatElement.Ice => StatType.IceResistance,
        CombatElement.Lightning => StatType.LightningResistance,
        CombatElement.Wind => StatType.WindResistance,
        CombatElement.Holy => StatType.HolyResistance,
        CombatElement.Dark => StatType.DarkResistance,
        CombatElement.Phantom => StatType.PhantomResistance,
        _ => throw new ArgumentOutOfRangeException(nameof(element))
    };
    /// <summary>
    /// The alpha is replaced, not multiplied.
    /// </summary>
    private static Color4 WithAlpha(Color4 colour, float alpha) => new(colour.R, colour.G, colour.B, alpha);

    /// <summary>
    /// The tuple order must match the destructuring in the constructor and in SetLanguage, and the
    /// field order used when styles are disposed.
    /// </summary>
    private static (UiTextStyle Level, UiTextStyle Name, UiTextStyle Value, UiTextStyle Defence, UiTextStyle ElementValue, UiTextStyle SmallCenter) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (
            renderer.CreateTextStyle(language.Locale, 12F, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 10F, TextAlignment.Leading, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 10F, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 10.5F, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.SemiBold),
            renderer.CreateTextStyle(language.Locale, 10F, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 8.5F, TextAlignment.Center, language.ReadingDirection,
                ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Normal));

    private readonly record struct TargetSnapshot(
        long ObjectId,
        SubscribedMonsterDefinition Definition,
        bool HasHealth,
        int Health,
        int MaxHealth,
        bool Expanded);
}
