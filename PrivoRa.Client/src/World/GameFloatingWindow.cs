/*
 * Turns raw mouse button events into per-button capture state for a floating game window and
 * routes them to overridable hooks. PointerDown claims only presses that land inside the window; a
 * left press first goes to the close button, and otherwise starts a window interaction through
 * OnLeftPointerDown. PointerUp returns whether that button had been captured, so the caller can
 * tell whether the release belonged to this window. A left release on the close button closes the
 * window only when EndCloseButtonInteraction allows it. CancelInteraction clears every capture
 * flag, then resets the subclass, the window interaction and the close button, in that order.
 */
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.World;

internal abstract class GameFloatingWindow : UiWindow, IGameFloatingWindow
{
    /// <summary>
    /// Each flag is set when this window claims a press of that button and cleared on the matching
    /// release or on cancel; IsInteracting stays true while any flag is set, even after the pointer
    /// leaves the window.
    /// </summary>
    private bool _leftCaptured;
    private bool _rightCaptured;
    private bool _middleCaptured;

    public abstract void Draw(
        GraphicsDevice graphicsDevice,
        UiViewport viewport,
        InterfacePalette palette);

    /// <summary>
    /// A game window starts closed and has a close button unless it says otherwise; the HUD, chat
    /// and bars pass closable false and initially open.
    /// </summary>
    protected GameFloatingWindow(
        float width,
        float height,
        float titleHeight,
        float minimumWidth,
        float minimumHeight,
        float maximumWidth,
        float maximumHeight,
        UiWindowLayout? layout = null,
        UiWindowAnchor defaultAnchor = UiWindowAnchor.TopRight,
        float defaultMargin = 0f,
        bool resizable = true,
        bool draggable = true,
        bool closable = true,
        bool initiallyOpen = false)
        : base(
            width,
            height,
            titleHeight,
            minimumWidth,
            minimumHeight,
            maximumWidth,
            maximumHeight,
            layout,
            defaultAnchor,
            defaultMargin,
            resizable,
            draggable,
            closable,
            initiallyOpen)
    {
    }

    public override bool IsInteracting =>
        IsOpen && (IsWindowInteracting || _leftCaptured || _rightCaptured || _middleCaptured || IsCloseButtonInteracting);

    public virtual void Arrange(UiViewport viewport) => ArrangeWindow(viewport);

    public bool PointerDown(
        MouseButtons button,
        PointF point,
        int clickCount,
        bool extendSelection)
    {
        // A press outside the bounds sets no capture, and the false result leaves the caller free
        // to offer it elsewhere.
        if (!Contains(point)) return false;

        if (button == MouseButtons.Left)
        {
            // Only left presses carry the extend-selection flag; right and middle presses reset it
            // to false.
            ExtendPointerSelection = extendSelection;
            // The close button gets first chance at a left press; when it takes the press,
            // _leftCaptured stays false and the release is handled by the close-button branch of
            // PointerUp.
            if (BeginCloseButtonInteraction(button, point, CloseButtonFlowDirection))
            {
                InvalidateChrome();
                return true;
            }

            _leftCaptured = true;
            // A clickCount of exactly 2 goes to the double-press hook, which by default acts as a
            // single press; 1 or 3 go to the single-press hook.
            if (clickCount == 2) OnLeftDoublePointerDown(point);
            else OnLeftPointerDown(point);
            return true;
        }

        if (button == MouseButtons.Right)
        {
            ExtendPointerSelection = false;
            _rightCaptured = true;
            OnRightPointerDown(point);
            return true;
        }

        if (button == MouseButtons.Middle)
        {
            ExtendPointerSelection = false;
            _middleCaptured = true;
            OnMiddlePointerDown(point);
            return true;
        }

        // Other buttons, such as the extra side buttons, are not claimed even inside the window.
        return false;
    }

    public void PointerMove(PointF point)
    {
        if (!IsOpen) return;
        if (MoveCloseButtonInteraction(point, CloseButtonFlowDirection))
            InvalidateChrome();
        // The close button and the window interaction both see every move, and OnPointerMove runs
        // last so overrides see the updated window state.
        MoveWindowInteraction(point);
        OnPointerMove(point);
    }

    public bool PointerUp(MouseButtons button)
    {
        if (button == MouseButtons.Left)
        {
            // The close-button state is read before EndCloseButtonInteraction is called, so the
            // branch below can tell whether this release belonged to the close button.
            var closeInteracting = IsCloseButtonInteracting;
            var shouldClose = EndCloseButtonInteraction(button);
            if (closeInteracting)
            {
                // Releasing away from the close button does not close the window; the chrome is
                // redrawn instead so the button loses its pressed look.
                if (shouldClose) Close();
                else InvalidateChrome();
                return true;
            }

            // OnLeftPointerUp and EndWindowInteraction run even when this window never captured
            // the press; only the return value reflects ownership.
            var wasCaptured = _leftCaptured;
            _leftCaptured = false;
            OnLeftPointerUp();
            EndWindowInteraction();
            return wasCaptured;
        }

        if (button == MouseButtons.Right)
        {
            var wasCaptured = _rightCaptured;
            _rightCaptured = false;
            return wasCaptured;
        }

        if (button == MouseButtons.Middle)
        {
            var wasCaptured = _middleCaptured;
            _middleCaptured = false;
            return wasCaptured;
        }

        return false;
    }

    public void CancelInteraction()
    {
        _leftCaptured = false;
        _rightCaptured = false;
        _middleCaptured = false;
        OnCancelInteraction();
        CancelWindowInteraction();
        // The chrome is redrawn only when there was a close-button interaction to cancel.
        if (CancelCloseButtonInteraction()) InvalidateChrome();
    }

    public virtual Cursor GetCursor(PointF point) =>
        Contains(point) ? GetWindowCursor(point) : Cursors.Default;

    protected virtual UiFlowDirection CloseButtonFlowDirection =>
        UiFlowDirection.LeftToRight;

    protected bool ExtendPointerSelection { get; private set; }
    /// <summary>
    /// Does nothing by default; a subclass that caches its drawing overrides it so close-button
    /// state changes become visible.
    /// </summary>
    protected virtual void InvalidateChrome()
    {
    }

    protected virtual void OnLeftPointerDown(PointF point) => BeginWindowInteraction(point);

    protected virtual void OnLeftDoublePointerDown(PointF point) =>
        OnLeftPointerDown(point);

    protected virtual void OnRightPointerDown(PointF point)
    {
    }

    protected virtual void OnMiddlePointerDown(PointF point)
    {
    }

    protected virtual void OnLeftPointerUp()
    {
    }

    protected virtual void OnPointerMove(PointF point)
    {
    }

    protected virtual void OnCancelInteraction()
    {
    }
}
