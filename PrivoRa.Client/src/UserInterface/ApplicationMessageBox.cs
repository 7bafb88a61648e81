/*
 * Queues messages and shows them one at a time in a centered modal window. Show hands out
 * increasing ids and presents the message at once if the box is closed, or queues it otherwise.
 * Acknowledging the current message presents the next queued one, or closes the window when the
 * queue is empty, and then runs that message's callback. The panel is drawn through a texture
 * cache, which is invalidated whenever the text, layout, button state or language changes. Pointer
 * handlers re-arrange first and then hit-test in logical coordinates.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using Vortice.DirectWrite;
using Color4 = Vortice.Mathematics.Color4;

namespace PrivoRa.Client.UserInterface;

/// <summary>Modal message box that shows queued messages one at a time until each is acknowledged with OK.</summary>
internal sealed class ApplicationMessageBox : UiWindow, IDisposable
{
    /// <summary>
    /// Body is the only settable member, so UpdateBody can change the text of a message that is
    /// already shown or still queued.
    /// </summary>
    private sealed class ApplicationMessage(
        long id,
        string title,
        string body,
        bool pausesClient,
        Action? acknowledged)
    {
        public long Id { get; } = id;
        public string Title { get; } = title;
        public string Body { get; set; } = body;
        public bool PausesClient { get; } = pausesClient;
        public Action? Acknowledged { get; } = acknowledged;
    }

    private enum ApplicationMessageAction
    {
        Acknowledge,
    }

    private const float Width = 620f;
    private const float Height = 320f;

    /// <summary>
    /// Holds the rendered panel and is rebuilt after Invalidate; CacheRebuildCount reports how
    /// often that happened.
    /// </summary>
    private readonly UiTextureCache _cache = new();
    private readonly UiButton<ApplicationMessageAction> _okButton;
    private readonly Queue<ApplicationMessage> _pending = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _bodyStyle;
    private UiTextStyle _buttonStyle;
    private UiScale _scale;
    /// <summary>
    /// Pre-incremented in Show, so the first id is 1 and 0 is never issued.
    /// </summary>
    private long _nextMessageId;
    private ApplicationMessage? _current;

    public ApplicationMessageBox(UiRasterizer renderer, InterfaceLanguage language)
        : base(Width, Height, 34f, Width, Height, Width, Height, null, UiWindowAnchor.Center, 0f, false, false, false, false, 24f, 24f, 5f, null)
    {
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        _okButton = new UiButton<ApplicationMessageAction>(160f, 30f, language.Ok, ApplicationMessageAction.Acknowledge);
        _okButton.SetFocused(true);
    }

    public long CacheRebuildCount =>
        _cache.RebuildCount;

    /// <summary>
    /// A queued pausing message pauses the client even while a non-pausing message is on screen.
    /// </summary>
    public bool PausesClient =>
        _current?.PausesClient == true || _pending.Any(message => message.PausesClient);

    /// <summary>
    /// For example, a call on a closed box presents the message and returns 1; a second call while
    /// it is open returns 2 and waits in the queue.
    /// </summary>
    public long Show(string title, string message, bool pausesClient, UiViewport viewport, Action? acknowledged = null)
    {
        var id = ++_nextMessageId;
        var presentation = new ApplicationMessage(id, title, message, pausesClient, acknowledged);
        if (IsOpen)
            _pending.Enqueue(presentation);
        else
            Present(presentation, viewport);
        return id;
    }

    /// <summary>
    /// Returns false for ids that are unknown or already acknowledged. An unchanged body returns
    /// true without work, and only the current message invalidates the cache, because queued
    /// messages are not drawn.
    /// </summary>
    public bool UpdateBody(long messageId, string body)
    {
        var message = _current?.Id == messageId
            ? _current
            : _pending.FirstOrDefault(candidate => candidate.Id == messageId);
        if (message is null)
            return false;
        if (message.Body == body)
            return true;
        message.Body = body;
        if (ReferenceEquals(message, _current))
            _cache.Invalidate();
        return true;
    }

    /// <summary>
    /// The current id goes through the normal path so the queue advances. For any other id, the
    /// queue is rotated once: the first match is removed, the rest keep their order, and the
    /// match's callback runs without changing what is shown.
    /// </summary>
    public bool Acknowledge(long messageId, UiViewport viewport)
    {
        if (_current?.Id == messageId)
        {
            Acknowledge(viewport);
            return true;
        }
        ApplicationMessage? acknowledged = null;
        // The count is captured first because re-enqueued messages would otherwise be visited
        // again.
        var queued = _pending.Count;
        for (var i = 0; i < queued; i++)
        {
            var message = _pending.Dequeue();
            if (acknowledged is null && message.Id == messageId)
                acknowledged = message;
            else
                _pending.Enqueue(message);
        }
        acknowledged?.Acknowledged?.Invoke();
        return acknowledged is not null;
    }

    public void Arrange(UiViewport viewport)
    {
        // Bounds and scale are compared before and after, so the cache is only invalidated when
        // the layout really moves or rescales.
        var previousBounds = Bounds;
        var previousScale = _scale;
        _scale = viewport.Scale;
        ArrangeWindow(viewport);
        ArrangeButton();
        if (Bounds != previousBounds || _scale != previousScale)
            _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        if (!IsOpen)
            return;

        Arrange(viewport);
        // Dims the whole viewport with 58% black behind the window skin and panel.
        graphicsDevice.DrawSolid(viewport.Bounds, viewport.Scale.Factor, new Color4(0f, 0f, 0f, 0.58f));
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50f, false);
        graphicsDevice.DrawUiCache(_cache, Bounds, viewport.Scale.Factor, renderer => DrawPanel(renderer, palette), 1f);
    }

    /// <summary>
    /// The current message is captured before Present replaces it. Its callback runs last, so a
    /// callback that calls Show sees the new state; after a close, that message is presented
    /// immediately rather than queued.
    /// </summary>
    public void Acknowledge(UiViewport viewport)
    {
        if (!IsOpen)
            return;
        var acknowledged = _current;
        _okButton.Activate();
        if (_pending.TryDequeue(out var next))
            Present(next, viewport);
        else
        {
            _current = null;
            Close();
            _cache.Invalidate();
        }
        // Relies on an open box always having a current message, which Present sets.
        acknowledged!.Acknowledged?.Invoke();
    }

    public void PointerDown(Point clientPoint, UiViewport viewport)
    {
        if (!IsOpen)
            return;
        Arrange(viewport);
        var logicalPoint = _scale.ToLogical(clientPoint);
        // A press is only recorded when it lands on the button; PointerUp also needs the release
        // inside it.
        _okButton.IsPressed = _okButton.Contains(logicalPoint);
        _cache.Invalidate();
    }

    public void PointerMove(Point clientPoint, UiViewport viewport)
    {
        if (!IsOpen)
            return;
        Arrange(viewport);
        var hovered = _okButton.Contains(_scale.ToLogical(clientPoint));
        // The cache is only invalidated when hover actually flips, not on every move.
        if (_okButton.IsHovered == hovered)
            return;
        _okButton.IsHovered = hovered;
        _cache.Invalidate();
    }

    public void PointerUp(Point clientPoint, UiViewport viewport)
    {
        if (!IsOpen)
            return;
        Arrange(viewport);
        var acknowledged = _okButton.IsPressed && _okButton.Contains(_scale.ToLogical(clientPoint));
        _okButton.IsPressed = false;
        _cache.Invalidate();
        if (acknowledged)
            Acknowledge(viewport);
    }

    /// <summary>
    /// New styles are assigned before the old ones are disposed, so no field refers to a disposed
    /// style.
    /// </summary>
    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        if (ReferenceEquals(_language, language))
            return;
        var oldTitle = _titleStyle;
        var oldBody = _bodyStyle;
        var oldButton = _buttonStyle;
        _language = language;
        (_titleStyle, _bodyStyle, _buttonStyle) = CreateTextStyles(renderer, language);
        _okButton.Text = language.Ok;
        _cache.Invalidate();
        oldButton.Dispose();
        oldBody.Dispose();
        oldTitle.Dispose();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _buttonStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
    }

    /// <summary>
    /// Clears button state so a reopened box does not show stale hover or press.
    /// </summary>
    protected override void OnClosed()
    {
        _okButton.IsHovered = false;
        _okButton.IsPressed = false;
    }

    /// <summary>
    /// Arranges after opening so Bounds are valid before the next draw.
    /// </summary>
    private void Present(ApplicationMessage message, UiViewport viewport)
    {
        _current = message;
        _okButton.IsHovered = false;
        _okButton.IsPressed = false;
        OpenWindow();
        Arrange(viewport);
        _cache.Invalidate();
    }

    private void ArrangeButton()
    {
        var bounds = Bounds;
        // The button is centered horizontally with its top 52 above the bottom edge. For example,
        // Left 100, Width 620 and a button width of 160 put its left edge at 100 + 230 = 330.
        _okButton.Arrange(new RectangleF(bounds.Left + ((bounds.Width - _okButton.DesiredSize.Width) / 2f), bounds.Bottom - 52f, _okButton.DesiredSize.Width, _okButton.DesiredSize.Height), _language.FlowDirection);
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        var message = _current!;
        var bounds = Bounds;
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(message.Title, UiWindowChrome.GetArtworkTitleBounds(bounds, 52f), _titleStyle, palette.Text);
        // The body is inset 32 on each side and starts 58 below the top. Its height leaves 58
        // above and 64 below for the button row, so a 320-high window gets 198.
        renderer.Text(message.Body, new RectangleF(bounds.Left + 32f, bounds.Top + 58f, bounds.Width - 64f, bounds.Height - 122f), _bodyStyle, palette.Text);
        _okButton.Draw(renderer, _buttonStyle, palette);
    }

    /// <summary>
    /// Returns new styles that the caller owns: the constructor keeps them, and SetLanguage and
    /// Dispose release them.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Body, UiTextStyle Button) CreateTextStyles(UiRasterizer renderer, InterfaceLanguage language) => (
        UiWindowChrome.CreateTitleStyle(renderer, language, false),
        renderer.CreateTextStyle(language.Locale, 15f, TextAlignment.Leading, language.ReadingDirection, ParagraphAlignment.Near, FontWeight.Normal, "Segoe UI", false),
        renderer.CreateTextStyle(language.Locale, 15f, TextAlignment.Center, language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal, "Segoe UI", false));
}
