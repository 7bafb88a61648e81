/*
 * Shows a centered, scrollable panel that downloads the patch-notes file for the current content
 * language, parses it and renders it as one flat block of text. Opening the window or changing its
 * language starts LoadAsync. Draw then polls that task through ProcessLoad on every frame, and
 * when it finishes, the window stores either the parsed document or the exception. Everything
 * visible is drawn through _cache, so each change to scroll, hover, press or load state calls
 * _cache.Invalidate. The text layout is created lazily while drawing and is discarded whenever
 * bounds, language or content change, which also resets scrolling to the top.
 */
namespace PrivoRa.Client.UserInterface;

using System;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using PrivoRa.Shared.Patching;
using Vortice.DirectWrite;

/// <summary>
/// Centered patch-note reader. It renders synchronously and fetches the selected
/// language off-thread.
/// </summary>
internal sealed class PatchNotesWindow : UiWindow, IDisposable
{
    private const float MaximumWidth = 760f;
    private const float MaximumHeight = 560f;
    private const float MinimumWidth = 520f;
    private const float MinimumHeight = 280f;
    private const float ViewportMargin = 20f;
    private const float ContentInset = 24f;
    private const float ScrollStep = 72f;
    private const float ScrollBarWidth = 5f;
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes. This is applied as the HTTP response buffer limit, so a
    /// larger notes file fails the download and is shown as a load error.
    /// </summary>
    private const long MaximumDownloadBytes = 1024L * 1024L;

    private enum PatchNotesAction
    {
        Retry
    }

