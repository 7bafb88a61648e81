/*
 * Draws a floating HUD panel with health, mana and experience bars for the user object, plus
 * strips of active status effects and item effects, and a short-lived experience-gain popup. Each
 * Draw call reads a fresh VitalsSnapshot, compares it with the last one, and on any change starts
 * a sweep animation and invalidates the cached foreground. Layers are drawn from back to front: a
 * cached background, animated flowing fills, delta bands, a cached foreground with gloss and text,
 * the effect strips, and the toast. The window grows below the bars only while effects exist, and
 * its saved layout always keeps the bars-only height.
 */
using System.Diagnostics;
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>
/// Owns three texture caches and four text styles, and releases them in Dispose; SetLanguage swaps
/// the styles while the HUD is live.
/// </summary>
internal sealed class MainViewHud : GameFloatingWindow, IDisposable
    {
        private static readonly Color4 HealthColour = new(156f / 255f, 58f / 255f, 54f / 255f, 226f / 255f);
        private static readonly Color4 ManaColour = new(68f / 255f, 118f / 255f, 190f / 255f, 226f / 255f);
        private static readonly Color4 ExperienceColour = new(206f / 255f, 88f / 255f, 18f / 255f, 226f / 255f);
        private static readonly Color4 BarHighlightColour = new(1f, 1f, 1f, 72f / 255f);
        private static readonly Color4 GlossLightColour = new(1f, 1f, 1f, 0.07f);
        private static readonly Color4 GlossShadeColour = new(0f, 0f, 0f, 0.09f);
        /// <summary>
        /// The loss and gain colours tint the band between the animated edge and the new value; the
        /// animation direction chooses which one is used.
        /// </summary>
        private static readonly Color4 HealthLossDelta = new(1f, 0.42f, 0.16f, 0.62f);
        private static readonly Color4 HealthGainDelta = new(0.58f, 1f, 0.68f, 0.50f);
        private static readonly Color4 ManaLossDelta = new(0.28f, 0.68f, 1f, 0.62f);
        private static readonly Color4 ManaGainDelta = new(0.64f, 0.90f, 1f, 0.50f);
        private static readonly Color4 ExperienceLossDelta = new(1f, 0.35f, 0.08f, 0.62f);
        private static readonly Color4 ExperienceGainDelta = new(1f, 0.72f, 0.24f, 0.58f);
        private static readonly Color4 DeltaEdgeColour = new(1f, 1f, 1f, 0.9f);
        private static readonly Color4 ExperienceToastColour = new(1f, 0.78f, 0.24f, 1f);

        private const float WindowWidth = 264f;
        internal const float VitalsHeight = 84f;
        /// <summary>
        /// The bars height of 84, plus room for the effect strips, gives a total of 196.
        /// </summary>
        private const float MaximumWindowHeight = 84f + 48f + 64f;
        private const float HandleLeft = 3f;
        private const float HandleTop = 3f;
        private const float HandleWidth = 8f;
        private const float HandleHeight = 78f;
        /// <summary>
        /// Each bar spans 22 to 254 of the 264-wide window, which leaves room for the drag handle
        /// on the left.
        /// </summary>
        private const float BarLeft = 22f;
        private const float BarWidth = 232f;
        private const float BarHeight = 20f;
        /// <summary>
        /// The bar tops of 6, 32 and 58, each 20 high, leave 6-pixel gaps, and the last bar ends at
        /// 78, inside the 3-to-81 handle.
        /// </summary>
        private const float HealthTop = 6f;
        private const float ManaTop = 32f;
        private const float ExperienceTop = 58f;
        /// <summary>
        /// This sits 4 pixels below VitalsHeight; Draw adds that 4-pixel gap only when any effect
        /// strip is shown.
        /// </summary>
        private const float StatusTop = 88f;
        private const float StatusBottomPadding = 6f;
        private const float ValueTextInset = 10f;
        private const double FlowCycleMilliseconds = 3500d;
        private const double DeltaDurationMilliseconds = 500d;
        private const double ExperienceToastDurationMilliseconds = 3000d;
        private const float ExperienceToastWidth = 126f;
        private const float ExperienceToastHeight = 26f;
        private const float ExperienceToastGap = 4f;
        /// <summary>
        /// The mana bar's flow phase is shifted by this fraction of the cycle, and the experience
        /// bar by 0.84, so the three fills do not pulse in step.
        /// </summary>
        private const float ManaFlowOffset = 0.42f;

        private readonly UiTextureCache _backgroundCache = new();
        private readonly UiTextureCache _foregroundCache = new();
        private readonly UiTextureCache _experienceToastCache = new();
        private readonly PrivoRa.Client.World.Objects.UserObject _user;
        private readonly MirProfile _profile;
        private readonly StatusEffectStrip _statusStrip;
        private readonly ActiveItemEffectStrip _activeItemEffectStrip;
        /// <summary>
        /// This is the reference time for the flowing-fill phase, so the pattern runs continuously
        /// from the HUD's creation.
        /// </summary>
        private readonly long _flowStarted = Stopwatch.GetTimestamp();
        private readonly BarDeltaAnimation _healthDelta;
        private readonly BarDeltaAnimation _manaDelta;
        private readonly BarDeltaAnimation _experienceDelta;
        private InterfaceLanguage _language;
        private UiTextStyle _valueStyle;
        private UiTextStyle _leadingValueStyle;
        private UiTextStyle _trailingValueStyle;
        private UiTextStyle _experienceToastStyle;
        /// <summary>
        /// This is the last snapshot seen by Draw; comparing against it is how value changes are
        /// detected.
        /// </summary>
        private VitalsSnapshot _snapshot;
        private long _experienceToastAmount;
        /// <summary>
        /// A value of zero means no toast is showing; DrawExperienceToast resets it to zero once
        /// the toast expires.
        /// </summary>
        private long _experienceToastStarted;

        /// <summary>
        /// Reflects the strip's pointer state, which OnPointerMove and OnCancelInteraction keep
        /// current.
        /// </summary>
        public MonsterStatusState? HoveredStatus => _statusStrip.HoveredStatus;
        public ActiveItemEffectState? HoveredItemEffect => _activeItemEffectStrip.HoveredEffect;

        public MainViewHud(
            UiRasterizer renderer,
            InterfaceLanguage language,
            PrivoRa.Client.World.Objects.UserObject user,
            MagicIconCatalog magicIcons,
            IEquipmentView itemDefinitions,
            ItemTextureCatalog itemTextures,
            MirProfile profile,
            UiWindowLayout? layout)
            : base(WindowWidth, VitalsHeight, VitalsHeight, WindowWidth, VitalsHeight, WindowWidth, MaximumWindowHeight, layout, UiWindowAnchor.TopLeft, 0f, true, true, false, true)
        {
            _user = user;
            _profile = profile;
            _statusStrip = new StatusEffectStrip(renderer, language, magicIcons);
            _activeItemEffectStrip = new ActiveItemEffectStrip(renderer, language, itemDefinitions, itemTextures);
            _language = language;
            (_valueStyle, _leadingValueStyle, _trailingValueStyle) = CreateValueStyles(renderer, language);
            _experienceToastStyle = CreateExperienceToastStyle(renderer, language);
            // Seeding the snapshot and the delta animations with the current fractions means the
            // first Draw shows no sweep; only later changes animate.
            _snapshot = GetSnapshot();
            _healthDelta = new(GetFraction(_snapshot.Health, _snapshot.MaxHealth));
            _manaDelta = new(GetFraction(_snapshot.Mana, _snapshot.MaxMana));
            _experienceDelta = new(GetFraction(_snapshot.Experience, _snapshot.RequiredExperience));
        }

        protected override UiWindowLayout CaptureLayout()
        {
            // The stored height is forced to VitalsHeight, so a layout captured while effect
            // strips are shown does not restore a taller, empty window.
            UiWindowLayout layout = base.CaptureLayout();
            return layout with { Height = VitalsHeight };
        }

        public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
        {
            long timestamp = Stopwatch.GetTimestamp();
            // Both lists are read with the same timestamp as the animations, so expiry checks and
            // animation progress agree within a frame.
            IReadOnlyList<MonsterStatusState> statuses = _user.GetStatuses(timestamp);
            IReadOnlyList<ActiveItemEffectState> itemEffects = _user.GetActiveItemEffects(timestamp);
            float statusHeight = StatusEffectStrip.GetRequiredHeight(BarWidth, statuses.Count);
            // The item strip's height is sized by the number of distinct item definitions, not by
            // the raw effect count, so repeated effects from one item share a slot.
            float itemEffectHeight = ActiveItemEffectStrip.GetRequiredHeight(BarWidth, itemEffects.DistinctBy(effect => effect.ItemDefinitionId).Count());
            float itemEffectGap = statusHeight > 0f && itemEffectHeight > 0f ? 2f : 0f;
            float effectAreaHeight = statusHeight + itemEffectGap + itemEffectHeight;
            // For example, a 20-high status strip and no item effects give a gap of 0, and a
            // height of 84 + 4 + 20 + 6 = 114; with no effects at all the height stays 84.
            float desiredHeight = VitalsHeight + (effectAreaHeight > 0f ? (StatusTop - VitalsHeight) + effectAreaHeight + StatusBottomPadding : 0f);
            SetWindowSizePreservingPosition(WindowWidth, desiredHeight);
            // The window is resized before it is arranged, so Bounds below already reflects this
            // frame's height.
            ArrangeWindow(viewport);

            VitalsSnapshot snapshot = GetSnapshot();
            // VitalsSnapshot is a record struct, so this compares all seven fields by value.
            if (snapshot != _snapshot)
            {
                // A change in the maximum alone also restarts the sweep, because the displayed
                // fraction moves even when the current value stays the same.
                if (snapshot.Health != _snapshot.Health || snapshot.MaxHealth != _snapshot.MaxHealth)
                    _healthDelta.Begin(GetFraction(snapshot.Health, snapshot.MaxHealth), timestamp);
                if (snapshot.Mana != _snapshot.Mana || snapshot.MaxMana != _snapshot.MaxMana)
                    _manaDelta.Begin(GetFraction(snapshot.Mana, snapshot.MaxMana), timestamp);
                // A level change counts on its own, since the experience fraction can jump, for
                // example from near full back to near empty, even if the raw numbers coincide.
                if (snapshot.Experience != _snapshot.Experience || snapshot.RequiredExperience != _snapshot.RequiredExperience || snapshot.Level != _snapshot.Level)
                {
                    float target = GetFraction(snapshot.Experience, snapshot.RequiredExperience);
                    _experienceDelta.Begin(target, timestamp);
                }
                _snapshot = snapshot;
                // Only the foreground is invalidated; the background holds no values and stays
                // cached across value changes.
                _foregroundCache.Invalidate();
            }

            RectangleF bounds = Bounds;
            graphicsDevice.DrawUiCache(_backgroundCache, bounds, viewport.Scale.Factor,
                renderer => DrawPanelBackground(renderer, bounds, palette));
            // The flowing fills are drawn every frame outside any cache, because their phase
            // changes continuously; they sit between the cached background and foreground, so
            // gloss and text render on top.
            DrawFlowingFills(graphicsDevice, viewport, bounds, snapshot);
            DrawVitalityDelta(graphicsDevice, viewport, GetBarBounds(bounds, HealthTop), _healthDelta, timestamp,
                HealthLossDelta, HealthGainDelta);
            DrawVitalityDelta(graphicsDevice, viewport, GetBarBounds(bounds, ManaTop), _manaDelta, timestamp,
                ManaLossDelta, ManaGainDelta);
            DrawVitalityDelta(graphicsDevice, viewport, GetBarBounds(bounds, ExperienceTop), _experienceDelta, timestamp,
                ExperienceLossDelta, ExperienceGainDelta);
            graphicsDevice.DrawUiCache(_foregroundCache, bounds, viewport.Scale.Factor,
                renderer => DrawPanelForeground(renderer, bounds, palette, snapshot));
            // Both strips start at StatusTop, and the item strip is pushed down by the status
            // height plus the 2-pixel gap computed above.
            _statusStrip.Draw(graphicsDevice, viewport,
                new RectangleF(bounds.Left + BarLeft, bounds.Top + StatusTop, BarWidth, statusHeight),
                palette,
                _profile,
                statuses);
            _activeItemEffectStrip.Draw(
                graphicsDevice,
                viewport,
                new RectangleF(bounds.Left + BarLeft, bounds.Top + StatusTop + statusHeight + itemEffectGap, BarWidth, itemEffectHeight),
                palette,
                itemEffects);
            DrawExperienceToast(graphicsDevice, viewport, palette, timestamp);
        }

        public void NotifyExperienceGained(long amount, long timestamp)
        {
            // Zero or negative amounts are rejected with ArgumentOutOfRangeException rather than
            // shown.
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount));
            // For example, +100 followed by +50 one second later shows "+150 EXP", and the
            // 3-second fade restarts from the second gain; a gain after expiry starts again at the
            // new amount.
            bool active = _experienceToastStarted != 0L &&
                Stopwatch.GetElapsedTime(_experienceToastStarted, timestamp).TotalMilliseconds < ExperienceToastDurationMilliseconds;
            // The checked addition throws OverflowException instead of wrapping if the accumulated
            // total exceeds long.MaxValue.
            _experienceToastAmount = active ? checked(_experienceToastAmount + amount) : amount;
            _experienceToastStarted = timestamp;
            // The cached toast image holds the old amount text, so it must be rerendered.
            _experienceToastCache.Invalidate();
        }

        public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
        {
            // The old styles are kept and disposed only after the fields point at the new ones, so
            // no field ever refers to a disposed style.
            UiTextStyle oldValue = _valueStyle;
            UiTextStyle oldLeadingValue = _leadingValueStyle;
            UiTextStyle oldTrailingValue = _trailingValueStyle;
            UiTextStyle oldExperienceToast = _experienceToastStyle;
            (_valueStyle, _leadingValueStyle, _trailingValueStyle) = CreateValueStyles(renderer, language);
            _experienceToastStyle = CreateExperienceToastStyle(renderer, language);
            _statusStrip.SetLanguage(renderer, language);
            _activeItemEffectStrip.SetLanguage(renderer, language);
            _language = language;
            // Both caches contain text drawn with the old styles and language, so each is
            // invalidated; the background has no text and is kept.
            _foregroundCache.Invalidate();
            _experienceToastCache.Invalidate();
            oldExperienceToast.Dispose();
            oldTrailingValue.Dispose();
            oldLeadingValue.Dispose();
            oldValue.Dispose();
        }

        public void Dispose()
        {
            // Any pointer interaction is cancelled before the strips that hold the pointer state
            // are disposed.
            CancelInteraction();
            _trailingValueStyle.Dispose();
            _leadingValueStyle.Dispose();
            _valueStyle.Dispose();
            _experienceToastStyle.Dispose();
            _activeItemEffectStrip.Dispose();
            _statusStrip.Dispose();
            _experienceToastCache.Dispose();
            _foregroundCache.Dispose();
            _backgroundCache.Dispose();
        }

        protected override void OnPointerMove(PointF point)
        {
            _statusStrip.SetPointer(point);
            _activeItemEffectStrip.SetPointer(point);
        }

        protected override void OnCancelInteraction()
        {
            _statusStrip.ClearPointer();
            _activeItemEffectStrip.ClearPointer();
        }

        private static void DrawPanelBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
        {
            UiWindowChrome.DrawCompactSurface(renderer, bounds, palette);
            RectangleF handle = new(bounds.Left + HandleLeft, bounds.Top + HandleTop, HandleWidth, HandleHeight);
            renderer.Fill(handle, palette.Field);
            renderer.Outline(handle, palette.FieldBorder);
            // The three 2-pixel grip lines, 5 pixels apart, span 12 pixels centred on the handle:
            // the handle centre at 42 minus 6 gives lines at 36, 41 and 46.
            float gripTop = handle.Top + (handle.Height / 2f) - 6f;
            for (int index = 0; index < 3; index++)
                renderer.Fill(new RectangleF(handle.Left + 2f, gripTop + (index * 5f), handle.Width - 4f, 2f), palette.Border);
            DrawValueBarBackground(renderer, GetBarBounds(bounds, HealthTop), palette);
            DrawValueBarBackground(renderer, GetBarBounds(bounds, ManaTop), palette);
            DrawValueBarBackground(renderer, GetBarBounds(bounds, ExperienceTop), palette);
        }

        /// <summary>
        /// Runs only when the foreground cache is rebuilt, which happens after a value change, a
        /// language change, or a cache invalidation.
        /// </summary>
        private void DrawPanelForeground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette, VitalsSnapshot snapshot)
        {
            DrawValueBarForeground(renderer, GetBarBounds(bounds, HealthTop),
                snapshot.Health, snapshot.MaxHealth, $"HP {snapshot.Health} / {snapshot.MaxHealth}", palette);
            DrawValueBarForeground(renderer, GetBarBounds(bounds, ManaTop),
                snapshot.Mana, snapshot.MaxMana, $"MP {snapshot.Mana} / {snapshot.MaxMana}", palette);
            DrawExperienceBarForeground(renderer, GetBarBounds(bounds, ExperienceTop), snapshot, palette);
        }

        private void DrawExperienceBarForeground(UiRasterizer renderer, RectangleF bounds, VitalsSnapshot snapshot,
            InterfacePalette palette)
        {
            DrawValueBarChrome(renderer, bounds, snapshot.Experience, snapshot.RequiredExperience, palette);
            // Trimming BarHeight from the width, after a 10-pixel start inset, leaves the same
            // 10-pixel inset at the trailing edge: 232 − 20 = 212, ending at 222.
            RectangleF textBounds = new(bounds.Left + ValueTextInset, bounds.Top,
                bounds.Width - BarHeight, bounds.Height);
            // The level is drawn with leading alignment and the experience figures with trailing
            // alignment, in the same rectangle, so each sits at an opposite end of the bar.
            renderer.Text($"{_language.Level} {snapshot.Level}", textBounds, _leadingValueStyle, palette.Text);
            // When the required experience is zero, only the current total is shown, and
            // GetFraction leaves the bar empty.
            string centre = snapshot.RequiredExperience == 0
                ? $"{snapshot.Experience:N0}"
                : $"{snapshot.Experience:N0} / {snapshot.RequiredExperience:N0}";
            renderer.Text(centre, textBounds, _trailingValueStyle, palette.Text);
        }

        private static void DrawValueBarBackground(UiRasterizer renderer, RectangleF bounds, InterfacePalette palette)
        {
            renderer.FillRounded(bounds, 5f, palette.Field);
        }

        private void DrawValueBarForeground(UiRasterizer renderer, RectangleF bounds, long value, long maximum,
            string text, InterfacePalette palette)
        {
            DrawValueBarChrome(renderer, bounds, value, maximum, palette);
            renderer.Text(text, bounds, _valueStyle, palette.Text);
        }

        private static void DrawValueBarChrome(UiRasterizer renderer, RectangleF bounds, long value, long maximum,
            InterfacePalette palette)
        {
            // The gloss layers cover only the filled part, so an empty bar shows just its outline.
            float fillWidth = GetFillWidth(bounds, value, maximum);
            if (fillWidth > 0f)
            {
                // The interior is inset by 1 pixel on every side; the light half sits on top of
                // the shade half, and a 1-pixel highlight line runs along the top edge.
                float interiorHeight = bounds.Height - 2f;
                renderer.Fill(new RectangleF(bounds.Left + 1f, bounds.Top + 1f, fillWidth,
                    interiorHeight / 2f), GlossLightColour);
                renderer.Fill(new RectangleF(bounds.Left + 1f, bounds.Top + 1f + interiorHeight / 2f, fillWidth,
                    interiorHeight / 2f), GlossShadeColour);
                renderer.Fill(new RectangleF(bounds.Left + 1f, bounds.Top + 1f, fillWidth, 1f),
                    BarHighlightColour);
            }
            renderer.OutlineRounded(bounds, 5f, palette.FieldBorder);
        }

        private void DrawFlowingFills(GraphicsDevice graphicsDevice, UiViewport viewport, RectangleF windowBounds,
            VitalsSnapshot snapshot)
        {
            // The value is in milliseconds; taking it modulo the 3500 ms cycle gives a phase from
            // 0 to 1. For example, at 1750 ms the base phase is 0.5, mana is 0.92 and experience
            // is 0.34.
            double seconds = Stopwatch.GetElapsedTime(_flowStarted).TotalMilliseconds;
            float baseProgress = (float)(seconds % FlowCycleMilliseconds / FlowCycleMilliseconds);
            DrawFlowingFill(graphicsDevice, viewport, GetBarBounds(windowBounds, HealthTop),
                snapshot.Health, snapshot.MaxHealth, HealthColour, baseProgress);
            DrawFlowingFill(graphicsDevice, viewport, GetBarBounds(windowBounds, ManaTop),
                snapshot.Mana, snapshot.MaxMana, ManaColour, (baseProgress + ManaFlowOffset) % 1f);
            DrawFlowingFill(graphicsDevice, viewport, GetBarBounds(windowBounds, ExperienceTop),
                snapshot.Experience, snapshot.RequiredExperience, ExperienceColour, (baseProgress + 0.84f) % 1f);
        }

        private static void DrawFlowingFill(GraphicsDevice graphicsDevice, UiViewport viewport,
            RectangleF bounds, long value, long maximum, Color4 colour, float progress)
        {
            float fillWidth = GetFillWidth(bounds, value, maximum);
            // Skipping a zero width avoids issuing a degenerate draw for an empty bar.
            if (fillWidth <= 0f)
                return;
            graphicsDevice.DrawVitalityFill(new RectangleF(bounds.Left + 1f, bounds.Top + 1f,
                fillWidth, bounds.Height - 2f), viewport.Scale.Factor, colour, progress);
        }

        private static RectangleF GetBarBounds(RectangleF windowBounds, float top)
        {
            return new RectangleF(windowBounds.Left + BarLeft, windowBounds.Top + top, BarWidth, BarHeight);
        }

        private void DrawExperienceToast(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette,
            long timestamp)
        {
            if (_experienceToastStarted == 0L)
                return;
            // The expiry is detected here, during drawing, and clearing the start time stops later
            // frames from drawing the toast.
            double elapsed = Stopwatch.GetElapsedTime(_experienceToastStarted, timestamp).TotalMilliseconds;
            if (elapsed >= ExperienceToastDurationMilliseconds)
            {
                _experienceToastStarted = 0L;
                return;
            }
            float progress = (float)(elapsed / ExperienceToastDurationMilliseconds);
            RectangleF windowBounds = Bounds;
            // The toast lines up with the window's right edge and is clamped so it stays
            // horizontally inside the viewport.
            float left = Math.Clamp(windowBounds.Right - ExperienceToastWidth, viewport.Bounds.Left,
                viewport.Bounds.Right - ExperienceToastWidth);
            float below = windowBounds.Bottom + ExperienceToastGap;
            // The toast goes below the window if it fits above the viewport bottom, and otherwise
            // flips above the window.
            float top = below + ExperienceToastHeight <= viewport.Bounds.Bottom
                ? below
                : windowBounds.Top - ExperienceToastGap - ExperienceToastHeight;
            RectangleF bounds = new(left, top, ExperienceToastWidth, ExperienceToastHeight);
            // The opacity fades quadratically: at 1500 ms the progress is 0.5 and the opacity is
            // 0.75, so the toast stays bright early and drops off near the end.
            float opacity = 1f - progress * progress;
            graphicsDevice.DrawUiCache(_experienceToastCache, bounds, viewport.Scale.Factor, renderer =>
            {
                renderer.FillRounded(bounds, 5f, palette.Panel);
                renderer.OutlineRounded(bounds, 5f, palette.Border);
                renderer.Text($"+{_experienceToastAmount:N0} EXP", bounds, _experienceToastStyle, ExperienceToastColour);
            }, opacity);
        }

        private static void DrawVitalityDelta(GraphicsDevice graphicsDevice, UiViewport viewport,
            RectangleF bounds, BarDeltaAnimation animation, long timestamp, Color4 lossColour, Color4 gainColour)
        {
            // When no sweep is running, nothing is drawn, and the fill simply shows the current
            // value.
            if (!animation.TryGet(timestamp, out float edge, out float target, out bool gain))
                return;

            float left = bounds.Left + 1f;
            float fullWidth = bounds.Width - 2f;
            // The band covers the range between the moving edge and the target. For example,
            // health falling from 0.8 to 0.5 with the edge at 0.65 on a 230-wide interior spans
            // 115 to 149.5 past the left edge, in the loss colour.
            float lower = left + Math.Min(edge, target) * fullWidth;
            float upper = left + Math.Max(edge, target) * fullWidth;
            if (upper - lower > 0f)
            {
                graphicsDevice.DrawSolid(new RectangleF(lower, bounds.Top + 1f,
                    upper - lower, bounds.Height - 2f), viewport.Scale.Factor, gain ? gainColour : lossColour);
            }
            // The 2.5-pixel marker is centred on the edge, then clamped so it never extends past
            // either end of the interior.
            float edgeX = Math.Clamp(left + edge * fullWidth - (2.5f / 2f), left,
                left + fullWidth - 2.5f);
            graphicsDevice.DrawSolid(new RectangleF(edgeX, bounds.Top + 1f,
                2.5f, bounds.Height - 2f), viewport.Scale.Factor, DeltaEdgeColour);
        }

        private static float GetFillWidth(RectangleF bounds, long value, long maximum)
            => (bounds.Width - 2f) * GetFraction(value, maximum);

        private static float GetFraction(long value, long maximum)
            => maximum == 0 ? 0f : (float)Math.Clamp((double)value / maximum, 0d, 1d);

        private VitalsSnapshot GetSnapshot()
            => new(_user.Health, _user.MaxHealth, _user.Mana, _user.MaxMana,
                _user.Level, _user.Experience, _user.RequiredExperience);

        /// <summary>
        /// The three styles differ only in alignment, and they are created together so that
        /// construction and SetLanguage always replace them as a set.
        /// </summary>
        private static (UiTextStyle Value, UiTextStyle LeadingValue, UiTextStyle TrailingValue)
            CreateValueStyles(UiRasterizer renderer, InterfaceLanguage language)
            => (
                renderer.CreateTextStyle(language.Locale, 11f, TextAlignment.Center,
                    language.ReadingDirection, fontWeight: FontWeight.Normal),
                renderer.CreateTextStyle(language.Locale, 11f, TextAlignment.Leading,
                    language.ReadingDirection, fontWeight: FontWeight.Normal),
                renderer.CreateTextStyle(language.Locale, 11f, TextAlignment.Trailing,
                    language.ReadingDirection, fontWeight: FontWeight.Normal));

        private static UiTextStyle CreateExperienceToastStyle(UiRasterizer renderer, InterfaceLanguage language)
            => renderer.CreateTextStyle(language.Locale, 14f, TextAlignment.Center,
                language.ReadingDirection, fontWeight: FontWeight.Normal);

        private readonly record struct VitalsSnapshot(int Health, int MaxHealth, int Mana, int MaxMana,
            int Level, long Experience, long RequiredExperience);

        /// <summary>
        /// Animates a bar's displayed edge from its previous fraction to a new one over 500 ms, and
        /// reports whether a sweep is still running.
        /// </summary>
        private sealed class BarDeltaAnimation
        {
            private float _start;
            private float _target;
            private long _startedAt;
            private bool _active;

            public BarDeltaAnimation(float initial)
                => Reset(initial);

            public void Reset(float value)
            {
                _start = value;
                _target = value;
                _startedAt = 0L;
                _active = false;
            }

            /// <summary>
            /// Starting from the current animated edge, not the old target, lets a change that
            /// arrives mid-sweep continue smoothly from where the edge is; moves under 0.0001 do
            /// not start a sweep.
            /// </summary>
            public void Begin(float target, long timestamp)
            {
                _start = GetEdge(timestamp);
                _target = target;
                _startedAt = timestamp;
                _active = MathF.Abs(_start - _target) > 0.0001f;
            }

            /// <summary>
            /// The edge is computed before reading _active, because GetEdge clears _active once the
            /// duration has passed, so the final frame already reports false.
            /// </summary>
            public bool TryGet(long timestamp, out float edge, out float target, out bool gain)
            {
                edge = GetEdge(timestamp);
                target = _target;
                // The direction is measured from the sweep's start, not from the current edge.
                gain = _target > _start;
                return _active;
            }

            private float GetEdge(long timestamp)
            {
                if (!_active)
                    return _target;
                float progress = (float)(Stopwatch.GetElapsedTime(_startedAt, timestamp).TotalMilliseconds /
                    DeltaDurationMilliseconds);
                // Crossing the full duration ends the sweep as a side effect, which is why GetEdge
                // is not a pure query.
                if (progress >= 1f)
                {
                    _active = false;
                    return _target;
                }
                // The clamp catches negative progress when the timestamp is earlier than the
                // start.
                progress = Math.Clamp(progress, 0f, 1f);
                // This smoothstep curve eases in and out: progress 0.25 gives 0.15625, 0.5 gives
                // 0.5, and 0.75 gives 0.84375.
                float eased = progress * progress * (3f - 2f * progress);
                return _start + (_target - _start) * eased;
            }
        }
    }
