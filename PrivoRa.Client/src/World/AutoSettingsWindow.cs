/*
 * Implements a floating window with three tabs for editing potion, hunting and town automation
 * settings and handing the edits out as change messages. Each tab edits its own draft record.
 * Pointer handlers capture a control on pointer-down, apply it to the draft on pointer-up if the
 * pointer is still over it, and then store a change message built from the draft of the tab that
 * is showing. The owner polls the three Take methods, each of which hands over and clears a single
 * pending message. It pushes settings back through the Apply overloads, which leave the draft
 * alone while a message of that kind is still pending. Drawing goes through two texture caches
 * rebuilt after Invalidate, plus animated slider fills drawn fresh every frame on the potion tab.
 */
using System.Drawing;
using System.Diagnostics;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PrivoRa.Client.World;

/// <summary>The automatic-settings window: potion, hunting and town automation settings.</summary>
internal sealed class AutoSettingsWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Selects which page of controls is drawn and hit-tested; the pointer handlers and both draw
    /// passes branch on it.
    /// </summary>
    private enum AutoSettingsTab
    {
        AutoPotion,
        Hunting,
        Town
    }

    /// <summary>
    /// Radio choices on the hunting tab. They are not stored directly: SelectCombatStyle maps them
    /// onto the KitingEnabled and AutoMeleeAttackEnabled flags of the return draft, and
    /// SyncCombatStyleControls reads them back.
    /// </summary>
    private enum AutoCombatStyle
    {
        Melee,
        RangedOnly,
        Kiting
    }

    /// <summary>
    /// Tags carried by each checkbox. ToggleTown switches on the town tags, while the other
    /// checkboxes are told apart by reference in OnLeftPointerUp.
    /// </summary>
    private enum AutoSettingsAction
    {
        ToggleAutoPotion,
        ToggleAutoReturn,
        ToggleIgnoreHarvest,
        ToggleFollowLeader,
        ToggleIgnoreLowLevelTownMonsters,
        ToggleAutoAmulet,
        AutoSell,
        AutoRepair,
        AutoBuy,
        NoHealthPotions,
        NoManaPotions,
        ZeroDurability,
        NoPoison,
        NoAmulets,
        NoFreeSlots
    }

    /// <summary>
    /// Window size handed to the base constructor; the column constants below add up to fit it
    /// exactly: 26 + 224 + 28 + 316 + 26 = 620.
    /// </summary>
    private const float WindowWidth = 620f;
    private const float WindowHeight = 396f;
    private const float Inset = 26f;
    private const float ColumnGap = 28f;
    /// <summary>
    /// Column widths for the two-column layout of the hunting and town tabs, placed by
    /// GetColumnBounds.
    /// </summary>
    private const float ServicesColumnWidth = 224f;
    private const float SliderHeight = 30f;
    /// <summary>
    /// Full content width, 620 less two 26 insets; used for the tabs, the potion-tab rows and the
    /// full-width hunting checkbox.
    /// </summary>
    private const float SliderWidth = 568f;
    private const float PotionStyleWidth = 190f;
    private const float PotionStyleGap = 18f;
    private const float TriggersColumnWidth = 316f;
    private const float SectionHeadingHeight = 20f;
    private const float SectionHeadingGap = 10f;
    private const float SettingRowHeight = 30f;
    private const float SettingRowGap = 6f;
    /// <summary>
    /// Number of leading entries in _townControls laid out in the services column; the rest go in
    /// the triggers column.
    /// </summary>
    private const int TownServiceCount = 3;
    /// <summary>
    /// Length of one animation loop of the slider fills. ManaFlowOffset shifts the mana fill's
    /// phase by that fraction of a cycle, so the two fills do not move in step.
    /// </summary>
    private const double FlowCycleMilliseconds = 3500;
    private const float ManaFlowOffset = 0.42f;
    private static readonly Color4 HealthColour = new(0.611764705882353f, 0.227450980392157f, 0.211764705882353f, 0.886274509803922f);
    private static readonly Color4 ManaColour = new(0.266666666666667f, 0.462745098039216f, 0.745098039215686f, 0.886274509803922f);

    /// <summary>
    /// Used only when forwarding a pointer-down to the attempts text box.
    /// </summary>
    private readonly UiRasterizer _renderer;
    private readonly UiTabControl<AutoSettingsTab> _tabs;
    private readonly UiCheckBox<AutoSettingsAction> _enabled;
    private readonly UiComboBox<AutoPotionStyle> _potionStyle;
    private readonly UiCheckBox<AutoSettingsAction> _returnEnabled;
    private readonly UiCheckBox<AutoSettingsAction> _ignoreHarvest;
    private readonly UiCheckBox<AutoSettingsAction> _followLeader;
    private readonly UiCheckBox<AutoSettingsAction> _ignoreLowLevelTownMonsters;
    private readonly UiCheckBox<AutoSettingsAction> _autoAmulet;
    /// <summary>
    /// Three radio buttons, one per AutoCombatStyle, in enum order; RefreshText labels them by
    /// index in that same order.
    /// </summary>
    private readonly UiRadioButton<AutoCombatStyle>[] _combatStyleControls;
    /// <summary>
    /// Nine checkboxes whose order must match the values array in SyncTownControls and the labels
    /// array in RefreshText, since both are matched by index. The first TownServiceCount entries
    /// are services; the rest are return triggers.
    /// </summary>
    private readonly UiCheckBox<AutoSettingsAction>[] _townControls;
    private readonly UiSlider _healthSlider;
    private readonly UiSlider _manaSlider;
    private readonly UiTextBox _returnAttemptsInput;
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _labelStyle;
    private UiTextStyle _valueStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Single-slot outboxes, one per settings kind. Each is set when the user edits a draft and
    /// emptied by the matching Take method. While one is non-null, the matching Apply leaves the
    /// draft as it is.
    /// </summary>
    private AutoPotionSettingsChangeMessage? _pendingChange;
    private AutoReturnSettingsChangeMessage? _pendingReturnChange;
    private AutoTownSettingsChangeMessage? _pendingTownChange;
    /// <summary>
    /// Control captured on pointer-down and resolved on pointer-up; null when no press is in
    /// progress.
    /// </summary>
    private UiCheckBox<AutoSettingsAction>? _pressedCheckBox;
    private UiRadioButton<AutoCombatStyle>? _pressedCombatStyle;
    private UiSlider? _draggedSlider;
    /// <summary>
    /// Maximum vitals used to show each threshold percentage as an absolute amount; both stay 0
    /// until SetVitals is called.
    /// </summary>
    private int _maxHealth;
    private int _maxMana;
    /// <summary>
    /// The background cache holds the heading, labels and control frames. The foreground cache
    /// holds slider values, the attempts text box and the dropdown list. Invalidate clears both.
    /// </summary>
    private readonly UiTextureCache _backgroundCache = new();
    private readonly UiTextureCache _foregroundCache = new();
    /// <summary>
    /// Start time of the fill animation; its elapsed time drives the phase in DrawFlowingFills.
    /// </summary>
    private readonly long _flowStarted = Stopwatch.GetTimestamp();
    private readonly TextEditor _returnAttemptsEditor = new();
    /// <summary>
    /// Working copies edited by the controls. Each change replaces the whole value with a
    /// with-expression copy, and change messages are built from these copies.
    /// </summary>
    private AutoPotionSettings _draft = AutoPotionSettings.Default;
    private AutoReturnSettings _returnDraft = AutoReturnSettings.Default;
    private AutoTownSettings _townDraft = AutoTownSettings.Default;

    /// <summary>
    /// Builds every control once with fixed sizes and seeds the sliders and text box from the
    /// default drafts. It then syncs the radio buttons and labels, so the window is consistent
    /// before the first Apply.
    /// </summary>
    public AutoSettingsWindow(UiRasterizer renderer, InterfaceLanguage language, UiTextInputScope textInput)
        : base(WindowWidth, WindowHeight, 34f, WindowWidth, WindowHeight, WindowWidth, WindowHeight,
            null, UiWindowAnchor.Center, 0f)
    {
        _renderer = renderer;
        _language = language;
        (_titleStyle, _sectionStyle, _labelStyle, _valueStyle, _buttonStyle) = CreateStyles(renderer, language);
        _tabs = new UiTabControl<AutoSettingsTab>(SliderWidth,
        [
            new UiTab<AutoSettingsTab>(AutoSettingsTab.AutoPotion, language.AutoPotionTab),
            new UiTab<AutoSettingsTab>(AutoSettingsTab.Hunting, language.AutoSettingsHuntingTab),
            new UiTab<AutoSettingsTab>(AutoSettingsTab.Town, language.AutoSettingsTownTab)
        ]);
        _enabled = new UiCheckBox<AutoSettingsAction>(SliderWidth, SliderHeight, AutoSettingsAction.ToggleAutoPotion);
        _potionStyle = new UiComboBox<AutoPotionStyle>(PotionStyleWidth, SliderHeight, SliderHeight,
            CreatePotionStyleOptions(language));
        _returnEnabled = new UiCheckBox<AutoSettingsAction>(TriggersColumnWidth, SliderHeight,
            AutoSettingsAction.ToggleAutoReturn);
        _ignoreHarvest = new UiCheckBox<AutoSettingsAction>(ServicesColumnWidth, SliderHeight,
            AutoSettingsAction.ToggleIgnoreHarvest);
        _followLeader = new UiCheckBox<AutoSettingsAction>(ServicesColumnWidth, SliderHeight,
            AutoSettingsAction.ToggleFollowLeader);
        _autoAmulet = new UiCheckBox<AutoSettingsAction>(ServicesColumnWidth, SliderHeight,
            AutoSettingsAction.ToggleAutoAmulet);
        _ignoreLowLevelTownMonsters = new UiCheckBox<AutoSettingsAction>(SliderWidth, SliderHeight,
            AutoSettingsAction.ToggleIgnoreLowLevelTownMonsters);
        _combatStyleControls =
        [
            CreateCombatStyleControl(AutoCombatStyle.Melee),
            CreateCombatStyleControl(AutoCombatStyle.RangedOnly),
            CreateCombatStyleControl(AutoCombatStyle.Kiting)
        ];
        _townControls =
        [
            CreateTownControl(AutoSettingsAction.AutoSell, ServicesColumnWidth),
            CreateTownControl(AutoSettingsAction.AutoRepair, ServicesColumnWidth),
            CreateTownControl(AutoSettingsAction.AutoBuy, ServicesColumnWidth),
            CreateTownControl(AutoSettingsAction.NoHealthPotions, TriggersColumnWidth),
            CreateTownControl(AutoSettingsAction.NoManaPotions, TriggersColumnWidth),
            CreateTownControl(AutoSettingsAction.ZeroDurability, TriggersColumnWidth),
            CreateTownControl(AutoSettingsAction.NoPoison, TriggersColumnWidth),
            CreateTownControl(AutoSettingsAction.NoAmulets, TriggersColumnWidth),
            CreateTownControl(AutoSettingsAction.NoFreeSlots, TriggersColumnWidth)
        ];
        // The 1 to 100 slider range keeps values within a byte, which the checked cast in
        // SyncSliderDraft relies on.
        _healthSlider = new UiSlider(SliderWidth, SliderHeight, minimum: 1, maximum: 100, _draft.HealthThresholdPercent);
        _manaSlider = new UiSlider(SliderWidth, SliderHeight, minimum: 1, maximum: 100, _draft.ManaThresholdPercent);
        _returnAttemptsEditor.SetText(_returnDraft.MaximumAttempts.ToString());
        // The text box calls back into Invalidate and ReturnAttemptsTextChanged, so each edit
        // redraws and may queue a return-settings message.
        _returnAttemptsInput = new UiTextBox(120f, SliderHeight, _returnAttemptsEditor, _valueStyle,
            false, textInput, 10, Invalidate, ReturnAttemptsTextChanged);
        // Radio selection is derived from the draft flags rather than stored, so it is set here
        // from the default draft.
        SyncCombatStyleControls();
        RefreshText();
    }

    /// <summary>
    /// Hands the pending potion message to the caller and clears it, so each change is returned
    /// once; returns null when nothing changed since the last call. Clearing it also lets the next
    /// Apply replace the draft again.
    /// </summary>
    public AutoPotionSettingsChangeMessage? TakeChangeRequest()
    {
        AutoPotionSettingsChangeMessage? request = _pendingChange;
        _pendingChange = null;
        return request;
    }

    /// <summary>
    /// Same hand-over-and-clear pattern, for changes made on the hunting tab or through the
    /// attempts text box.
    /// </summary>
    public AutoReturnSettingsChangeMessage? TakeReturnChangeRequest()
    {
        AutoReturnSettingsChangeMessage? request = _pendingReturnChange;
        _pendingReturnChange = null;
        return request;
    }

    /// <summary>
    /// Same hand-over-and-clear pattern, for changes made on the town tab.
    /// </summary>
    public AutoTownSettingsChangeMessage? TakeTownChangeRequest()
    {
        AutoTownSettingsChangeMessage? request = _pendingTownChange;
        _pendingTownChange = null;
        return request;
    }

    /// <summary>
    /// Takes incoming potion settings. While a local change is still waiting to be taken, the draft
    /// and controls keep the user's values and the incoming settings are dropped. The window is
    /// invalidated either way.
    /// </summary>
    public void Apply(AutoPotionSettings settings)
    {
        if (_pendingChange is null)
        {
            _draft = settings;
            _enabled.IsChecked = settings.Enabled;
            _potionStyle.SetSelected(settings.Style);
            _healthSlider.SetValue(settings.HealthThresholdPercent);
            _manaSlider.SetValue(settings.ManaThresholdPercent);
        }

        Invalidate();
    }

    /// <summary>
    /// Same pending-change guard as the potion overload. The combat radio buttons and the attempts
    /// text are rebuilt from the new draft.
    /// </summary>
    public void Apply(AutoReturnSettings settings)
    {
        if (_pendingReturnChange is null)
        {
            _returnDraft = settings;
            _returnEnabled.IsChecked = settings.Enabled;
            _ignoreHarvest.IsChecked = settings.IgnoreHarvest;
            _followLeader.IsChecked = settings.FollowGroupLeader;
            _ignoreLowLevelTownMonsters.IsChecked = settings.IgnoreLowLevelTownMonsters;
            _autoAmulet.IsChecked = settings.AutoAmuletEnabled;
            SyncCombatStyleControls();
            _returnAttemptsEditor.SetText(settings.MaximumAttempts.ToString());
        }

        Invalidate();
    }

    /// <summary>
    /// Same guard as above; SyncTownControls copies all nine flags onto the checkboxes.
    /// </summary>
    public void Apply(AutoTownSettings settings)
    {
        if (_pendingTownChange is null)
        {
            _townDraft = settings;
            SyncTownControls();
        }

        Invalidate();
    }

    /// <summary>
    /// The attempts box is the window's only text input, so its focus is the window's text focus.
    /// </summary>
    public bool HasTextInputFocus => _returnAttemptsInput.IsFocused;

    /// <summary>
    /// Commits the attempts text. Valid numbers were already copied into the draft as they were
    /// typed. This step only restores the last valid count when the text is not a positive integer,
    /// then drops focus.
    /// </summary>
    public void CompleteTextInput()
    {
        NormalizeReturnAttemptsText();
        _returnAttemptsInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// Reverts the editor to the draft's count. Each valid keystroke already updated the draft and
    /// queued a message, so this restores the last valid value typed, not the value from before
    /// editing began.
    /// </summary>
    public void CancelTextInput()
    {
        _returnAttemptsEditor.SetText(_returnDraft.MaximumAttempts.ToString());
        _returnAttemptsInput.SetFocused(false);
        Invalidate();
    }

    /// <summary>
    /// The equality check skips invalidation when the vitals are unchanged, so calling this every
    /// frame with the same values does not rebuild both caches.
    /// </summary>
    public void SetVitals(int maxHealth, int maxMana)
    {
        if (_maxHealth == maxHealth && _maxMana == maxMana)
        {
            return;
        }

        _maxHealth = maxHealth;
        _maxMana = maxMana;
        Invalidate();
    }

    /// <summary>
    /// New styles are created before the old ones are disposed, and all five are swapped in
    /// together. The text box then gets the new value style, because it holds its own reference to
    /// the style it was given.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        (UiTextStyle titleStyle, UiTextStyle sectionStyle, UiTextStyle labelStyle,
            UiTextStyle valueStyle, UiTextStyle buttonStyle) = CreateStyles(renderer, language);
        DisposeStyles();
        (_titleStyle, _sectionStyle, _labelStyle, _valueStyle, _buttonStyle) =
            (titleStyle, sectionStyle, labelStyle, valueStyle, buttonStyle);
        _returnAttemptsInput.SetTextStyle(_valueStyle);
        _language = language;
        // RefreshText reassigns every label and the potion-style options in the new language.
        RefreshText();
        Invalidate();
    }

    public override void Arrange(UiViewport viewport)
    {
        // Window placement comes first because ArrangeControls positions everything relative to
        // Bounds and TitleBounds.
        ArrangeWindow(viewport);
        ArrangeControls();
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
        {
            return;
        }

        // Arranged on every draw, so the layout follows viewport and scale changes before the
        // caches are drawn.
        Arrange(viewport);
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f);
        graphicsDevice.DrawUiCache(_backgroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawBackground(renderer, palette));
        if (_tabs.Selected == AutoSettingsTab.AutoPotion)
        {
            // Animated fills are drawn outside both caches, every frame, between the background
            // and the foreground, so the slider values in the foreground stay on top of them.
            DrawFlowingFills(graphicsDevice, viewport);
        }
        if (_tabs.Selected == AutoSettingsTab.Hunting && _returnAttemptsInput.IsFocused)
        {
            // While the attempts box is focused, the foreground is rebuilt every frame, so caret
            // changes appear without an explicit Invalidate.
            _foregroundCache.Invalidate();
        }

        graphicsDevice.DrawUiCache(_foregroundCache, Bounds, viewport.Scale.Factor,
            renderer => DrawForeground(renderer, palette));
    }

    /// <summary>
    /// The close button's side follows the current language's flow direction.
    /// </summary>
    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Hit-tests in a fixed order and captures at most one control: the tab strip first on every
    /// tab, then only the controls of the selected tab. When nothing is hit, the press goes to the
    /// base handler. Checkboxes and radio buttons are only marked pressed here; their effect is
    /// applied in OnLeftPointerUp.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        // Clears any capture left over from an earlier press before looking for a new one.
        _pressedCheckBox = null;
        _pressedCombatStyle = null;
        _draggedSlider = null;
        // A click outside an open dropdown closes it but is still handled below, so the same click
        // can hit another control.
        if (_potionStyle.IsExpanded && !_potionStyle.Contains(point))
        {
            _potionStyle.Collapse();
        }
        if (_tabs.Contains(point))
        {
            _tabs.Select(point);
            // Leaving the hunting tab drops focus from the attempts box, which is only drawn
            // there.
            if (_tabs.Selected != AutoSettingsTab.Hunting)
            {
                _returnAttemptsInput.SetFocused(false);
            }
            UiButtonFeedback.Play();
            Invalidate();
            return;
        }

        if (_tabs.Selected == AutoSettingsTab.Hunting)
        {
            // Radio buttons are tested before the checkboxes; the first control containing the
            // point wins.
            foreach (UiRadioButton<AutoCombatStyle> control in _combatStyleControls)
            {
                if (!control.Contains(point))
                {
                    continue;
                }

                control.IsPressed = true;
                _pressedCombatStyle = control;
                Invalidate();
                return;
            }

            if (_returnEnabled.Contains(point))
            {
                _returnEnabled.IsPressed = true;
                _pressedCheckBox = _returnEnabled;
                Invalidate();
                return;
            }

            if (_ignoreHarvest.Contains(point))
            {
                _ignoreHarvest.IsPressed = true;
                _pressedCheckBox = _ignoreHarvest;
                Invalidate();
                return;
            }

            if (_followLeader.Contains(point))
            {
                _followLeader.IsPressed = true;
                _pressedCheckBox = _followLeader;
                Invalidate();
                return;
            }

            if (_ignoreLowLevelTownMonsters.Contains(point))
            {
                _ignoreLowLevelTownMonsters.IsPressed = true;
                _pressedCheckBox = _ignoreLowLevelTownMonsters;
                Invalidate();
                return;
            }

            if (_returnAttemptsInput.Contains(point))
            {
                // The text box takes the press immediately rather than being captured for
                // pointer-up.
                _returnAttemptsInput.PointerDown(_renderer, point, ExtendPointerSelection);
                Invalidate();
                return;
            }

            if (_autoAmulet.Contains(point))
            {
                _autoAmulet.IsPressed = true;
                _pressedCheckBox = _autoAmulet;
                Invalidate();
                return;
            }

            base.OnLeftPointerDown(point);
            return;
        }

        if (_tabs.Selected == AutoSettingsTab.Town)
        {
            foreach (UiCheckBox<AutoSettingsAction> control in _townControls)
            {
                if (!control.Contains(point))
                {
                    continue;
                }

                control.IsPressed = true;
                _pressedCheckBox = control;
                Invalidate();
                return;
            }

            base.OnLeftPointerDown(point);
            return;
        }

        // Past this point only the potion tab remains.
        if (_tabs.Selected != AutoSettingsTab.AutoPotion)
        {
            base.OnLeftPointerDown(point);
            return;
        }

        if (_potionStyle.Contains(point))
        {
            // When Click returns true, the chosen style is written to the draft and queued right
            // away, without waiting for pointer-up.
            if (_potionStyle.Click(point))
            {
                _draft = _draft with { Style = _potionStyle.Selected };
                _pendingChange = new AutoPotionSettingsChangeMessage(_draft);
            }

            UiButtonFeedback.Play();
            Invalidate();
        }
        else if (_enabled.ContainsBox(point))
        {
            // Only the area ContainsBox reports counts as a hit for this checkbox, unlike the
            // hunting and town checkboxes, which use Contains.
            _enabled.IsPressed = true;
            _pressedCheckBox = _enabled;
            Invalidate();
        }
        else if (_healthSlider.Contains(point))
        {
            // BeginDrag receives the press point, and SyncSliderDraft copies the resulting value
            // into the draft at once. OnPointerMove keeps syncing while _draggedSlider is set.
            _draggedSlider = _healthSlider;
            _healthSlider.BeginDrag(point);
            SyncSliderDraft();
            Invalidate();
        }
        else if (_manaSlider.Contains(point))
        {
            _draggedSlider = _manaSlider;
            _manaSlider.BeginDrag(point);
            SyncSliderDraft();
            Invalidate();
        }
        else
        {
            base.OnLeftPointerDown(point);
        }
    }

    /// <summary>
    /// Refreshes the hover state of every control and sets changed whenever any of it flips, so the
    /// caches are rebuilt only when something visible changed. Controls gated on a tab that is not
    /// showing are forced unhovered. Because of that, releasing over one of them does nothing in
    /// OnLeftPointerUp.
    /// </summary>
    protected override void OnPointerMove(PointF point)
    {
        // Layout is refreshed first so hit tests use current bounds, even if no draw has happened
        // since the window moved.
        ArrangeControls();
        // The non-short-circuit | makes every control process the move, even after an earlier one
        // reports a change.
        bool changed = _tabs.PointerMove(point) | _potionStyle.PointerMove(point)
            | _healthSlider.PointerMove(point) | _manaSlider.PointerMove(point);
        bool enabledHovered = _enabled.ContainsBox(point);
        if (_enabled.IsHovered != enabledHovered)
        {
            _enabled.IsHovered = enabledHovered;
            changed = true;
        }

        bool returnHovered = _returnEnabled.Contains(point);
        if (_returnEnabled.IsHovered != returnHovered)
        {
            _returnEnabled.IsHovered = returnHovered;
            changed = true;
        }

        foreach (UiRadioButton<AutoCombatStyle> control in _combatStyleControls)
        {
            bool hovered = _tabs.Selected == AutoSettingsTab.Hunting && control.Contains(point);
            if (control.IsHovered != hovered)
            {
                control.IsHovered = hovered;
                changed = true;
            }
        }

        bool harvestHovered = _tabs.Selected == AutoSettingsTab.Hunting && _ignoreHarvest.Contains(point);
        if (_ignoreHarvest.IsHovered != harvestHovered)
        {
            _ignoreHarvest.IsHovered = harvestHovered;
            changed = true;
        }

        bool followLeaderHovered = _tabs.Selected == AutoSettingsTab.Hunting && _followLeader.Contains(point);
        if (_followLeader.IsHovered != followLeaderHovered)
        {
            _followLeader.IsHovered = followLeaderHovered;
            changed = true;
        }

        bool amuletHovered = _tabs.Selected == AutoSettingsTab.Hunting && _autoAmulet.Contains(point);
        bool lowLevelTownMonstersHovered = _tabs.Selected == AutoSettingsTab.Hunting
            && _ignoreLowLevelTownMonsters.Contains(point);
        if (_ignoreLowLevelTownMonsters.IsHovered != lowLevelTownMonstersHovered)
        {
            _ignoreLowLevelTownMonsters.IsHovered = lowLevelTownMonstersHovered;
            changed = true;
        }
        if (_autoAmulet.IsHovered != amuletHovered)
        {
            _autoAmulet.IsHovered = amuletHovered;
            changed = true;
        }

        foreach (UiCheckBox<AutoSettingsAction> control in _townControls)
        {
            bool hovered = _tabs.Selected == AutoSettingsTab.Town && control.Contains(point);
            if (control.IsHovered != hovered)
            {
                control.IsHovered = hovered;
                changed = true;
            }
        }

        // While a slider drag is active, the draft follows the slider on every move and a redraw
        // is forced.
        if (_draggedSlider is not null)
        {
            SyncSliderDraft();
            changed = true;
        }
        if (changed)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Resolves the press captured on pointer-down. A radio button or checkbox takes effect only if
    /// the pointer is still over it on release, so pressing and then moving off cancels. The
    /// playSound flag doubles as a change flag: when set, a message is built from the draft of the
    /// currently selected tab.
    /// </summary>
    protected override void OnLeftPointerUp()
    {
        bool playSound = false;
        // Remembered so that a release which changes nothing still redraws to clear the pressed
        // look.
        bool wasDragging = _pressedCombatStyle is not null || _pressedCheckBox is not null
            || _draggedSlider is not null;
        if (_pressedCombatStyle is not null)
        {
            // Reselecting the current style is ignored, so no message is queued for it.
            if (_pressedCombatStyle.IsHovered && !_pressedCombatStyle.IsSelected)
            {
                SelectCombatStyle(_pressedCombatStyle.Value);
                UiButtonFeedback.Play();
                playSound = true;
            }
            _pressedCombatStyle.IsPressed = false;
            _pressedCombatStyle = null;
        }
        if (_pressedCheckBox is not null)
        {
            if (_pressedCheckBox.IsHovered)
            {
                // Checkboxes are identified by reference; each one toggles its flag in the return
                // draft and mirrors the result onto the control.
                if (ReferenceEquals(_pressedCheckBox, _returnEnabled))
                {
                    _returnDraft = _returnDraft with { Enabled = !_returnDraft.Enabled };
                    _returnEnabled.IsChecked = _returnDraft.Enabled;
                }
                else if (ReferenceEquals(_pressedCheckBox, _ignoreHarvest))
                {
                    _returnDraft = _returnDraft with { IgnoreHarvest = !_returnDraft.IgnoreHarvest };
                    _ignoreHarvest.IsChecked = _returnDraft.IgnoreHarvest;
                }
                else if (ReferenceEquals(_pressedCheckBox, _followLeader))
                {
                    _returnDraft = _returnDraft with { FollowGroupLeader = !_returnDraft.FollowGroupLeader };
                    _followLeader.IsChecked = _returnDraft.FollowGroupLeader;
                }
                else if (ReferenceEquals(_pressedCheckBox, _autoAmulet))
                {
                    _returnDraft = _returnDraft with { AutoAmuletEnabled = !_returnDraft.AutoAmuletEnabled };
                    _autoAmulet.IsChecked = _returnDraft.AutoAmuletEnabled;
                }
                else if (ReferenceEquals(_pressedCheckBox, _ignoreLowLevelTownMonsters))
                {
                    _returnDraft = _returnDraft with
                    {
                        IgnoreLowLevelTownMonsters = !_returnDraft.IgnoreLowLevelTownMonsters
                    };
                    _ignoreLowLevelTownMonsters.IsChecked = _returnDraft.IgnoreLowLevelTownMonsters;
                }
                else if (_townControls.Contains(_pressedCheckBox))
                {
                    // Town checkboxes all go through ToggleTown, which picks the flag from the
                    // control's Action tag.
                    ToggleTown(_pressedCheckBox.Action);
                }
                else
                {
                    // The only other checkbox that can be captured is _enabled on the potion tab.
                    _draft = _draft with { Enabled = !_draft.Enabled };
                    _enabled.IsChecked = _draft.Enabled;
                }
                UiButtonFeedback.Play();
                playSound = true;
            }

            _pressedCheckBox.IsPressed = false;
            _pressedCheckBox = null;
        }
        if (_draggedSlider is not null)
        {
            // Ending a drag syncs the final value and counts as a change, even if the value did
            // not move.
            _draggedSlider.EndDrag();
            SyncSliderDraft();
            UiButtonFeedback.Play();
            _draggedSlider = null;
            playSound = true;
        }

        if (playSound)
        {
            // The message kind follows the tab showing at release. For example, releasing a slider
            // drag queues an AutoPotionSettingsChangeMessage carrying both thresholds.
            if (_tabs.Selected == AutoSettingsTab.Hunting)
            {
                _pendingReturnChange = new AutoReturnSettingsChangeMessage(_returnDraft);
            }
            else if (_tabs.Selected == AutoSettingsTab.Town)
            {
                _pendingTownChange = new AutoTownSettingsChangeMessage(_townDraft);
            }
            else
            {
                _pendingChange = new AutoPotionSettingsChangeMessage(_draft);
            }
            Invalidate();
        }
        else if (wasDragging)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Clears every pressed flag and capture without applying anything, cancels both slider drags
    /// and collapses the dropdown. Drafts, pending messages and hover flags are left as they are.
    /// </summary>
    protected override void OnCancelInteraction()
    {
        _enabled.IsPressed = false;
        _returnEnabled.IsPressed = false;
        _ignoreHarvest.IsPressed = false;
        _followLeader.IsPressed = false;
        _ignoreLowLevelTownMonsters.IsPressed = false;
        _autoAmulet.IsPressed = false;
        foreach (UiRadioButton<AutoCombatStyle> control in _combatStyleControls)
        {
            control.IsPressed = false;
        }
        foreach (UiCheckBox<AutoSettingsAction> control in _townControls)
        {
            control.IsPressed = false;
        }
        _pressedCheckBox = null;
        _pressedCombatStyle = null;
        _healthSlider.CancelDrag();
        _manaSlider.CancelDrag();
        _potionStyle.Collapse();
        _draggedSlider = null;
    }

    /// <summary>
    /// Any chrome change in the base window rebuilds both caches.
    /// </summary>
    protected override void InvalidateChrome() => Invalidate();

    public void Dispose()
    {
        // Cancels any interaction in progress before the text box, the five text styles and both
        // caches are disposed.
        CancelInteraction();
        _returnAttemptsInput.Dispose();
        DisposeStyles();
        _foregroundCache.Dispose();
        _backgroundCache.Dispose();
    }

    /// <summary>
    /// Lays out the controls of all three tabs every time, whichever tab is showing, stacking rows
    /// downward from the tab strip. The potion checkbox sits 18 below the tabs and the style box 18
    /// below that. Each slider then sits 38 below the control above it, leaving room for its label.
    /// Hunting and town controls start below a heading row, at tab bottom + 18 + 20 + 10, and step
    /// 36 per row in their column.
    /// </summary>
    private void ArrangeControls()
    {
        ArrangeCloseButton(_language.FlowDirection);
        _tabs.Arrange(new RectangleF(Bounds.Left + Inset, TitleBounds.Bottom + SettingRowGap,
            SliderWidth, _tabs.DesiredSize.Height), _language.FlowDirection);
        float enabledY = _tabs.Bounds.Bottom + PotionStyleGap;
        _enabled.Arrange(new RectangleF(Bounds.Left + Inset, enabledY, SliderWidth, SliderHeight),
            _language.FlowDirection);
        float styleY = _enabled.Bounds.Bottom + PotionStyleGap;
        // The style box hugs the trailing edge: the right side for left-to-right, the left side
        // otherwise. DrawBackground puts its label on the opposite side.
        _potionStyle.Arrange(new RectangleF(_language.FlowDirection == UiFlowDirection.LeftToRight
            ? Bounds.Right - Inset - PotionStyleWidth
            : Bounds.Left + Inset, styleY, PotionStyleWidth, SliderHeight), _language.FlowDirection);
        float healthY = _potionStyle.Bounds.Bottom + 38f;
        _healthSlider.Arrange(new RectangleF(Bounds.Left + Inset, healthY, SliderWidth, SliderHeight),
            _language.FlowDirection);
        float manaY = _healthSlider.Bounds.Bottom + 38f;
        _manaSlider.Arrange(new RectangleF(Bounds.Left + Inset, manaY, SliderWidth, SliderHeight),
            _language.FlowDirection);

        GetColumnBounds(out RectangleF services, out RectangleF triggers);
        float controlsY = _tabs.Bounds.Bottom + PotionStyleGap + SectionHeadingHeight + SectionHeadingGap;
        float combatY = controlsY;
        foreach (UiRadioButton<AutoCombatStyle> control in _combatStyleControls)
        {
            control.Arrange(new RectangleF(services.Left, combatY, services.Width, SliderHeight),
                _language.FlowDirection);
            combatY += SliderHeight + SettingRowGap;
        }
        _ignoreHarvest.Arrange(new RectangleF(services.Left, combatY, services.Width, SliderHeight),
            _language.FlowDirection);
        // These rows continue the services column under the combat radios, with the same 6-unit
        // gap used between rows elsewhere.
        _followLeader.Arrange(new RectangleF(services.Left, _ignoreHarvest.Bounds.Bottom + 6f,
            services.Width, SliderHeight), _language.FlowDirection);
        _autoAmulet.Arrange(new RectangleF(services.Left, _followLeader.Bounds.Bottom + 6f,
            services.Width, SliderHeight), _language.FlowDirection);
        _returnEnabled.Arrange(new RectangleF(triggers.Left, controlsY, triggers.Width, SliderHeight),
            _language.FlowDirection);
        // Spans the full content width below the services column.
        _ignoreLowLevelTownMonsters.Arrange(new RectangleF(Bounds.Left + Inset,
            _autoAmulet.Bounds.Bottom + 6f, SliderWidth, SliderHeight), _language.FlowDirection);
        // The attempts box sits at the trailing edge of the triggers column, 18 below the return
        // checkbox, at its own desired size.
        _returnAttemptsInput.Arrange(new RectangleF(_language.FlowDirection == UiFlowDirection.LeftToRight
                ? triggers.Right - _returnAttemptsInput.DesiredSize.Width
                : triggers.Left, _returnEnabled.Bounds.Bottom + PotionStyleGap,
            _returnAttemptsInput.DesiredSize.Width, _returnAttemptsInput.DesiredSize.Height),
            _language.FlowDirection);

        float serviceY = controlsY;
        // Services take indexes 0 to 2 in the start column and triggers take 3 to 8 in the end
        // column, each column restarting at controlsY. With 30-high rows and 6-unit gaps, the six
        // triggers end 210 below controlsY.
        for (int index = 0; index < TownServiceCount; index++)
        {
            _townControls[index].Arrange(new RectangleF(services.Left, serviceY, services.Width,
                SliderHeight), _language.FlowDirection);
            serviceY += SliderHeight + SettingRowGap;
        }

        float triggerY = controlsY;
        for (int index = TownServiceCount; index < _townControls.Length; index++)
        {
            _townControls[index].Arrange(new RectangleF(triggers.Left, triggerY, triggers.Width,
                SliderHeight), _language.FlowDirection);
            triggerY += SliderHeight + SettingRowGap;
        }
    }

    /// <summary>
    /// Draws the cached, mostly static layer: heading, title, close button and tabs, then only the
    /// selected tab's labels and controls. Slider numbers, the text box and the dropdown list
    /// belong to the foreground instead.
    /// </summary>
    private void DrawBackground(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.MenuAutoSettings, UiWindowChrome.GetArtworkTitleBounds(Bounds,
            52f), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);
        _tabs.Draw(renderer, _buttonStyle, palette);

        if (_tabs.Selected == AutoSettingsTab.Hunting)
        {
            DrawSectionChrome(renderer, palette, _language.AutoCombatStyleHeading,
                _language.AutoDeathRecoveryHeading);
            for (int index = 0; index < _combatStyleControls.Length; index++)
            {
                _combatStyleControls[index].Draw(renderer, _labelStyle, palette);
            }
            _ignoreHarvest.Draw(renderer, _labelStyle, palette);
            _followLeader.Draw(renderer, _labelStyle, palette);
            _autoAmulet.Draw(renderer, _labelStyle, palette);
            _ignoreLowLevelTownMonsters.Draw(renderer, _labelStyle, palette);
            _returnEnabled.Draw(renderer, _labelStyle, palette);
            GetColumnBounds(out _, out RectangleF triggers);
            // The label fills the rest of the triggers column beside the attempts box. If the box
            // is 120 wide, that leaves 316 - 120 - 18 = 178.
            renderer.Text(_language.AutoReturnMaximumAttempts, new RectangleF(
                _language.FlowDirection == UiFlowDirection.RightToLeft
                    ? _returnAttemptsInput.Bounds.Right + PotionStyleGap
                    : triggers.Left, _returnAttemptsInput.Bounds.Top,
                triggers.Width - _returnAttemptsInput.Bounds.Width - PotionStyleGap,
                _returnAttemptsInput.Bounds.Height), _labelStyle, palette.Text);
            return;
        }

        if (_tabs.Selected == AutoSettingsTab.Town)
        {
            DrawSectionChrome(renderer, palette, _language.AutoTownServicesHeading,
                _language.AutoTownReturnHeading);
            foreach (UiCheckBox<AutoSettingsAction> control in _townControls)
            {
                control.Draw(renderer, _labelStyle, palette);
            }
            return;
        }

        _enabled.Draw(renderer, _labelStyle, palette);
        _potionStyle.Draw(renderer, _buttonStyle, palette);
        // The style label sits opposite the style box, with a fixed width of 360. In left-to-right
        // layout it starts at the left inset; otherwise it starts 18 past the box's right edge.
        renderer.Text(_language.AutoPotionStyle, new RectangleF(
            _language.FlowDirection == UiFlowDirection.RightToLeft
                ? _potionStyle.Bounds.Right + PotionStyleGap
                : Bounds.Left + Inset, _potionStyle.Bounds.Top, 360f, _potionStyle.Bounds.Height),
            _labelStyle, palette.Text);
        // Slider labels sit 24 above each slider's top, in the gap left by the 38 spacing in
        // ArrangeControls.
        renderer.Text(_language.AutoPotionHealth, new RectangleF(_healthSlider.Bounds.Left,
            _healthSlider.Bounds.Top - 24f,
            _healthSlider.Bounds.Width, SectionHeadingHeight), _labelStyle, palette.Text);
        _healthSlider.DrawBackground(renderer, palette);
        renderer.Text(_language.AutoPotionMana, new RectangleF(_manaSlider.Bounds.Left,
            _manaSlider.Bounds.Top - 24f,
            _manaSlider.Bounds.Width, SectionHeadingHeight), _labelStyle, palette.Text);
        _manaSlider.DrawBackground(renderer, palette);
    }

    /// <summary>
    /// Draws the two column headings and a vertical divider shared by the hunting and town tabs.
    /// The divider runs from the heading row down to the lowest control of the selected tab.
    /// </summary>
    private void DrawSectionChrome(UiRasterizer renderer, InterfacePalette palette,
        string startHeading, string endHeading)
    {
        GetColumnBounds(out RectangleF services, out RectangleF triggers);
        float headingY = _tabs.Bounds.Bottom + PotionStyleGap;
        renderer.Text(startHeading, new RectangleF(services.Left, headingY, services.Width,
            SectionHeadingHeight), _sectionStyle, palette.MutedText);
        renderer.Text(endHeading, new RectangleF(triggers.Left, headingY, triggers.Width,
            SectionHeadingHeight), _sectionStyle, palette.MutedText);

        // The divider goes at the right edge of whichever column is on the left, plus 14, which is
        // half the 28 column gap. Left-to-right, services end at Left + 250, so the divider is at
        // Left + 264; right-to-left, triggers end at Left + 342, so it is at Left + 356.
        float dividerX = MathF.Min(services.Right, triggers.Right) + 14f;
        // On the town tab, the last trigger is the lowest control.
        float dividerBottom = _tabs.Selected == AutoSettingsTab.Hunting
            ? MathF.Max(_autoAmulet.Bounds.Bottom, _returnAttemptsInput.Bounds.Bottom)
            : _townControls[^1].Bounds.Bottom;
        renderer.Fill(new RectangleF(dividerX, headingY, 1f,
            dividerBottom - headingY), palette.FieldBorder);
    }

    /// <summary>
    /// Only the horizontal extent matters; Y and height are zero, and callers supply their own
    /// vertical positions. Left-to-right gives services Left + 26 to Left + 250 and triggers Left +
    /// 278 to Left + 594. Right-to-left swaps sides, with services at Left + 370 to Left + 594 and
    /// triggers at Left + 26 to Left + 342.
    /// </summary>
    private void GetColumnBounds(out RectangleF startColumn, out RectangleF endColumn)
    {
        if (_language.FlowDirection == UiFlowDirection.LeftToRight)
        {
            startColumn = new RectangleF(Bounds.Left + Inset, 0, ServicesColumnWidth, 0);
            endColumn = new RectangleF(startColumn.Right + ColumnGap, 0, TriggersColumnWidth, 0);
        }
        else
        {
            startColumn = new RectangleF(Bounds.Right - Inset - ServicesColumnWidth, 0,
                ServicesColumnWidth, 0);
            endColumn = new RectangleF(Bounds.Left + Inset, 0, TriggersColumnWidth, 0);
        }
    }

    /// <summary>
    /// Draws the frequently changing layer. The dropdown list is drawn last, so an expanded list
    /// covers the slider values.
    /// </summary>
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette)
    {
        if (_tabs.Selected == AutoSettingsTab.Hunting)
        {
            _returnAttemptsInput.Draw(renderer, palette);
            // The caret is filled separately in the text colour, and only when the box reports
            // one.
            if (_returnAttemptsInput.TryGetCaret(out RectangleF caret))
            {
                renderer.Fill(caret, palette.Text);
            }
            return;
        }

        if (_tabs.Selected != AutoSettingsTab.AutoPotion)
        {
            return;
        }

        _healthSlider.DrawForeground(renderer, _valueStyle, palette,
            FormatThreshold(_healthSlider.Value, _maxHealth));
        _manaSlider.DrawForeground(renderer, _valueStyle, palette,
            FormatThreshold(_manaSlider.Value, _maxMana));
        _potionStyle.DrawDropDown(renderer, _buttonStyle, palette);
    }

    private void DrawFlowingFills(GraphicsDevice graphicsDevice, UiViewport viewport)
    {
        // The phase is elapsed time modulo the 3500 ms cycle, scaled to the range from 0 up to but
        // not including 1. At 5250 ms the health phase is 1750 / 3500 = 0.5 and the mana phase is
        // (0.5 + 0.42) % 1 = 0.92. At a health phase of 0.8, the mana phase wraps to 0.22.
        float progress = (float)((Stopwatch.GetElapsedTime(_flowStarted).TotalMilliseconds
            % FlowCycleMilliseconds) / FlowCycleMilliseconds);
        DrawFlowingFill(graphicsDevice, viewport, _healthSlider.FillBounds, HealthColour, progress);
        DrawFlowingFill(graphicsDevice, viewport, _manaSlider.FillBounds, ManaColour,
            (progress + ManaFlowOffset) % 1f);
    }

    private static void DrawFlowingFill(GraphicsDevice graphicsDevice, UiViewport viewport,
        RectangleF bounds, Color4 colour, float progress)
    {
        // A fill of zero or negative width draws nothing.
        if (bounds.Width <= 0)
        {
            return;
        }

        graphicsDevice.DrawVitalityFill(bounds, viewport.Scale.Factor, colour, progress);
    }

    /// <summary>
    /// Shows the percent and the amount it stands for out of the maximum, truncated by integer
    /// division. With percent 30 and maximum 1250, 1250 × 30 / 100 = 375, giving 30% · 375 / 1,250,
    /// with separators from the current culture. Widening to long keeps maximum × percent from
    /// overflowing int. Before SetVitals, both amounts read 0.
    /// </summary>
    private static string FormatThreshold(int percent, int maximum)
    {
        long value = (long)maximum * percent / 100;
        return $"{percent}% · {value:N0} / {maximum:N0}";
    }

    /// <summary>
    /// Copies both slider values into the draft. The checked casts would throw OverflowException
    /// outside 0 to 255, a range the 1 to 100 sliders stay within.
    /// </summary>
    private void SyncSliderDraft() => _draft = _draft with
    {
        HealthThresholdPercent = checked((byte)_healthSlider.Value),
        ManaThresholdPercent = checked((byte)_manaSlider.Value)
    };

    /// <summary>
    /// Re-applies every visible string from _language. The combat and town label arrays are matched
    /// to controls by index, so their order must follow _combatStyleControls and _townControls.
    /// </summary>
    private void RefreshText()
    {
        _tabs.SetText(AutoSettingsTab.AutoPotion, _language.AutoPotionTab);
        _tabs.SetText(AutoSettingsTab.Hunting, _language.AutoSettingsHuntingTab);
        _tabs.SetText(AutoSettingsTab.Town, _language.AutoSettingsTownTab);
        _enabled.Text = _language.AutoPotionEnabled;
        // The options are rebuilt with new text; their values stay the same three styles.
        _potionStyle.SetOptions(CreatePotionStyleOptions(_language));
        _returnEnabled.Text = _language.AutoReturnOnDeath;
        _ignoreHarvest.Text = _language.AutoIgnoreHarvest;
        _followLeader.Text = _language.AutoFollowGroupLeader;
        _ignoreLowLevelTownMonsters.Text = _language.AutoIgnoreLowLevelTownMonsters;
        _autoAmulet.Text = _language.AutoAmulet;
        string[] combatLabels =
        [
            _language.AutoCombatStyleMelee,
            _language.AutoCombatStyleRangedOnly,
            _language.AutoKiting
        ];
        for (int index = 0; index < combatLabels.Length; index++)
        {
            _combatStyleControls[index].Text = combatLabels[index];
        }
        string[] townLabels =
        [
            _language.AutoTownSell,
            _language.AutoTownRepair,
            _language.AutoTownBuy,
            _language.AutoTownNoHealthPotions,
            _language.AutoTownNoManaPotions,
            _language.AutoTownBrokenEquipment,
            _language.AutoTownNoPoison,
            _language.AutoTownNoAmulets,
            _language.AutoTownNoFreeSlots
        ];
        for (int index = 0; index < _townControls.Length; index++)
        {
            _townControls[index].Text = townLabels[index];
        }
    }

    /// <summary>
    /// All combat radios take the services-column width.
    /// </summary>
    private static UiRadioButton<AutoCombatStyle> CreateCombatStyleControl(AutoCombatStyle style) =>
        new(ServicesColumnWidth, SliderHeight, style);

    private static UiCheckBox<AutoSettingsAction> CreateTownControl(
        AutoSettingsAction action, float width) => new(width, SliderHeight, action);

    /// <summary>
    /// The order here fixes the order of entries in the dropdown.
    /// </summary>
    private static UiComboOption<AutoPotionStyle>[] CreatePotionStyleOptions(
        InterfaceLanguage language) =>
    [
        new(AutoPotionStyle.BestFit, language.AutoPotionStyleBestFit),
        new(AutoPotionStyle.SmallestFirst, language.AutoPotionStyleSmallestFirst),
        new(AutoPotionStyle.LargestFirst, language.AutoPotionStyleLargestFirst)
    ];

    /// <summary>
    /// Encodes the chosen style as two draft flags. Melee sets only AutoMeleeAttackEnabled, Kiting
    /// sets only KitingEnabled, and RangedOnly clears both; any other value throws.
    /// </summary>
    private void SelectCombatStyle(AutoCombatStyle style)
    {
        _returnDraft = style switch
        {
            AutoCombatStyle.Melee => _returnDraft with
            {
                KitingEnabled = false,
                AutoMeleeAttackEnabled = true
            },
            AutoCombatStyle.RangedOnly => _returnDraft with
            {
                KitingEnabled = false,
                AutoMeleeAttackEnabled = false
            },
            AutoCombatStyle.Kiting => _returnDraft with
            {
                KitingEnabled = true,
                AutoMeleeAttackEnabled = false
            },
            _ => throw new ArgumentOutOfRangeException(nameof(style))
        };
        SyncCombatStyleControls();
    }

    private void SyncCombatStyleControls()
    {
        // Decodes the flags back to one style, with Kiting taking priority. A draft with both
        // flags true shows Kiting, and one with both false shows RangedOnly. Exactly one radio
        // button ends up selected.
        AutoCombatStyle selected = _returnDraft.KitingEnabled ? AutoCombatStyle.Kiting
            : _returnDraft.AutoMeleeAttackEnabled ? AutoCombatStyle.Melee
            : AutoCombatStyle.RangedOnly;
        foreach (UiRadioButton<AutoCombatStyle> control in _combatStyleControls)
        {
            control.IsSelected = control.Value == selected;
        }
    }

    /// <summary>
    /// Flips the one town flag named by the action and resyncs all nine checkboxes; any non-town
    /// action throws.
    /// </summary>
    private void ToggleTown(AutoSettingsAction action)
    {
        _townDraft = action switch
        {
            AutoSettingsAction.AutoSell => _townDraft with
            {
                CanAutoSell = !_townDraft.CanAutoSell
            },
            AutoSettingsAction.AutoRepair => _townDraft with
            {
                CanAutoRepair = !_townDraft.CanAutoRepair
            },
            AutoSettingsAction.AutoBuy => _townDraft with
            {
                CanAutoBuy = !_townDraft.CanAutoBuy
            },
            AutoSettingsAction.NoHealthPotions => _townDraft with
            {
                ReturnWhenNoHealthPotions = !_townDraft.ReturnWhenNoHealthPotions
            },
            AutoSettingsAction.NoManaPotions => _townDraft with
            {
                ReturnWhenNoManaPotions = !_townDraft.ReturnWhenNoManaPotions
            },
            AutoSettingsAction.ZeroDurability => _townDraft with
            {
                ReturnWhenZeroDurability = !_townDraft.ReturnWhenZeroDurability
            },
            AutoSettingsAction.NoPoison => _townDraft with
            {
                ReturnWhenNoPoison = !_townDraft.ReturnWhenNoPoison
            },
            AutoSettingsAction.NoAmulets => _townDraft with
            {
                ReturnWhenNoAmulets = !_townDraft.ReturnWhenNoAmulets
            },
            AutoSettingsAction.NoFreeSlots => _townDraft with
            {
                ReturnWhenNoFreeSlots = !_townDraft.ReturnWhenNoFreeSlots
            },
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
        SyncTownControls();
    }

    private void SyncTownControls()
    {
        // This array must follow the order of _townControls, since each checkbox takes the value
        // at its own index.
        bool[] values =
        [
            _townDraft.CanAutoSell,
            _townDraft.CanAutoRepair,
            _townDraft.CanAutoBuy,
            _townDraft.ReturnWhenNoHealthPotions,
            _townDraft.ReturnWhenNoManaPotions,
            _townDraft.ReturnWhenZeroDurability,
            _townDraft.ReturnWhenNoPoison,
            _townDraft.ReturnWhenNoAmulets,
            _townDraft.ReturnWhenNoFreeSlots
        ];
        for (int index = 0; index < _townControls.Length; index++)
        {
            _townControls[index].IsChecked = values[index];
        }
    }

    /// <summary>
    /// Runs on each text edit. Text that does not parse or is below 1, such as an empty box, 0 or
    /// -3, is ignored and the draft stays unchanged. A valid value such as 5 goes into the draft
    /// and queues a return message at once, without waiting for the pointer handlers.
    /// </summary>
    private void ReturnAttemptsTextChanged()
    {
        if (!int.TryParse(_returnAttemptsEditor.Text, out int attempts) || attempts < 1)
        {
            return;
        }

        _returnDraft = _returnDraft with { MaximumAttempts = attempts };
        _pendingReturnChange = new AutoReturnSettingsChangeMessage(_returnDraft);
    }

    private void NormalizeReturnAttemptsText()
    {
        // Only invalid text is replaced; valid text such as 007 is left as typed, matching the 7
        // already in the draft.
        if (!int.TryParse(_returnAttemptsEditor.Text, out int attempts) || attempts < 1)
        {
            _returnAttemptsEditor.SetText(_returnDraft.MaximumAttempts.ToString());
        }
    }

    /// <summary>
    /// Both caches are cleared together; the next Draw rebuilds them through DrawBackground and
    /// DrawForeground.
    /// </summary>
    private void Invalidate()
    {
        _foregroundCache.Invalidate();
        _backgroundCache.Invalidate();
    }

    /// <summary>
    /// Builds the five styles in a fixed order. Title comes first, then the section heading at 13
    /// semibold and vertically centred, the label at 14 leading-aligned, the value at 14 centred
    /// and the button at 13 centred. Each style uses the language's locale and reading direction,
    /// and the caller owns the results until DisposeStyles.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Heading, UiTextStyle Label,
        UiTextStyle Value, UiTextStyle Button) CreateStyles(
        UiRasterizer renderer, InterfaceLanguage language) =>
    (
        UiWindowChrome.CreateTitleStyle(renderer, language),
        renderer.CreateTextStyle(language.Locale, 13f, Vortice.DirectWrite.TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Center, FontWeight.SemiBold),
        renderer.CreateTextStyle(language.Locale, 14f, Vortice.DirectWrite.TextAlignment.Leading,
            language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 14f, Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection),
        renderer.CreateTextStyle(language.Locale, 13f, Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection)
    );

    /// <summary>
    /// Disposes all five current styles. Afterwards the fields are either replaced, as in
    /// SetLanguage, or left unused, as in Dispose.
    /// </summary>
    private void DisposeStyles()
    {
        _buttonStyle.Dispose();
        _valueStyle.Dispose();
        _labelStyle.Dispose();
        _sectionStyle.Dispose();
        _titleStyle.Dispose();
    }
}