    /// <summary>
    /// Owned and disposed by this window. A request that exceeds 30 seconds or the buffer limit
    /// throws, and LoadAsync catches it.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = MaximumDownloadBytes
    };

    private readonly UiButton<PatchNotesAction> _retryButton;
    private readonly UiTextureCache _cache = new();
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle;
    private UiTextStyle _statusStyle;
    private UiTextStyle _buttonStyle;
    private UiTextStyle _documentStyle;
    private UiTextLayout? _documentLayout;
    private string _documentText = string.Empty;
    private UiScale _scale;
    private UiViewport _viewport;
    private RectangleF _contentBounds;
    /// <summary>
    /// Non-null only while a download is pending. Together with _document and _error it selects
    /// what DrawPanel shows: loading, failed, empty or the notes.
    /// </summary>
    private Task<PatchNotesLoadResult>? _loadTask;
    private PatchNotesDocument? _document;
    private Exception? _error;
    private string? _configuredAddress;
    /// <summary>
    /// Rounded-up height of the wrapped text. It stays zero until EnsureDocumentLayout runs, so
    /// GetMaximumScroll returns 0 and scrolling is blocked before the first layout.
    /// </summary>
    private float _contentHeight;
    private float _scrollOffset;
    /// <summary>
    /// Set on every press and cleared on release or close, so IsInteracting stays true for the
    /// whole press even when base interaction has ended.
    /// </summary>
    private bool _pointerCaptured;

    public PatchNotesWindow(UiRasterizer renderer, InterfaceLanguage language)
        : base(MaximumWidth, MaximumHeight, 34F, MinimumWidth, MinimumHeight,
            MaximumWidth, MaximumHeight, null, UiWindowAnchor.Center, 0F, false, true, true, false)
    {
        _language = language;
        (_titleStyle, _statusStyle, _buttonStyle) = CreateInterfaceStyles(renderer, language);
        _documentStyle = renderer.CreateTextStyle(
            language.Locale, 15F, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Near, FontWeight.Normal);
        _retryButton = new UiButton<PatchNotesAction>(150F, 30F, language.PatchNotesRetry,
            PatchNotesAction.Retry);
    }

    /// <summary>Gets the number of times the texture cache was rebuilt.</summary>
    public long CacheRebuildCount => _cache.RebuildCount;

    /// <summary>
    /// A closed window never reports interaction, even if a press was left captured.
    /// </summary>
    public override bool IsInteracting => IsOpen && (base.IsInteracting || _pointerCaptured);

    public void Open(
        string? configuredAddress,
        UiRasterizer renderer,
        InterfaceLanguage language,
        UiViewport viewport)
    {
        _configuredAddress = configuredAddress;
        // Runs before Arrange, so the close button is placed using the new language's flow
        // direction.
        SetLanguage(renderer, language);
        _scrollOffset = 0F;
        Arrange(viewport);
        OpenWindow();
        // A download starts only when nothing has been loaded, is loading or has failed. Reopening
        // keeps a previous result, so a failed load is retried only through the retry button or a
        // language change.
        if (_document is null && _loadTask is null && _error is null)
            BeginLoad();
        _cache.Invalidate();
    }

    public void Arrange(UiViewport viewport)
    {
        _viewport = viewport;
        _scale = viewport.Scale;
        // For example, a 700-wide viewport gives 700 − 40 = 660, which lies within [520, 760]. A
        // 1200-wide viewport clamps to 760, and a 400-wide one to 520, which is wider than that
        // viewport.
        var requestedWidth = Math.Clamp(viewport.Bounds.Width - ViewportMargin * 2F,
            MinimumWidth, MaximumWidth);
        var requestedHeight = Math.Clamp(viewport.Bounds.Height - ViewportMargin * 2F,
            MinimumHeight, MaximumHeight);
        SetWindowSize(requestedWidth, requestedHeight);
        ArrangeWindow(viewport);
        ArrangeCloseButton(_language.FlowDirection);
        _contentBounds = GetWindowContentBounds(ContentInset);
        // Keeps 15 units free on the right for the scroll bar, which DrawScrollBar places 8 units
        // past this edge with a width of 5.
        _contentBounds.Width -= 15F;
        // Centers the retry button horizontally and places it ContentInset above the window's
        // bottom edge.
        _retryButton.Arrange(new RectangleF(
            Bounds.Left + (Bounds.Width - _retryButton.DesiredSize.Width) / 2F,
            Bounds.Bottom - ContentInset - _retryButton.DesiredSize.Height,
            _retryButton.DesiredSize.Width,
            _retryButton.DesiredSize.Height), _language.FlowDirection);
        // A new width means the text must be wrapped again. This also returns the reader to the
        // top.
        InvalidateDocumentLayout();
        _cache.Invalidate();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette)
    {
        // The window is rearranged whenever the viewport differs from the one last passed to
        // Arrange, for example after a resize or scale change.
        if (viewport != _viewport)
            Arrange(viewport);
        // Runs before drawing so that a download that has just finished appears in this frame.
        ProcessLoad();
        graphicsDevice.WindowSkin.Draw(viewport, Bounds, 50F);
        graphicsDevice.DrawUiCache(_cache, Bounds, _scale.Factor, renderer => DrawPanel(renderer, palette));
    }

    public void ScrollBy(float amount) => SetScrollOffset(_scrollOffset + amount);

    /// <summary>
    /// Only the sign of delta is used, so any nonzero delta scrolls exactly 72 units.
    /// </summary>
    public void ScrollWheel(int delta)
    {
        if (delta == 0)
            return;
        // Text moves opposite to the wheel's downward motion so the note advances.
        ScrollBy(-Math.Sign(delta) * ScrollStep);
    }

    public void ScrollToStart() => SetScrollOffset(0F);

    public void ScrollToEnd() => SetScrollOffset(GetMaximumScroll());

    public void PointerDown(Point clientPoint)
    {
        // Capture is set before hit-testing, so a press that hits nothing still counts as
        // interaction until PointerUp.
        _pointerCaptured = true;
        var logical = _scale.ToLogical(clientPoint);
        if (BeginCloseButtonInteraction(MouseButtons.Left, logical, _language.FlowDirection))
        {
            _cache.Invalidate();
            return;
        }
        // The retry button can be pressed only while the error state is showing. The close button
        // is checked first, and a window drag is checked last.
        if (_error is not null && _retryButton.Contains(logical))
        {
            _retryButton.IsPressed = true;
            _cache.Invalidate();
            return;
        }
        if (BeginWindowInteraction(logical))
            _cache.Invalidate();
    }

    public void PointerMove(Point clientPoint)
    {
        var logical = _scale.ToLogical(clientPoint);
        var changed = MoveCloseButtonInteraction(logical, _language.FlowDirection);
        var bounds = Bounds;
        MoveWindowInteraction(logical);
        // A drag moves Bounds, so the panel is redrawn when the window has moved.
        changed |= Bounds != bounds;
        var hovered = _error is not null && _retryButton.Contains(logical);
        if (_retryButton.IsHovered != hovered)
        {
            _retryButton.IsHovered = hovered;
            changed = true;
        }
        if (changed)
            _cache.Invalidate();
    }

    public void PointerUp(Point clientPoint)
    {
        var logical = _scale.ToLogical(clientPoint);
        var closed = EndCloseButtonInteraction(MouseButtons.Left);
        // Retry counts only when the release lands on the button that was pressed.
        var retry = _retryButton.IsPressed && _retryButton.Contains(logical);
        var moved = EndWindowInteraction();
        _pointerCaptured = false;
        _retryButton.IsPressed = false;
        if (closed | retry | moved)
            _cache.Invalidate();
        if (closed)
            Close();
        else if (retry)
        {
            // The returned action is not needed, because this window handles retry itself.
            _ = _retryButton.Activate();
            BeginLoad();
        }
    }

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        // Identity check: a different instance with the same values still rebuilds all the styles.
        if (ReferenceEquals(_language, language))
            return;
        // The old styles are kept until their replacements are assigned and are disposed only at
        // the end, so no field ever points to a disposed style.
        var oldTitle = _titleStyle;
        var oldStatus = _statusStyle;
        var oldButton = _buttonStyle;
        var oldDocument = _documentStyle;
        _language = language;
        (_titleStyle, _statusStyle, _buttonStyle) = CreateInterfaceStyles(renderer, language);
        _documentStyle = renderer.CreateTextStyle(
            language.Locale, 15F, TextAlignment.Leading,
            language.ReadingDirection, ParagraphAlignment.Near, FontWeight.Normal);
        _retryButton.Text = language.PatchNotesRetry;
        InvalidateDocumentLayout();
        // If anything was loaded, loading or failed, the file for the new language is fetched. A
        // window that has never been opened waits for Open.
        if (_document is not null || _loadTask is not null || _error is not null)
            BeginLoad();
        _cache.Invalidate();
        oldButton.Dispose();
        oldStatus.Dispose();
        oldTitle.Dispose();
        oldDocument.Dispose();
    }

    public void Dispose()
    {
        _http.Dispose();
        _documentLayout?.Dispose();
        _documentStyle.Dispose();
        _buttonStyle.Dispose();
        _statusStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }

    /// <summary>
    /// Clears pointer and button state but keeps the load state, so reopening shows the same
    /// content.
    /// </summary>
    protected override void OnClosed()
    {
        _pointerCaptured = false;
        CancelCloseButtonInteraction();
        _retryButton.IsHovered = false;
        _retryButton.IsPressed = false;
        _cache.Invalidate();
    }

    /// <summary>
    /// Clears the previous result so DrawPanel shows the loading status. If a load is already
    /// pending, its result is never read, because _loadTask now refers to the new task.
    /// </summary>
    private void BeginLoad()
    {
        _error = null;
        _document = null;
        _documentText = string.Empty;
        _scrollOffset = 0F;
        InvalidateDocumentLayout();
        _loadTask = LoadAsync(_configuredAddress,
            PatchNotes.GetFileName(_language.ContentLanguage));
        _cache.Invalidate();
    }

    /// <summary>
    /// Every exception becomes an Error result instead of a faulted task, including the one thrown
    /// when PatchAddress.Resolve returns null, as well as timeouts, size-limit failures and parse
    /// failures. Because of this, ProcessLoad can call GetResult without a try block.
    /// </summary>
    private async Task<PatchNotesLoadResult> LoadAsync(string? configuredAddress, string fileName)
    {
        try
        {
            var root = PatchAddress.Resolve(configuredAddress)
                ?? throw new InvalidOperationException("Patching is disabled.");
            var text = await _http.GetStringAsync(new Uri(root, fileName));
            return new PatchNotesLoadResult(PatchNotes.ParsePublished(text), null);
        }
        catch (Exception exception)
        {
            return new PatchNotesLoadResult(null, exception);
        }
    }

    private void ProcessLoad()
    {
        // Returns unless a task exists and has completed.
        if (_loadTask is not { IsCompleted: true })
            return;
        // Does not block, because the task has already completed.
        var result = _loadTask.GetAwaiter().GetResult();
        _loadTask = null;
        _document = result.Document;
        _error = result.Error;
        // The text is built once per load. The layout itself is created on the next draw.
        _documentText = _document is null ? string.Empty : BuildDocumentText(_document);
        InvalidateDocumentLayout();
        _cache.Invalidate();
        if (_error is not null)
        {
            ClientCrashReporter.LogRecoverable(_error,
                $"Loading {PatchNotes.GetFileName(_language.ContentLanguage)}.");
        }
    }

    private void DrawPanel(UiRasterizer renderer, InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer, Bounds, palette);
        renderer.Text(_language.PatchNotes, UiWindowChrome.GetArtworkTitleBounds(Bounds),
            _titleStyle, palette.Text);
        DrawCloseButton(renderer, _language.FlowDirection, _titleStyle, palette);

        // Priority order: loading, then error, then empty, then the notes.
        if (_loadTask is not null)
        {
            DrawStatus(renderer, _language.PatchNotesLoading, palette);
            return;
        }
        if (_error is not null)
        {
            var textBounds = _contentBounds;
            // Shrinks the message area by the button height plus 18 units so the message sits
            // above the retry button.
            textBounds.Height -= _retryButton.DesiredSize.Height + 18F;
            renderer.Text(_language.PatchNotesUnavailable, textBounds, _statusStyle, palette.MutedText);
            _retryButton.Draw(renderer, _buttonStyle, palette);
            return;
        }
        if (_document is null || _document.Releases.Count == 0)
        {
            DrawStatus(renderer, _language.PatchNotesEmpty, palette);
            return;
        }

        EnsureDocumentLayout(renderer);
        renderer.PushClip(_contentBounds);
        // EnsureDocumentLayout has just set _documentLayout. The text is drawn shifted up by the
        // scroll offset, and the clip keeps it inside the content bounds.
        renderer.Text(_documentLayout!,
            new PointF(_contentBounds.Left, _contentBounds.Top - _scrollOffset),
            palette.Text);
        renderer.PopClip();
        DrawScrollBar(renderer, palette);
    }

    private void DrawStatus(UiRasterizer renderer, string text, InterfacePalette palette)
    {
        renderer.Text(text, _contentBounds, _statusStyle, palette.MutedText);
    }

    private void EnsureDocumentLayout(UiRasterizer renderer)
    {
        if (_documentLayout is not null)
            return;
        // A height of 100000 effectively leaves the layout unbounded, so the full text is wrapped
        // and its real height is read from the metrics.
        _documentLayout = renderer.CreateTextLayout(_documentText, _documentStyle,
            new SizeF(_contentBounds.Width, 100000F));
        _contentHeight = MathF.Ceiling(_documentLayout.Layout.Metrics.Height);
        // The stored offset may now exceed the new maximum, so it is clamped again.
        _scrollOffset = Math.Clamp(_scrollOffset, 0F, GetMaximumScroll());
    }

    private void DrawScrollBar(UiRasterizer renderer, InterfacePalette palette)
    {
        var maximum = GetMaximumScroll();
        if (maximum <= 0F)
            return;
        var track = new RectangleF(
            _contentBounds.Right + 8F,
            _contentBounds.Top,
            ScrollBarWidth,
            _contentBounds.Height);
        // The thumb size is proportional to the visible fraction of the text, with a minimum of
        // 24. For example, a track of 400 with 1600 of content gives 400 × 400 / 1600 = 100.
        // Content of 20000 gives 8, which is raised to 24.
        var thumbHeight = Math.Max(ContentInset,
            track.Height * track.Height / _contentHeight);
        // For example, with track top 100, height 400, a thumb of 100 and offset 600 out of a
        // maximum of 1200: 100 + 300 × 0.5 = 250.
        var thumbTop = track.Top + (track.Height - thumbHeight) * _scrollOffset / maximum;
        renderer.FillRounded(track, ScrollBarWidth / 2F, palette.Field);
        renderer.FillRounded(new RectangleF(track.Left, thumbTop, track.Width, thumbHeight),
            ScrollBarWidth / 2F, palette.ButtonBorder);
    }

    private void SetScrollOffset(float value)
    {
        var clamped = Math.Clamp(value, 0F, GetMaximumScroll());
        // An unchanged offset, such as when scrolling past either end, skips the redraw.
        if (clamped == _scrollOffset)
            return;
        _scrollOffset = clamped;
        _cache.Invalidate();
    }

    /// <summary>
    /// Zero when the text fits in the content area, which also hides the scroll bar.
    /// </summary>
    private float GetMaximumScroll() => Math.Max(0F, _contentHeight - _contentBounds.Height);

    private void InvalidateDocumentLayout()
    {
        _documentLayout?.Dispose();
        _documentLayout = null;
        _contentHeight = 0F;
        // Because this also resets the offset, any rearrange or reload scrolls back to the top.
        _scrollOffset = 0F;
    }

    /// <summary>
    /// For each release, writes a UTC timestamp line, then for each section a blank line, the title
    /// and one bulleted line per item. Releases are separated by a line of box-drawing dashes.
    /// </summary>
    private static string BuildDocumentText(PatchNotesDocument document)
    {
        var text = new StringBuilder();
        foreach (var release in document.Releases)
        {
            text.AppendLine(release.PublishedUtc
                .ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
            foreach (var section in release.Sections)
            {
                text.AppendLine();
                text.AppendLine(section.Title);
                foreach (var item in section.Items)
                    text.Append("• ").AppendLine(item);
            }
            text.AppendLine();
            text.AppendLine("────────────────────────────────────────");
            text.AppendLine();
        }
        // Removes the separator after the last release: first the trailing newlines, then the dash
        // characters, then the blank lines before them.
        return text.ToString().TrimEnd().TrimEnd('─').TrimEnd();
    }

    /// <summary>
    /// The status and button styles have identical settings but are separate objects, because each
    /// one is disposed on its own.
    /// </summary>
    private static (UiTextStyle Title, UiTextStyle Status, UiTextStyle Button) CreateInterfaceStyles(
        UiRasterizer renderer,
        InterfaceLanguage language)
        => (
            UiWindowChrome.CreateTitleStyle(renderer, language),
            renderer.CreateTextStyle(language.Locale, 15F, TextAlignment.Center,
                language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale, 15F, TextAlignment.Center,
                language.ReadingDirection, ParagraphAlignment.Center, FontWeight.Normal));

    private sealed record PatchNotesLoadResult(PatchNotesDocument? Document, Exception? Error);
}
