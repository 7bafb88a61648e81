/*
 * A floating window for two point systems: spending earned points on training categories, and
 * rerolling targeted stat bonuses with a chosen potion. Pointer, text-box and combo-box input edit
 * local state and leave at most one pending reroll request and one allocation request, which
 * TakeRequest and TakeAllocation hand out once each. State and allocation-result messages come
 * back through the two Apply overloads, which clear the waiting flag and may reset the draft. Each
 * Draw call expires timers, runs debounced validation, collects a background maximum calculation,
 * and then renders through three texture caches. The hit areas are rebuilt during rendering and
 * read back by the pointer handlers.
 */
using System.Drawing;
using Vortice.Direct2D1;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World.Objects;
using PrivoRa.Shared;
using PrivoRa.Shared.Networking;

namespace PrivoRa.Client.World;

internal sealed partial class HermitWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Button meanings stored in hit areas. Confirm and Cancel come only from the confirmation
    /// dialog, and SkipConfirmation comes from the checkbox.
    /// </summary>
    private enum Action
    {
        Train,
        Roll,
        Start,
        Stop,
        Resume,
        Reset,
        Confirm,
        Cancel,
        SkipConfirmation
    }

    /// <summary>
    /// Bounds are relative to the window's top-left corner, so stored hits stay valid when the
    /// window moves. Record-struct equality compares all three fields, which is how hovered and
    /// pressed buttons are matched against freshly drawn ones. Category matters only for Train.
    /// </summary>
    private readonly record struct HitArea(RectangleF Bounds, Action Action, HermitAllocationType Category);
    private const float Width = 940;
    private const float Height = 680;
    private const float Inset = 14;
    private const float LeftWidth = 352;
    private const float RowHeight = 24;
    private readonly UiRasterizer _renderer;
    /// <summary>
    /// One editor and box per stat in HermitRules.TargetStats. Draw and DrawForeground both walk
    /// this dictionary to lay out rows, so a box and its label share a row index.
    /// </summary>
    private readonly Dictionary<StatType, (TextEditor Editor, UiTextBox Box)> _targets = [];
    private readonly UiCheckBox<Action> _skipConfirmation = new(328, 32, Action.SkipConfirmation);
    private readonly UserObject _user;
    private readonly UiComboBox<ItemSubType> _potion;
    private InterfaceLanguage _language;
    private readonly List<HitArea> _hits = [];
    private readonly UiTextureCache _background = new();
    private readonly UiTextureCache _foreground = new();
    private readonly UiTextureCache _confirmationCache = new();
    private UiTextStyle _titleStyle;
    private UiTextStyle _sectionStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    /// <summary>
    /// Last state received, or a local copy patched by RefreshActiveStats. It is null until the
    /// first reply, and every action except Query is refused while it is null.
    /// </summary>
    private HermitRerollStateMessage? _state;
    /// <summary>
    /// Outgoing messages waiting to be taken. A new request overwrites an untaken one instead of
    /// queueing behind it.
    /// </summary>
    private HermitRerollRequestMessage? _request;
    private HermitAllocationRequestMessage? _allocation;
    private HitArea? _hovered;
    private HitArea? _pressed;
    private HermitAllocationType? _confirmTraining;
    private bool _confirmReset;
    /// <summary>
    /// Set when a request is built and cleared by a reply or by the 10-second timeout in Draw.
    /// CanEdit is false while it is set.
    /// </summary>
    private bool _waiting;
    /// <summary>
    /// True when targets or the potion were edited after the last applied state. It keeps the draft
    /// through Apply and triggers SaveTargets on close.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// All three timestamps use Environment.TickCount64 milliseconds. For _rollAvailableAt and
    /// _validateAt, zero means no pending deadline.
    /// </summary>
    private long _requestAt;
    private long _rollAvailableAt;
    private long _validateAt;
    private string? _validation;
    private readonly Dictionary<StatType, int> _maximums = [];
    /// <summary>
    /// Plan from the last validation. TargetsChanged sets it to null, which keeps Roll and Start
    /// disabled until the debounced validation runs again.
    /// </summary>
    private List<HermitAllocationType>? _plan;
    private Task<Dictionary<StatType, int>>? _maximumTask;
    /// <summary>
    /// _maximumVersion increments for each new input key. _runningMaximumVersion records which
    /// version the running task was started for, so results from an outdated task are dropped.
    /// </summary>
    private int _maximumVersion;
    private int _runningMaximumVersion;
    private HermitRerollAction _requestedAction;
    private long _requestedRevision;
    /// <summary>
    /// Holds only the latest inputs that arrived while a task was running. An older parked entry is
    /// replaced.
    /// </summary>
    private (int Total, List<HermitTarget> Required)? _queuedMaximums;
    /// <summary>
    /// Key of the last inputs sent for maximum calculation. Apply sets it to empty so the next
    /// validation always recalculates.
    /// </summary>
    private string _maximumKey = string.Empty;

    public HermitWindow(UiRasterizer renderer, InterfaceLanguage language, UserObject user, UiTextInputScope textInput) : base(Width, Height, 34, Width, Height, Width, Height)
    {
        _renderer = renderer;
        _language = language;
        _user = user;
        (_titleStyle, _sectionStyle, _bodyStyle, _buttonStyle) = CreateStyles(renderer, language);
        foreach (StatType stat in HermitRules.TargetStats)
        {
            TextEditor editor = new();
            // The box receives both InvalidateChrome and TargetsChanged, so typing can redraw the
            // foreground and restart the validation debounce.
            UiTextBox box = new(70, 22, editor, _bodyStyle, false, textInput, 10, InvalidateChrome, TargetsChanged);
            _targets.Add(stat, (editor, box));
        }
        _potion = new UiComboBox<ItemSubType>(0, 30, 30, new UiComboOption<ItemSubType>(ItemSubType.OblivionPotion, language.HermitOblivion), new UiComboOption<ItemSubType>(ItemSubType.ForgetfulnessPotion, language.HermitForgetfulness));
    }

    public bool HasTextInputFocus => _targets.Values.Any(value => value.Box.IsFocused);

    public void DefocusText()
    {
        foreach ((TextEditor _, UiTextBox box) in _targets.Values)
            box.SetFocused(false);
    }

    /// <summary>
    /// Query is the only action Queue accepts before any state exists, so opening always asks for a
    /// fresh state first.
    /// </summary>
    public void Open()
    {
        OpenWindow();
        Queue(HermitRerollAction.Query);
    }

    public void Apply(HermitRerollStateMessage state)
    {
        // The draft is kept if it was edited, or if a non-Query request gets a reply at the same
        // revision. For example, a Start sent at revision 5 that returns at revision 5 keeps the
        // typed targets.
        bool preserveDraft = _dirty || (_waiting && state.Progress.Revision == _requestedRevision && _requestedAction != HermitRerollAction.Query);
        bool completedReset = _waiting && _requestedAction == HermitRerollAction.Reset;
        // A newer revision replaces the draft even when it is dirty. For example, a request at
        // revision 5 answered at revision 6 reloads the targets from the state.
        if (_waiting && state.Progress.Revision > _requestedRevision)
            preserveDraft = false;
        _state = state;
        _waiting = false;
        _confirmReset = false;
        _confirmTraining = null;
        if (!preserveDraft)
        {
            foreach ((StatType stat, (TextEditor editor, UiTextBox box)) in _targets)
            {
                // A minimum of zero or below is shown as an empty box rather than "0".
                int min = state.Progress.Targets.FirstOrDefault(target => target.Stat == stat).Minimum;
                editor.SetText(min > 0 ? min.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
                box.SetTextStyle(_bodyStyle);
            }
            _potion.SetSelected(state.Progress.Potion);
            _dirty = false;
        }
        // Converts the server's UTC deadline into the local monotonic clock. The difference in
        // 100-ns ticks is divided by 10,000 to get milliseconds, so 15,000,000 ticks ahead becomes
        // now+1500 ms. After a completed reset the value is clamped to zero or more, so a past
        // deadline re-enables rolling on the next Draw.
        if (completedReset || state.Progress.NextRollUtcTicks > DateTime.UtcNow.Ticks)
            _rollAvailableAt = Environment.TickCount64 + Math.Max(0, (state.Progress.NextRollUtcTicks - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond);
        if (state.Open)
            OpenWindow();
        // Validation runs on the next Draw, and the cleared key forces the maximums to be
        // recalculated against the new state.
        _validateAt = Environment.TickCount64;
        _maximumKey = string.Empty;
        Invalidate();
    }

    public void Apply(HermitAllocationResultMessage message)
    {
        // The state itself is left unchanged. Only the wait and the dialog are cleared, and
        // validation is rescheduled because the point totals feed the plan.
        _waiting = false;
        _confirmTraining = null;
        _validateAt = Environment.TickCount64;
        Invalidate();
    }

    public void Invalidate()
    {
        _background.Invalidate();
        InvalidateChrome();
    }

    public void RefreshActiveStats()
    {
        // Rebuilds the state with the user's current stats, spent points, level-based total and
        // experience through a record copy. The progress and potion counts are kept.
        if (_state is { } state)
        {
            _state = state with { Current = _user.HermitStats, Spent = _user.HermitSpentPoints, TotalPoints = HermitRules.GetEarnedPoints(_user.Level), Experience = _user.Experience };
            _validateAt = Environment.TickCount64;
        }
        Invalidate();
    }

    public HermitRerollRequestMessage? TakeRequest()
    {
        // Returns the pending request and clears it, so each message is handed out at most once.
        HermitRerollRequestMessage? request = _request;
        _request = null;
        return request;
    }

    public HermitAllocationRequestMessage? TakeAllocation()
    {
        HermitAllocationRequestMessage? request = _allocation;
        _allocation = null;
        return request;
    }

    /// <summary>
    /// Returns false when editing is locked or the combo box did not use the wheel, so the caller
    /// can pass the scroll elsewhere.
    /// </summary>
    public bool Scroll(PointF point, int delta)
    {
        if (!CanEdit())
            return false;
        if (!_potion.Scroll(point, delta))
            return false;
        InvalidateChrome();
        return true;
    }

    protected override UiFlowDirection CloseButtonFlowDirection => _language.FlowDirection;

    /// <summary>
    /// Only the foreground and the dialog are redrawn. The background panels are kept, while
    /// Invalidate also drops the background cache.
    /// </summary>
    protected override void InvalidateChrome()
    {
        _foreground.Invalidate();
        _confirmationCache.Invalidate();
    }

    /// <summary>
    /// The click is checked in order against: an open dropdown, the potion header, the target
    /// boxes, buttons and checkbox hits, and finally window dragging.
    /// </summary>
    protected override void OnLeftPointerDown(PointF point)
    {
        bool canEdit = CanEdit();
        if (_potion.IsExpanded)
        {
            // While the dropdown is open it takes every click. Picking an option counts as a
            // target edit, and any other click just collapses the list.
            if (_potion.Contains(point) && _potion.Click(point))
                TargetsChanged();
            else
                _potion.Collapse();
            Invalidate();
            return;
        }
        if (canEdit && _potion.Contains(point))
        {
            DefocusText();
            _potion.Click(point);
            Invalidate();
            return;
        }
        if (canEdit)
        {
            foreach ((TextEditor editor, UiTextBox box) in _targets.Values)
            {
                if (!box.Contains(point))
                    continue;
                // A text box takes the click and returns before _pressed is set, so no button can
                // fire on release.
                box.PointerDown(_renderer, point, ExtendPointerSelection);
                return;
            }
        }
        DefocusText();
        _pressed = FindHit(point);
        _hovered = _pressed;
        // Dragging starts only on empty space and only when no confirmation dialog is open.
        if (_pressed is null && !_confirmReset && _confirmTraining is null)
            BeginWindowInteraction(point);
        Invalidate();
    }

    protected override void OnPointerMove(PointF point)
    {
        HitArea? hit = FindHit(point);
        // HitArea? comparisons use value equality, so a redrawn but identical button still counts
        // as the same hover target.
        if (_hovered != hit || _potion.PointerMove(point))
        {
            _hovered = hit;
            InvalidateChrome();
        }
    }

    protected override void OnLeftPointerUp()
    {
        // An action fires only when the pointer is released over the same hit area where it was
        // pressed.
        if (_pressed is { } pressed && _hovered == pressed)
        {
            UiButtonFeedback.Play();
            switch (pressed.Action)
            {
                case Action.Train:
                    // With the checkbox ticked, training is sent at once. Otherwise the category
                    // is stored, which opens the confirmation dialog on the next Draw.
                    if (CanEdit() && _user.HermitUnspentPoints > 0)
                    {
                        if (_skipConfirmation.IsChecked)
                            Train(pressed.Category);
                        else
                            _confirmTraining = pressed.Category;
                    }
                    break;
                case Action.SkipConfirmation:
                    if (CanEdit())
                        _skipConfirmation.IsChecked = !_skipConfirmation.IsChecked;
                    break;
                case Action.Reset:
                    if (CanEdit()) _confirmReset = true;
                    break;
                case Action.Cancel:
                    _confirmReset = false;
                    _confirmTraining = null;
                    break;
                // Confirm does nothing while a request is pending. A pending training dialog is
                // checked before a pending reset.
                case Action.Confirm when !_waiting:
                    if (_confirmTraining is { } category)
                        Train(category);
                    else if (_confirmReset)
                        Queue(HermitRerollAction.Reset);
                    break;
                // Queue checks state, waiting, targets and plan itself, so a stale hit cannot send
                // an invalid roll.
                case Action.Roll: Queue(HermitRerollAction.Roll); break;
                case Action.Start: Queue(HermitRerollAction.Start); break;
                case Action.Stop: Queue(HermitRerollAction.Stop); break;
                case Action.Resume: Queue(HermitRerollAction.Resume); break;
            }
        }
        _pressed = null;
        Invalidate();
    }

    private void Train(HermitAllocationType category)
    {
        // Waiting locks editing until the allocation result arrives or the timeout passes.
        _allocation = new HermitAllocationRequestMessage(category);
        _confirmTraining = null;
        _waiting = true;
        _requestAt = Environment.TickCount64;
    }

    protected override void OnCancelInteraction()
    {
        _pressed = null;
        _hovered = null;
        _potion.Collapse();
        Invalidate();
    }

    /// <summary>
    /// Closing saves edited targets only when editing is allowed, which rules out a pending
    /// request, a running reroll and an open dialog.
    /// </summary>
    protected override void OnClosed()
    {
        DefocusText();
        _potion.Collapse();
        _confirmReset = false;
        _confirmTraining = null;
        if (_dirty && CanEdit())
            Queue(HermitRerollAction.SaveTargets);
    }

    private void Queue(HermitRerollAction action)
    {
        // Stop is the only action allowed while waiting, so an automatic reroll can still be
        // halted.
        if ((action != HermitRerollAction.Query && _state is null) || (_waiting && action != HermitRerollAction.Stop)) return;
        List<HermitTarget>? targets = ReadTargets();
        // Query and Stop still go out when the targets don't parse, carrying an empty target list.
        if (targets is null && action is not (HermitRerollAction.Query or HermitRerollAction.Stop)) return;
        // `is` binds tighter than `&&`, so this reads as: a Roll or Start without a valid plan is
        // refused.
        if (action is HermitRerollAction.Roll or HermitRerollAction.Start && _plan is null) return;
        _requestedAction = action;
        // Echoes the revision the request was built from, or 0 with no state. Apply compares
        // replies against this value.
        _requestedRevision = _state?.Progress.Revision ?? 0;
        _request = new HermitRerollRequestMessage(action, _requestedRevision, _potion.Selected, targets ?? [], _plan ?? []);
        _waiting = true;
        _requestAt = Environment.TickCount64;
        // Roll, Start and Reset disable rolling for one second locally until Draw passes the
        // deadline or a state reply sets a new one.
        if (action is HermitRerollAction.Roll or HermitRerollAction.Start or HermitRerollAction.Reset)
            _rollAvailableAt = Environment.TickCount64 + 1000;
        // The draft has now been sent, so a later close does not send SaveTargets again.
        _dirty = false;
        Invalidate();
    }

    /// <summary>
    /// Returns null if any non-blank box fails to parse. NumberStyles.None rejects signs, spaces
    /// and group separators, so "-5", " 5", "1,000" and values above int.MaxValue all fail. Blank
    /// boxes and zero are skipped without an error.
    /// </summary>
    private List<HermitTarget>? ReadTargets()
    {
        List<HermitTarget> targets = [];
        foreach (KeyValuePair<StatType, (TextEditor Editor, UiTextBox Box)> item in _targets)
        {
            StatType stat = item.Key;
            (TextEditor editor, UiTextBox _) = item.Value;
            if (string.IsNullOrWhiteSpace(editor.Text)) continue;
            if (!int.TryParse(editor.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int minimum)) return null;
            if (minimum > 0) targets.Add(new HermitTarget(stat, minimum));
        }
        return targets;
    }

    private bool CanEdit() => !_waiting && _state is not { Running: true } && !_confirmReset && _confirmTraining is null;

    /// <summary>
    /// Count of the selected potion type from the state, or 0 with no state. A count of zero
    /// disables Roll and Start.
    /// </summary>
    private int SelectedPotions => _potion.Selected == ItemSubType.ForgetfulnessPotion ? _state?.Forgetfulness ?? 0 : _state?.Oblivion ?? 0;

    private void TargetsChanged()
    {
        _dirty = true;
        // Debounce: each keystroke pushes validation 250 ms further out. Typing "120" quickly runs
        // one validation about 250 ms after the last digit.
        _validateAt = Environment.TickCount64 + 250;
        _plan = null;
        Invalidate();
    }

    private void ValidateTargets()
    {
        if (_state is not { } state) return;
        List<HermitTarget>? targets = ReadTargets();
        _plan = targets is null ? null : HermitRules.BuildPlan(state.TotalPoints, HermitRules.RequiredTargets(targets, _user.HermitStats));
        // Only the first problem is reported: unparsable input, then no targets, then a plan that
        // does not fit. A null message lets the server's status line show instead.
        _validation = targets is null ? "Use whole numbers for targets." : targets.Count == 0 ? "Enter at least one target to reroll." : _plan is null ? "Targets and current targeted bonuses do not fit your points." : null;
        if (targets is null) return;
        List<HermitTarget> required = HermitRules.RequiredTargets(targets, _user.HermitStats);
        // The key joins the total points with each required stat and minimum. If neither has
        // changed, the expensive recalculation is skipped.
        string key = state.TotalPoints + ":" + string.Join(";", required.Select(value => $"{value.Stat}={value.Minimum}"));
        if (key == _maximumKey) return;
        _maximumKey = key;
        _maximumVersion++;
        StartMaximumCalculation(state.TotalPoints, required);
    }

    private void StartMaximumCalculation(int total, List<HermitTarget> required)
    {
        // Only one calculation runs at a time. Newer inputs are parked and started by Draw when
        // the current task finishes.
        if (_maximumTask is not null)
        {
            _queuedMaximums = (total, required);
            return;
        }
        _runningMaximumVersion = _maximumVersion;
        // Computes each stat's reachable maximum off the UI thread. Draw collects the result, so
        // _maximums is only ever written on the drawing thread.
        _maximumTask = Task.Run(() => HermitRules.TargetStats.ToDictionary(stat => stat, stat => HermitRules.MaximumTargetWithOthers(stat, total, required, 0)));
    }

    public override void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen) return;
        ArrangeWindow(viewport);
        // When the cooldown ends the caches are invalidated, so Roll and Start are redrawn as
        // enabled.
        if (_rollAvailableAt > 0 && Environment.TickCount64 >= _rollAvailableAt)
        {
            _rollAvailableAt = 0;
            Invalidate();
        }
        // After 10 seconds without a reply the window unlocks and shows a hint instead of staying
        // stuck.
        if (_waiting && Environment.TickCount64 - _requestAt > 10_000)
        {
            _waiting = false;
            _validation = "No reply yet. Reopen Hermit to refresh its state.";
            Invalidate();
        }
        if (_validateAt > 0 && Environment.TickCount64 >= _validateAt)
        {
            _validateAt = 0;
            ValidateTargets();
            Invalidate();
        }
        if (_maximumTask?.IsCompleted == true)
        {
            Dictionary<StatType, int> maximums = _maximumTask.GetAwaiter().GetResult();
            // The result is applied only if no newer inputs arrived while it ran. Otherwise the
            // stale maximums are discarded and any parked inputs start next.
            if (_runningMaximumVersion == _maximumVersion)
            {
                _maximums.Clear();
                foreach ((StatType stat, int maximum) in maximums)
                    _maximums.Add(stat, maximum);
            }
            _maximumTask = null;
            // `is var` always matches, so the HasValue check is what decides whether parked inputs
            // exist.
            if (_queuedMaximums is var queued && queued.HasValue)
            {
                _queuedMaximums = null;
                StartMaximumCalculation(queued.Value.Total, queued.Value.Required);
            }
            Invalidate();
        }

        RectangleF content = GetWindowContentBounds(Inset);
        // The comparison panel fills the width to the right of the 352-wide left column and one
        // inset gap, and is 430 tall. Potion, buttons and status sit below it.
        RectangleF comparison = new(content.Left + LeftWidth + Inset, content.Top, content.Width - LeftWidth - Inset, 430);
        int targetLine = 0;
        foreach ((TextEditor _, UiTextBox box) in _targets.Values)
            box.Arrange(new RectangleF(comparison.Left + 342, comparison.Top + 47 + targetLine++ * RowHeight, 74, 22), _language.FlowDirection);
        _potion.Arrange(new RectangleF(comparison.Left, comparison.Bottom + 12, comparison.Width, 30), _language.FlowDirection);
        _potion.IsEnabled = CanEdit();
        // The foreground is redrawn every frame while a caret can blink, a reply is pending or a
        // cooldown runs, so those visuals stay current.
        if (HasTextInputFocus || _waiting || _rollAvailableAt > Environment.TickCount64) InvalidateChrome();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50, false);
        // The background cache holds only the heading artwork and the two panel frames.
        graphicsDevice.DrawUiCache(_background, Bounds, viewport.Scale.Factor, renderer =>
        {
            UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
            renderer.FillRounded(new RectangleF(content.Left, content.Top, LeftWidth, content.Height), 8, palette.Field);
            renderer.OutlineRounded(new RectangleF(content.Left, content.Top, LeftWidth, content.Height), 8, palette.FieldBorder, 1);
            renderer.FillRounded(comparison, 8, palette.Field);
            renderer.OutlineRounded(comparison, 8, palette.FieldBorder, 1);
        });
        // Rendering the foreground rebuilds the hit list, so clicks match what was last drawn.
        graphicsDevice.DrawUiCache(_foreground, Bounds, viewport.Scale.Factor, renderer => DrawForeground(renderer, palette, content, comparison));
        if (_confirmReset || _confirmTraining.HasValue)
        {
            RectangleF dialog = GetConfirmationBounds(content);
            graphicsDevice.WindowSkin.Draw(viewport, dialog, 50, false);
            // Rendered after the foreground so that its hit list, which clears the foreground's
            // hits, is the one left active.
            graphicsDevice.DrawUiCache(_confirmationCache, dialog, viewport.Scale.Factor, renderer => DrawConfirmation(renderer, palette, dialog));
        }
    }

    /// <summary>
    /// Training on the left: the point balance, one train button per category with its next
    /// reward, the confirmation box and reset. Rerolling on the right: each target stat with its
    /// current value, target box and reachable maximum, then the potion, the reroll buttons and the
    /// validation or server status line. The hit list is rebuilt here on every redraw.
    /// </summary>
    private void DrawForeground(UiRasterizer renderer, InterfacePalette palette, RectangleF content, RectangleF comparison)
    {
        // Hits are recollected from scratch as buttons are drawn, and disabled buttons are not
        // added.
        _hits.Clear();
        renderer.Text(_language.HermitTitle, UiWindowChrome.GetArtworkTitleBounds(Bounds), _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette, true);
        bool canEdit = CanEdit();
        RectangleF left = new(content.Left, content.Top, LeftWidth, content.Height);
        renderer.Text(_language.HermitBonusTitle, new RectangleF(left.Left + 12, left.Top + 10, LeftWidth - 24, RowHeight), _sectionStyle, palette.Text);
        Text(renderer, palette, _user.Level < HermitRules.UnlockLevel ? _language.HermitUnlocksAtLevel40
            : _user.HermitUnspentPoints > 0 ? _language.HermitPointBalance(_user.HermitSpentPoints, _user.HermitUnspentPoints) : _language.HermitNoPoints,
            left, 12, 40, LeftWidth - 24);
        // Category rows start 72 below the panel top and are 36 apart. Each has a reward line and
        // a Train button aligned 112 from the right edge.
        float y = 72;
        foreach (HermitAllocationType category in HermitRules.Categories)
        {
            Text(renderer, palette, _language.HermitNextReward(category, HermitRules.GetNextReward(category, _user.HermitSpentPoints)), left, 12, y, LeftWidth - 130);
            DrawButton(renderer, palette, new RectangleF(left.Right - 112, left.Top + y - 2, 100, 28), "Train", Action.Train,
                canEdit && _user.HermitUnspentPoints > 0, category);
            y += 36;
        }
        Text(renderer, palette, _language.HermitElementRandomNotice, left, 12, y, LeftWidth - 24);
        RectangleF skip = new(left.Left + 12, left.Top + y + 30, 328, 32);
        _skipConfirmation.Arrange(skip, _language.FlowDirection);
        _skipConfirmation.Text = "Train without confirmation";
        _skipConfirmation.Draw(renderer, _bodyStyle, palette);
        // The checkbox is clickable only while editing is allowed. Its default category is
        // ignored.
        if (canEdit) _hits.Add(new HitArea(new RectangleF(skip.Left - Bounds.Left, skip.Top - Bounds.Top, skip.Width, skip.Height), Action.SkipConfirmation, default));
        DrawButton(renderer, palette, new RectangleF(left.Left + 12, left.Bottom - 42, LeftWidth - 24, 30), _language.HermitReset, Action.Reset,
            canEdit && _user.HermitSpentPoints > 0);

        renderer.Text("Target bonuses", new RectangleF(comparison.Left + 12, comparison.Top + 10, 320, RowHeight), _sectionStyle, palette.Text);
        Text(renderer, palette, "Current", comparison, 250, 22, 80);
        Text(renderer, palette, "Target", comparison, 342, 22, 74);
        Text(renderer, palette, "Maximum", comparison, 430, 22, 90);
        int row = 0;
        foreach ((StatType stat, (TextEditor _, UiTextBox box)) in _targets)
        {
            float top = 47 + row++ * RowHeight;
            Text(renderer, palette, stat == StatType.None ? _language.HermitElement : _language.StatName(stat), comparison, 12, top, 230);
            Text(renderer, palette, HermitRules.Result(_user.HermitStats, stat).ToString("N0"), comparison, 250, top, 80);
            // "…" is shown until a background calculation has filled in a maximum for that stat.
            Text(renderer, palette, _maximums.TryGetValue(stat, out int maximum) ? maximum.ToString("N0") : "…", comparison, 430, top, 90);
            box.Draw(renderer, palette);
            if (box.TryGetCaret(out RectangleF caret)) renderer.Fill(caret, palette.Text);
        }

        _potion.Draw(renderer, _bodyStyle, palette);
        renderer.Text($"× {SelectedPotions:N0}", new RectangleF(comparison.Left, comparison.Bottom + 48, comparison.Width, 22), _bodyStyle, palette.MutedText);
        bool running = _state is { Running: true };
        // Rolling needs editing to be allowed, a valid plan, at least one selected potion and an
        // expired cooldown. Stop depends only on the running flag.
        bool canRoll = canEdit && _plan is not null && SelectedPotions > 0 && _rollAvailableAt <= Environment.TickCount64;
        // Four buttons share the width with three 6-pixel gaps. For example, a 540-wide panel
        // gives (540−18)/4 = 130.5 each.
        float width = (comparison.Width - 18) / 4;
        float buttons = comparison.Bottom + 78;
        DrawButton(renderer, palette, new RectangleF(comparison.Left, buttons, width, 30), "Roll", Action.Roll, canRoll);
        DrawButton(renderer, palette, new RectangleF(comparison.Left + (width + 6), buttons, width, 30), "Start auto", Action.Start, canRoll);
        DrawButton(renderer, palette, new RectangleF(comparison.Left + (width + 6) * 2, buttons, width, 30), "Stop", Action.Stop, running);
        DrawButton(renderer, palette, new RectangleF(comparison.Left + (width + 6) * 3, buttons, width, 30), "Resume", Action.Resume,
            canEdit && _state?.Progress.Status == HermitRerollStatus.Paused);
        // Local validation messages take priority over the server's progress message.
        renderer.Text(_validation ?? _state?.Progress.Message ?? string.Empty, new RectangleF(comparison.Left, buttons + 40, comparison.Width, 44),
            _bodyStyle, palette.MutedText);
        if (_potion.IsExpanded) _potion.DrawDropDown(renderer, _bodyStyle, palette);
    }

    private RectangleF GetConfirmationBounds(RectangleF content)
    {
        // The reset dialog is taller to fit the cost notice. Both dialogs are 460 wide and centred
        // in the content area.
        float height = _confirmReset ? 300 : 258;
        return new RectangleF(content.Left + (content.Width - 460) / 2, content.Top + (content.Height - height) / 2, 460, height);
    }

    private void DrawConfirmation(UiRasterizer renderer, InterfacePalette palette, RectangleF dialog)
    {
        // Clearing the hits first leaves only Yes and Cancel clickable while the dialog is shown.
        _hits.Clear();
        UiWindowChrome.DrawArtworkHeading(renderer, dialog, palette);
        renderer.Text(_confirmReset ? _language.HermitReset : _language.HermitTrainingTitle, UiWindowChrome.GetArtworkTitleBounds(dialog, RowHeight + 28), _titleStyle, palette.Text);
        // Draw calls this only when a reset or a training category is pending, so the non-reset
        // branch always has a category.
        string prompt = _confirmReset ? _language.HermitResetPrompt : _language.HermitConfirmationPrompt(_confirmTraining!.Value);
        renderer.Text(prompt, new RectangleF(dialog.Left + RowHeight, dialog.Top + 64, dialog.Width - 48, 62), _sectionStyle, palette.Text);
        if (_confirmReset)
        {
            renderer.Text(_language.HermitCostNotice, new RectangleF(dialog.Left + RowHeight, dialog.Top + 136, dialog.Width - 48, 68), _sectionStyle, palette.MutedText);
        }
        else
        {
            RectangleF gainBounds = new(dialog.Left + RowHeight, dialog.Top + 136, dialog.Width - 48, 32);
            renderer.FillRounded(gainBounds, 5, palette.Button);
            renderer.Text(_language.HermitGainRange(_confirmTraining!.Value, _user.HermitSpentPoints), gainBounds, _titleStyle, palette.Text);
        }
        DrawButton(renderer, palette, UiWindowChrome.GetDialogButtonBounds(dialog, 0, 150), _language.Yes, Action.Confirm, !_waiting);
        DrawButton(renderer, palette, UiWindowChrome.GetDialogButtonBounds(dialog, 1, 150), _language.Cancel, Action.Cancel, true);
    }

    private void Text(UiRasterizer renderer, InterfacePalette palette, string text, RectangleF panel, float x, float y, float width) => renderer.Text(text, new RectangleF(panel.Left + x, panel.Top + y, width, 22), _bodyStyle, palette.Text);

    /// <summary>
    /// The hit area is built even for disabled buttons so hover and press comparisons use the same
    /// value. It is recorded only when enabled.
    /// </summary>
    private void DrawButton(UiRasterizer renderer, InterfacePalette palette, RectangleF bounds, string text, Action action, bool enabled, HermitAllocationType category = default)
    {
        HitArea hit = new(new RectangleF(bounds.Left - Bounds.Left, bounds.Top - Bounds.Top, bounds.Width, bounds.Height), action, category);
        if (enabled) _hits.Add(hit);
        bool hovered = enabled && _hovered == hit;
        UiWindowChrome.DrawButtonSurface(renderer, bounds, palette, enabled, false, hovered, enabled && _pressed == hit);
        renderer.Text(text, bounds, _buttonStyle, enabled ? palette.Text : palette.MutedText);
    }

    private HitArea? FindHit(PointF point)
    {
        PointF local = new(point.X - Bounds.Left, point.Y - Bounds.Top);
        // The cast to HitArea? makes FirstOrDefault return null when nothing matches, instead of a
        // default struct with empty bounds. The earliest drawn match wins.
        return _hits.Cast<HitArea?>().FirstOrDefault(hit => hit!.Value.Bounds.Contains(local));
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Old styles are disposed before new ones replace them, and the boxes and potion labels
        // are then switched to the new language.
        DisposeStyles();
        _language = language;
        (_titleStyle, _sectionStyle, _bodyStyle, _buttonStyle) = CreateStyles(renderer, language);
        foreach ((TextEditor _, UiTextBox box) in _targets.Values)
            box.SetTextStyle(_bodyStyle);
        _potion.SetOptions(
            new UiComboOption<ItemSubType>(ItemSubType.OblivionPotion, language.HermitOblivion),
            new UiComboOption<ItemSubType>(ItemSubType.ForgetfulnessPotion, language.HermitForgetfulness));
        Invalidate();
    }

    /// <summary>
    /// The section style uses Inset (14) as its font size. Body and button text are both 12, with
    /// button text centred.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Section, UiTextStyle Body, UiTextStyle Button) CreateStyles(UiRasterizer renderer, InterfaceLanguage language)
        => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, Inset, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Regular, "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Leading, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Regular, "Segoe UI"),
            renderer.CreateTextStyle(language.Locale, 12, Vortice.DirectWrite.TextAlignment.Center, language.ReadingDirection, Vortice.DirectWrite.ParagraphAlignment.Center, Vortice.DirectWrite.FontWeight.Regular, "Segoe UI"));

    private void DisposeStyles()
    {
        _titleStyle.Dispose();
        _sectionStyle.Dispose();
        _bodyStyle.Dispose();
        _buttonStyle.Dispose();
    }

    public void Dispose()
    {
        // Unfocuses the boxes before disposing them, then releases the styles and all three
        // caches.
        DefocusText();
        foreach ((TextEditor _, UiTextBox box) in _targets.Values)
            box.Dispose();
        DisposeStyles();
        _background.Dispose();
        _foreground.Dispose();
        _confirmationCache.Dispose();
    }
}
