/*
 * A fixed-size bar of twelve spell slots, anchored bottom-centre, that shows learned spells bound
 * either to keyboard shortcuts or to controller chords, with cooldown overlays. Apply,
 * SetControlModifier and SetControllerBindings all feed RebuildSlots, which fills _slots from the
 * latest state and the active input mode. Draw positions the window and then stacks its layers in
 * order: a cached background, icons drawn every frame, cooldown masks, cached hotkey labels, and
 * cached cooldown numbers. Pointer movement records the hovered cell for HoveredMagic, and a left
 * press starts a window interaction using the grip rectangle.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.DirectWrite;

namespace PrivoRa.Client.World;

internal sealed class MagicBarWindow : GameFloatingWindow, IDisposable
{
    private const int SlotCount = 12;
    private const float Padding = 5F;
    private const float GripSize = 8F;
    private const float GripGap = 6F;
    private const float CellSize = 40F;
    private const float DefaultBottomMargin = 88F;
    /// <summary>
    /// Works out to 5*2 + 8 + 6 + 12*40 = 504 wide; WindowHeight is 40 + 10 = 50.
    /// </summary>
    internal const float WindowWidth = Padding * 2F + GripSize + GripGap + SlotCount * CellSize;
    internal const float WindowHeight = CellSize + Padding * 2F;
    /// <summary>
    /// One-pixel shifts used to draw black copies of the cooldown number behind the coloured one,
    /// which gives the text an outline.
    /// </summary>
    private static readonly Point[] OutlineOffsets =
    [
        new(-1, 0),
        new(1, 0),
        new(0, -1),
        new(0, 1)
    ];
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    private readonly UiTextureCache _cooldownTextCache = new();
    private readonly UserObject _user;
    private readonly MagicIconCatalog _icons;
    /// <summary>
    /// One entry per slot, null when nothing is assigned; RebuildSlots clears and refills the whole
    /// array.
    /// </summary>
    private readonly MagicWindowEntry?[] _slots = new MagicWindowEntry?[SlotCount];
    private UiTextStyle _hotkeyStyle;
    private UiTextStyle _cooldownStyle;
    private MagicStateMessage? _state;
    /// <summary>
    /// Index of the cell under the pointer, or null when the pointer is over no cell or the
    /// interaction was cancelled.
    /// </summary>
    private int? _pointerSlot;
    private bool _control;
    private ControllerBinding[]? _controllerBindings;
    private ControllerButtons _controllerModifiers;
    /// <summary>
    /// The labels last drawn into _cooldownTextCache; each frame's labels are compared with these
    /// to decide whether that cache must be redrawn.
    /// </summary>
    private CooldownLabel[] _cooldownLabels = [];

    /// <summary>
    /// The window owns both text styles created here; SetLanguage replaces them and Dispose
    /// releases them.
    /// </summary>
    public MagicBarWindow(
        UiRasterizer renderer,
        InterfaceLanguage language,
        UserObject user,
        MagicIconCatalog icons,
        UiWindowLayout? layout) : base(WindowWidth, WindowHeight, 0F, WindowWidth, WindowHeight, WindowWidth, WindowHeight, layout, UiWindowAnchor.BottomCenter, DefaultBottomMargin, false, true, false, true)
    {
        _user = user;
        _icons = icons;
        (_hotkeyStyle, _cooldownStyle) = CreateStyles(renderer, language);
    }

    public void SetControllerBindings(ControllerBinding[]? bindings, ControllerButtons modifiers)
    {
        // The check is by reference, so a new array with identical contents still triggers a
        // rebuild.
        if (ReferenceEquals(bindings, _controllerBindings) && _controllerModifiers == modifiers)
            return;
        _controllerBindings = bindings;
        _controllerModifiers = modifiers;
        RebuildSlots();
        // The hotkey labels switch between key names and chord names, and their text box height
        // changes from 14 to 26, so the cached foreground must be redrawn.
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// In controller mode the label comes from the slot's catalog button plus the current
    /// modifiers; compact selects the HUD format used on the bar. Otherwise slot 0 with Ctrl held
    /// gives "Ctrl+F1".
    /// </summary>
    private string SlotLabel(int slot, bool compact = false)
    {
        if (_controllerBindings is not null)
        {
            var label = new ControllerChord(ControllerBindingCatalog.Buttons[slot], _controllerModifiers);
            return compact ? ControllerBindingCatalog.FormatHud(label) : ControllerBindingCatalog.Format(label);
        }

        return _control ? $"Ctrl+F{slot + 1}" : $"F{slot + 1}";
    }

    private readonly record struct CooldownVisual(int RemainingMilliseconds, int DurationMilliseconds, int RemainingSeconds);
    private readonly record struct CooldownLabel(int Slot, int Seconds, bool Urgent);

    /// <summary>
    /// Each state message rebuilds every slot. The foreground cache is left alone because hotkey
    /// labels do not depend on state.
    /// </summary>
    public void Apply(MagicStateMessage state)
    {
        _state = state;
        RebuildSlots();
    }

    public void SetControlModifier(bool control)
    {
        if (_control == control)
            return;
        _control = control;
        RebuildSlots();
        _foregroundCache.Invalidate();
    }

    /// <summary>
    /// Returns null while the window is being interacted with, when no cell is hovered, or when the
    /// hovered slot is empty or unlearned; the tooltip uses the full, non-compact label.
    /// </summary>
    public MagicTooltipItem? HoveredMagic => !IsInteracting && _pointerSlot is { } slot && _slots[slot] is { Learned: { } learned } entry ? new MagicTooltipItem(entry.Definition, learned.Level, SlotLabel(slot)) : null;

    /// <summary>
    /// The layer order matters: masks darken the icons, labels sit above the masks, and numbers go
    /// on top. Cooldowns are computed once so the mask and the number agree within a frame.
    /// </summary>
    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        // Arranged first so every layer reads the same Bounds.
        ArrangeWindow(viewport);
        var bounds = Bounds;
        graphicsDevice.DrawUiCache(_backgroundCache, bounds, viewport.Scale.Factor, renderer => DrawBackground(renderer, bounds, palette));
        DrawIcons(graphicsDevice, viewport);
        var cooldowns = GetCooldowns();
        DrawCooldownMasks(graphicsDevice, viewport, cooldowns);
        graphicsDevice.DrawUiCache(_foregroundCache, bounds, viewport.Scale.Factor, renderer => DrawForeground(renderer, bounds, palette));
        DrawCooldownText(graphicsDevice, viewport, cooldowns);
    }

    /// <summary>
    /// The new styles are stored before the old ones are disposed, so the fields never point to a
    /// disposed style. Both text caches are invalidated so they redraw with the new locale and
    /// reading direction.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        var (nextHotkey, nextCooldown) = CreateStyles(renderer, language);
        var previousHotkey = _hotkeyStyle;
        var previousCooldown = _cooldownStyle;
        _hotkeyStyle = nextHotkey;
        _cooldownStyle = nextCooldown;
        _foregroundCache.Invalidate();
        _cooldownTextCache.Invalidate();
        previousCooldown.Dispose();
        previousHotkey.Dispose();
    }

    public void Dispose()
    {
        // Ends any active interaction before the styles and caches are released.
        CancelInteraction();
        _cooldownStyle.Dispose();
        _hotkeyStyle.Dispose();
        _cooldownTextCache.Dispose();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    protected override void OnLeftPointerDown(PointF point) => BeginWindowInteraction(point, GetGripBounds(Bounds));
    /// <summary>
    /// The first cell that contains the point wins. With Bounds.Left at 0, cells start at x = 19
    /// and are 40 wide, so x = 60 falls in slot 1.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        _pointerSlot = null;
        for (var slot = 0; slot < SlotCount; slot++)
        {
            if (!GetCellBounds(Bounds, slot).Contains(point))
                continue;
            _pointerSlot = slot;
            return;
        }
    }

    protected override void OnCancelInteraction() => _pointerSlot = null;

    /// <summary>
    /// Clearing first leaves a slot null whenever no binding or shortcut matches it.
    /// </summary>
    private void RebuildSlots()
    {
        Array.Clear(_slots);
        if (_state is { } state)
        {
            if (_controllerBindings is not null)
            {
                for (var slot = 0; slot < SlotCount; slot++)
                {
                    var binding = _controllerBindings.FirstOrDefault(binding => binding.Chord == new ControllerChord(ControllerBindingCatalog.Buttons[slot], _controllerModifiers) && binding.Target.Command == ControllerCommand.Spell);
                    // The binding names the spell; SingleOrDefault throws if the state lists that
                    // learned spell twice.
                    _slots[slot] = binding is null ? null : state.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(entry => entry!.Value.Learned is not null && entry.Value.Definition.Type == binding.Target.Magic);
                }
            }
            else
            {
                for (var slot = 0; slot < SlotCount; slot++)
                {
                    // Casting entries to nullable lets a missing match come back as null rather
                    // than as a default struct. SingleOrDefault throws if two learned entries
                    // share this shortcut id.
                    var shortcutId = MagicShortcutRules.Create(112 + slot, _control);
                    _slots[slot] = state.Entries.Cast<MagicWindowEntry?>().SingleOrDefault(entry => entry!.Value.Learned?.ShortcutId == shortcutId);
                }
            }
        }
        // Slot contents have changed, so any cached numbers are discarded, and the emptied list
        // makes the next frame store fresh labels.
        _cooldownLabels = [];
        _cooldownTextCache.Invalidate();
    }

    private void DrawBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        UiWindowChrome.DrawCompactSurface(renderer, bounds, palette);
        var grip = GetGripBounds(bounds);
        renderer.Fill(grip, palette.Field);
        renderer.Outline(grip, palette.FieldBorder);
        // Three 2px bars spaced 5px apart, starting 6px above centre, cover centre-6 to centre+6,
        // so the group is vertically centred.
        var centerY = grip.Top + grip.Height / 2F - 6F;
        for (var dot = 0; dot < 3; dot++)
            renderer.Fill(new RectangleF(grip.Left + 2F, centerY + dot * 5F, grip.Width - 4F, 2F), palette.Border);
        for (var slot = 0; slot < SlotCount; slot++)
            ItemPresentation.DrawCellBackground(renderer, GetCellBounds(bounds, slot), palette);
    }

    /// <summary>
    /// Drawn every frame outside the caches. Slots with no entry or no icon are skipped.
    /// </summary>
    private void DrawIcons(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            if (_slots[slot] is not { } entry || !_icons.TryGet(entry.Definition, out var icon))
                continue;
            var iconBounds = ItemPresentation.GetCellIconBounds(GetCellBounds(Bounds, slot), icon.Width, icon.Height);
            graphicsDevice.DrawTexture(icon, iconBounds, viewport);
        }
    }

    private CooldownVisual[] GetCooldowns()
    {
        // A single timestamp is shared by all slots so they are measured at the same instant.
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        var cooldowns = new CooldownVisual[SlotCount];
        for (var slot = 0; slot < SlotCount; slot++)
        {
            // Slots without a learned spell, or with nothing remaining, keep the default value
            // with 0 remaining, and later steps skip them.
            if (_slots[slot] is not { Learned: { } learned } entry)
                continue;
            var remaining = _user.GetMagicCooldownRemaining(entry.Definition.Type, timestamp);
            if (remaining.MaximumMilliseconds <= 0)
                continue;
            // The duration is taken from whichever cooldown, the spell's own or the shared one,
            // has more time left.
            var duration = remaining.MagicMilliseconds >= remaining.SharedMilliseconds
                ? GetMagicCooldownDurationMilliseconds(entry.Definition)
                : GetSharedCooldownDurationMilliseconds(entry.Definition.Type, learned.Level);
            // Keeping the duration at least as large as the remaining time keeps the fraction at
            // most 1. Seconds round up with a floor of 1: 1001 ms gives 2, 1000 gives 1, and 1
            // gives 1.
            cooldowns[slot] = new CooldownVisual(
                remaining.MaximumMilliseconds,
                Math.Max(duration, remaining.MaximumMilliseconds),
                checked((int)Math.Max(1, (remaining.MaximumMilliseconds + 999L) / 1000L)));
        }
        return cooldowns;
    }

    private void DrawCooldownMasks(GraphicsDevice graphicsDevice, UiViewport viewport, IReadOnlyList<CooldownVisual> cooldowns)
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            var cooldown = cooldowns[slot];
            if (cooldown.RemainingMilliseconds <= 0)
                continue;
            // For example, 3000 ms left of 12000 gives 0.25, so the bottom quarter of the cell is
            // darkened at 64% alpha. The mask shrinks toward the bottom as time runs out.
            var progress = (float)Math.Clamp((double)cooldown.RemainingMilliseconds / cooldown.DurationMilliseconds, 0D, 1D);
            var bounds = ItemPresentation.GetCellVisualBounds(GetCellBounds(Bounds, slot));
            graphicsDevice.DrawSolid(
                new RectangleF(bounds.Left, bounds.Bottom - bounds.Height * progress, bounds.Width, bounds.Height * progress),
                viewport.Scale.Factor,
                new(0F, 0F, 0F, 0.64F));
        }
    }

    private void DrawForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            var cell = GetCellBounds(bounds, slot);
            renderer.Text(
                SlotLabel(slot, compact: true),
                new RectangleF(cell.Left + 3F, cell.Top + 2F, cell.Width - 6F, _controllerBindings is null ? 14F : 26F),
                _hotkeyStyle,
                palette.MutedText);
        }
    }

    private void DrawCooldownText(GraphicsDevice graphicsDevice, UiViewport viewport, IReadOnlyList<CooldownVisual> cooldowns)
    {
        // Only slots with positive seconds get a label. Labels turn urgent at 5 seconds or fewer.
        var labels = cooldowns
            .Select((cooldown, slot) => new CooldownLabel(slot, cooldown.RemainingSeconds, cooldown.RemainingSeconds <= 5))
            .Where(static label => label.Seconds > 0)
            .ToArray();
        // The cache is redrawn only when the slot, second or urgency set changes, which is roughly
        // once per second while cooldowns run.
        if (!_cooldownLabels.AsSpan().SequenceEqual(labels))
        {
            _cooldownLabels = labels;
            _cooldownTextCache.Invalidate();
        }
        if (_cooldownLabels.Length == 0)
            return;

        var bounds = Bounds;
        graphicsDevice.DrawUiCache(_cooldownTextCache, bounds, viewport.Scale.Factor, renderer =>
        {
            foreach (var label in _cooldownLabels)
            {
                var cell = GetCellBounds(bounds, label.Slot);
                var seconds = label.Seconds.ToString();
                foreach (var offset in OutlineOffsets)
                    renderer.Text(seconds, new RectangleF(cell.Left + offset.X, cell.Top + offset.Y, cell.Width, cell.Height), _cooldownStyle, Vortice.Mathematics.Colors.Black);
                renderer.Text(seconds, cell, _cooldownStyle, label.Urgent ? ItemPresentation.Danger : ItemPresentation.Warning);
            }
        });
    }

    /// <summary>
    /// Celestial Light and Energy Shield are fixed at 30 s and Transparency at 45 s, ignoring the
    /// definition. Every other spell uses the larger of its own cooldown and the charge-rule
    /// minimum.
    /// </summary>
    private static int GetMagicCooldownDurationMilliseconds(MagicDefinition definition) =>
        definition.Type is MagicType.Mir3CelestialLight or MagicType.Mir2EnergyShield
            ? 30_000
            : definition.Type == MagicType.Mir3Transparency
                ? 45_000
                : Math.Max(definition.CooldownMilliseconds, MagicChargeRules.GetMinimumCooldownMilliseconds(definition.Type));

    /// <summary>
    /// The shared interval is derived from the action time of this spell at the learned level.
    /// </summary>
    private static int GetSharedCooldownDurationMilliseconds(MagicType magic, int level) =>
        MagicTimingRules.GetSharedCastIntervalMilliseconds(magic, MagicTimingRules.GetActionMilliseconds(magic, level));

    /// <summary>
    /// With Bounds.Left at 0, slot 3 starts at 5 + 8 + 6 + 3*40 = 139.
    /// </summary>
    private static RectangleF GetCellBounds(RectangleF bounds, int slot) =>
        new(bounds.Left + Padding + GripSize + GripGap + slot * CellSize, bounds.Top + Padding, CellSize, CellSize);
    /// <summary>
    /// Reaches 2px into the padding on the top and left; in a 50-tall window it starts at y = 3 and
    /// is 44 tall.
    /// </summary>
    private static RectangleF GetGripBounds(RectangleF bounds) =>
        new(bounds.Left + Padding - 2F, bounds.Top + Padding - 2F, GripSize, bounds.Height - (Padding - 2F) * 2F);

    /// <summary>
    /// Hotkeys are 8pt and leading-aligned, cooldown numbers are 14pt and centred, and both are
    /// vertically centred. The caller owns both styles and must dispose them.
    /// </summary>
    private static (UiTextStyle Hotkey, UiTextStyle Cooldown) CreateStyles(UiRasterizer renderer, InterfaceLanguage language) =>
        (renderer.CreateTextStyle(language.Locale, 8F, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Center),
         renderer.CreateTextStyle(language.Locale, 14F, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center));
}
