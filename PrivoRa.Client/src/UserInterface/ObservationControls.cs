/*
 * Draws a fixed-size "stop watching" button in the bottom-right corner of the viewport and records
 * a press for the caller, which collects it once through TakeStopRequest. The button's bounds are
 * set again on each Draw, so pointer tests always use the last drawn position, and no point is
 * inside them before the first Draw. Hover changes redraw the cached texture only when the hover
 * state flips.
 */
using System.Drawing;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;

namespace PrivoRa.Client.UserInterface;

/// <summary>Bottom-right action that stops watching.</summary>
internal sealed class ObservationControls : IDisposable
{
    private const float Width=150F,Height=32F,Margin=12F;
    private readonly UiTextureCache _cache=new();
    private InterfaceLanguage _language;
    private UiTextStyle _style;
    private RectangleF _bounds;
    private bool _hovered,_stopRequested;

    public ObservationControls(UiRasterizer renderer,InterfaceLanguage language)
    {
        _language=language;
        _style=CreateStyle(renderer,language);
    }

    public void Draw(GraphicsDevice graphicsDevice,UiViewport viewport,InterfacePalette palette)
    {
        // Anchored to the viewport corner: a viewport ending at 1280 by 720 puts the button at
        // 1118, 676.
        _bounds=new(viewport.Bounds.Right-Width-Margin,viewport.Bounds.Bottom-Height-Margin,width:Width,height:Height);
        graphicsDevice.DrawUiCache(_cache,_bounds,viewport.Scale.Factor,renderer=>
        {
            UiWindowChrome.DrawButtonSurface(renderer,_bounds,palette,true,false,_hovered);
            renderer.Text(_language.StopWatching,_bounds,_style,palette.Text);
        });
    }

    public bool PointerDown(PointF point)
    {
        if(!_bounds.Contains(point))return false;
        _stopRequested=true;
        UiButtonFeedback.Play();
        return true;
    }

    public bool PointerMove(PointF point)
    {
        bool hovered=_bounds.Contains(point);
        // Returns whether the pointer is over the button even when nothing changed, so the caller
        // can use it as a hit result.
        if(hovered==_hovered)return hovered;
        _hovered=hovered;
        _cache.Invalidate();
        return hovered;
    }

    public bool TakeStopRequest()
    {
        bool result=_stopRequested;
        _stopRequested=false;
        return result;
    }

    public void SetLanguage(UiRasterizer renderer,InterfaceLanguage language)
    {
        // The old style is disposed before the new one is created, and the cache is invalidated so
        // the label is redrawn in the new language.
        _style.Dispose();
        _language=language;
        _style=CreateStyle(renderer,language);
        _cache.Invalidate();
    }

    public void Dispose(){_style.Dispose();_cache.Dispose();}

    private static UiTextStyle CreateStyle(UiRasterizer renderer,InterfaceLanguage language)=>
        renderer.CreateTextStyle(language.Locale,Margin,Vortice.DirectWrite.TextAlignment.Center,
            language.ReadingDirection,Vortice.DirectWrite.ParagraphAlignment.Center,Vortice.DirectWrite.FontWeight.Normal);
}
