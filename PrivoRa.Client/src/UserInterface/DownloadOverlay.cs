/*
 * Draws a small progress strip for background game-file patching, reading PatchClient.Progress on
 * each call and drawing nothing when there is no progress or a download that has not faulted has
 * completed every file. The dark background and byte fill bar are drawn directly on each call,
 * while the text goes through a texture cache. That cache is invalidated when the progress object
 * or palette changes by reference, or when the strip's bounds change.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.Patching;
using Vortice.Mathematics;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.UserInterface;

internal sealed class DownloadOverlay : IDisposable
{
    private const float Width = 400F;
    private const float Height = 40F;
    private const float Margin = 14F;
    private const float FillHeight = 4F;
    /// <summary>
    /// Top offset used when belowStatusFrame is set, placing the strip 142 units below the viewport
    /// top instead of at the bottom-left.
    /// </summary>
    private const float BelowStatusFrameTop = 142F;
    private UiTextStyle _style;
    private readonly UiTextureCache _cache = new();
    /// <summary>
    /// These three fields record what the cached text was last drawn for.
    /// </summary>
    private PatchProgress? _drawnProgress;
    private InterfacePalette? _drawnPalette;
    private RectangleF _drawnBounds;

    public DownloadOverlay(UiRasterizer renderer, InterfaceLanguage language)
        => _style = CreateStyle(renderer, language);

    public void SetLanguage(UiRasterizer renderer, InterfaceLanguage language)
    {
        UiTextStyle previous = _style;
        _style = CreateStyle(renderer, language);
        _cache.Invalidate();
        previous.Dispose();
    }

    public void Draw(GraphicsDevice graphicsDevice, UiViewport viewport, InterfacePalette palette, bool belowStatusFrame)
    {
        PatchProgress? progress = PatchClient.Progress;
        // A faulted progress stays visible even when its counts show completion, so the retry
        // message can appear.
        if (progress is null || (!progress.Faulted && progress.Completed >= progress.Total))
            return;

        RectangleF bounds = new(
            viewport.Bounds.Left + Margin,
            belowStatusFrame ? viewport.Bounds.Top + BelowStatusFrameTop : viewport.Bounds.Bottom - Margin - Height,
            Width,
            Height);
        // Compared by reference, so a new progress object triggers a text rebuild, but changes
        // inside the same object do not.
        if (!ReferenceEquals(_drawnProgress, progress) ||
            !ReferenceEquals(_drawnPalette, palette) ||
            bounds != _drawnBounds)
        {
            _drawnProgress = progress;
            _drawnPalette = palette;
            _drawnBounds = bounds;
            _cache.Invalidate();
        }

        graphicsDevice.DrawSolid(bounds, viewport.Scale.Factor, new Color4(0F, 0F, 0F, 0.55F));

        // Skipped on failure or when the total byte count is 0, which also prevents division by
        // zero.
        if (!progress.Faulted && progress.TotalBytes > 0)
        {
            // For example, 30 of 120 bytes gives 0.25, a fill 100 units wide across the 400-unit
            // strip; the clamp caps overshoot at full width.
            float fraction = Math.Clamp((float)progress.CompletedBytes / progress.TotalBytes, 0F, 1F);
            graphicsDevice.DrawSolid(
                new RectangleF(bounds.Left, bounds.Bottom - FillHeight, bounds.Width * fraction, FillHeight),
                viewport.Scale.Factor,
                new Color4(0.36F, 0.62F, 1F, 0.9F));
        }

        string message = progress.Faulted
            ? "Download failed. Retrying..."
            : $"Downloading game files: {progress.Completed:N0} of {progress.Total:N0} — {Megabytes(progress.CompletedBytes)} of {Megabytes(progress.TotalBytes)} MB";
        graphicsDevice.DrawUiCache(_cache, bounds, viewport.Scale.Factor,
            renderer => renderer.Text(message, new RectangleF(bounds.Left + 12F, bounds.Top, bounds.Width - 24F, bounds.Height - 4F), _style, palette.Text));
    }

    public void Dispose()
    {
        _cache.Dispose();
        _style.Dispose();
    }

    /// <summary>
    /// Divides by 1,048,576 bytes per megabyte and formats with no decimals in the current culture;
    /// 10,485,760 bytes shows as "10".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1048576D).ToString("N0");

    private static UiTextStyle CreateStyle(UiRasterizer renderer, InterfaceLanguage language)
        => renderer.CreateTextStyle(language.Locale, 13F, TextAlignment.Leading, language.ReadingDirection);
}
