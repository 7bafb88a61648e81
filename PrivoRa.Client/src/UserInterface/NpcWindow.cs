/*
 * Shows one NPC page as a single text layout built from the page's segments and remembers the
 * character range of each button segment, so a pointer hit on a character can be turned back into
 * that segment's button id. Clicks and closing only set fields, and the caller collects them
 * through TakeButtonRequest and TakeCloseRequest, each of which clears its field. Everything
 * inside the frame is drawn through one texture cache, so every change to hover, scroll, text or
 * language must invalidate it. Scrolling moves a vertical offset that is kept between zero and the
 * amount the text overflows the visible area.
 */
using System.Drawing;
using System.Text;
using Vortice.DirectWrite;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using Vortice.Mathematics;

namespace PrivoRa.Client.UserInterface;

/// <summary>Presents server-authored communications and reports selected replies.</summary>
internal sealed class NpcWindow : GameFloatingWindow, IDisposable
{
    /// <summary>
    /// Used for button text and for a scroll arrow that can still move; the hovered colour marks
    /// the button under the pointer.
    /// </summary>
    private static readonly Color4 LinkColour=new(1f,0.84f,0f,1f),
        HoveredLinkColour=new(1f,0.12f,0.08f,1f);
    private const float Width=520f,Height=225f,ContentInset=14f;
    private readonly UiTextureCache _cache=new();
    private readonly List<ButtonRange> _buttons=[];
    private InterfaceLanguage _language;
    private UiTextStyle _titleStyle,_bodyStyle,_closeStyle;
    private UiTextLayout? _layout;
    private string _name=string.Empty;
    /// <summary>
    /// Zero stands for no button, both for hover and for a click waiting to be collected.
    /// </summary>
    private int _hoveredButtonId,_pendingButtonId;
    private bool _closeRequested;
    private float _scrollOffset,_contentHeight;

    public NpcWindow(UiRasterizer renderer, InterfaceLanguage language):base(Width,Height,34F,Width,Height,Width,Height,null,UiWindowAnchor.TopRight,0f,false,true,true,false)
    {
        _language=language;
        (_titleStyle,_bodyStyle,_closeStyle)=CreateStyles(renderer,language);
    }

    public long ObjectId{get;private set;}

    /// <summary>
    /// Replaces the page and resets its state: old layout and button ranges are discarded, scroll,
    /// hover and pending requests are reset, and the window is opened.
    /// </summary>
    public void Apply(UiRasterizer renderer,NpcPageMessage page)
    {
        _layout?.Dispose();
        _buttons.Clear();
        var text=new StringBuilder();
        foreach(NpcPageSegment segment in page.Segments)
        {
            string value=LocalTimeText.Format(segment.Text);
            // The start is taken before appending and the length from the formatted text, so each
            // range matches the characters in the built layout.
            int start=text.Length;
            text.Append(value);
            if(segment.IsButton)_buttons.Add(new(start,value.Length,segment.ButtonId));
        }
        ObjectId=page.ObjectId;
        _name=page.Name;
        RectangleF content=GetContentBounds();
        // The very tall height limit lets the layout grow freely, and its measured height becomes
        // _contentHeight, which decides whether scrolling is possible.
        _layout=renderer.CreateTextLayout(text.ToString(),_bodyStyle,new(content.Width,100000F));
        _contentHeight=_layout.Layout.Metrics.Height;
        _scrollOffset=0f;
        _hoveredButtonId=0;
        _pendingButtonId=0;
        _closeRequested=false;
        OpenWindow();
        _cache.Invalidate();
    }

    /// <summary>
    /// Returns the clicked button id once and then clears it; a second call before another click
    /// returns 0.
    /// </summary>
    public int TakeButtonRequest()
    {
        int result=_pendingButtonId;
        _pendingButtonId=0;
        return result;
    }

    public bool Scroll(PointF point,int delta)
    {
        if(!Contains(point))return false;
        // Only the sign of delta is used, so each wheel step moves 54 units: delta 120 gives
        // ScrollBy(-54), which scrolls up, and delta -120 scrolls down.
        ScrollBy(-Math.Sign(delta)*54F);
        return true;
    }

    private void ScrollBy(float amount)
    {
        // The upper limit is the overflow: content 300 high in a 150-high area allows offsets 0 to
        // 150, and content shorter than the area pins the offset at 0.
        _scrollOffset=Math.Clamp(_scrollOffset+amount,0F,Math.Max(0F,_contentHeight-GetContentBounds().Height));
        // The text has moved under the pointer, so the old hover target no longer applies until
        // the next pointer move.
        _hoveredButtonId=0;
        _cache.Invalidate();
    }

    public bool TakeCloseRequest()
    {
        bool result=_closeRequested;
        _closeRequested=false;
        return result;
    }

    /// <summary>
    /// The close flag is cleared after Close, in case closing raised it through OnClosed, so a
    /// close ordered by the server is not reported back as one chosen by the user.
    /// </summary>
    public void CloseFromServer()
    {
        Close();
        _closeRequested=false;
    }

    public override void Draw(PrivoRa.Client.Graphics.GraphicsDevice graphicsDevice,UiViewport viewport,InterfacePalette palette)
    {
        if(!IsOpen)return;
        ArrangeWindow(viewport);
        RectangleF committedBounds=Bounds;
        graphicsDevice.WindowSkin.Draw(viewport,Bounds);
        graphicsDevice.DrawUiCache(_cache,committedBounds,viewport.Scale.Factor,renderer=>DrawContents(renderer,palette));
    }

    public void SetLanguage(UiRasterizer renderer,InterfaceLanguage language)
    {
        (UiTextStyle titleStyle,UiTextStyle bodyStyle,UiTextStyle closeStyle)=CreateStyles(renderer,language);
        // The new styles are built before the old ones are disposed, so if creating them throws,
        // the window keeps working styles.
        _titleStyle.Dispose();_bodyStyle.Dispose();_closeStyle.Dispose();
        _titleStyle=titleStyle;_bodyStyle=bodyStyle;_closeStyle=closeStyle;_language=language;
        // The layout was built with the old body style, so it is dropped; only the heading is
        // drawn until the next Apply.
        _layout?.Dispose();_layout=null;_buttons.Clear();_cache.Invalidate();
    }

    protected override UiFlowDirection CloseButtonFlowDirection=>_language.FlowDirection;

    protected override void OnClosed()
    {
        ObjectId=0;
        // Raised here so the owner learns of a close made from the window itself through
        // TakeCloseRequest.
        _closeRequested=true;
        _hoveredButtonId=0;
        _cache.Invalidate();
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        // The arrow strip reacts only when the text overflows; the left half scrolls up and the
        // right half down by 80% of the visible height, for example 120 for a 150-high area.
        if(_contentHeight>GetContentBounds().Height)
        {
            if(GetScrollBounds().Contains(point))
            {
                ScrollBy((point.X<GetScrollBounds().Left+GetScrollBounds().Width/2f ? -1 : 1)*GetContentBounds().Height*.8f);
                return;
            }
        }
        // A click on a button only records its id and does not go on to base handling.
        int button=HitTestButton(point);
        if(button!=0)
        {
            _pendingButtonId=button;
            return;
        }
        base.OnLeftPointerDown(point);
    }

    protected override void OnPointerMove(PointF point)
    {
        int button=HitTestButton(point);
        // The cache is redrawn only when the hovered button actually changes, not on every move.
        if(_hoveredButtonId==button)return;
        _hoveredButtonId=button;
        _cache.Invalidate();
    }

    protected override void InvalidateChrome()=>_cache.Invalidate();

    private int HitTestButton(PointF point)
    {
        if(!IsOpen||_layout is null)return 0;
        RectangleF content=GetContentBounds();
        if(!content.Contains(point))return 0;
        // Converts the pointer to layout coordinates, and adding the scroll offset undoes the
        // upward shift applied when the text is drawn.
        PointF characterPoint=new(point.X-content.Left,point.Y-content.Top+_scrollOffset);
        if(!_layout.TryHitTestCharacter(characterPoint,out int character))return 0;
        foreach(ButtonRange button in _buttons)
        {
            // Ranges are half-open, so the character at Start+Length belongs to the next segment.
            if(character>=button.Start&&character<button.Start+button.Length)return button.ButtonId;
        }
        return 0;
    }

    private void DrawContents(UiRasterizer renderer,InterfacePalette palette)
    {
        UiWindowChrome.DrawArtworkHeading(renderer,Bounds,palette);
        renderer.Text(_name,UiWindowChrome.GetArtworkTitleBounds(Bounds),_titleStyle,palette.Text);
        DrawCloseButton(renderer,_language.FlowDirection,_titleStyle,palette,true);
        if(_layout is null)return;
        RectangleF content=GetContentBounds();
        // One range style per button, flagged as hovered only for the button under the pointer, so
        // the renderer can pick between the two link colours.
        UiTextRangeStyle[] hovered=[.. _buttons.Select(button=>new UiTextRangeStyle(button.Start,button.Length,button.ButtonId==_hoveredButtonId))];
        renderer.PushClip(content);
        renderer.Text(_layout,new(content.Left,content.Top-_scrollOffset),palette.Text,hovered,LinkColour,HoveredLinkColour);
        renderer.PopClip();
        // Each arrow uses the link colour only while scrolling that way is still possible,
        // otherwise the muted colour.
        if(_contentHeight>content.Height)
        {
            RectangleF scroll=GetScrollBounds();
            renderer.Text("↑", new(scroll.Left,scroll.Top,scroll.Width/2,scroll.Height),
                _closeStyle, _scrollOffset>0?LinkColour:palette.MutedText);
            renderer.Text("↓", new(scroll.Left + scroll.Width / 2, scroll.Top,scroll.Width/2,scroll.Height),
                _closeStyle, _scrollOffset < _contentHeight - content.Height ? LinkColour : palette.MutedText);
        }
    }

    private RectangleF GetContentBounds()
    {
        RectangleF bounds=GetWindowContentBounds(ContentInset);
        // Keeps a 22-unit strip under the text free for the scroll arrows that GetScrollBounds
        // places there.
        bounds.Height-=22f;
        return bounds;
    }
    private RectangleF GetScrollBounds()
    {
        RectangleF bounds=GetContentBounds();
        return new(bounds.Left,bounds.Bottom,bounds.Width,22f);
    }

    private static (UiTextStyle TitleStyle,UiTextStyle BodyStyle,UiTextStyle CloseStyle) CreateStyles(
        UiRasterizer renderer,InterfaceLanguage language)
    {
        return (
            UiWindowChrome.CreateTitleStyle(renderer,language,false),
            renderer.CreateTextStyle(language.Locale,ContentInset,TextAlignment.Leading,
                language.ReadingDirection,ParagraphAlignment.Near,FontWeight.Normal),
            renderer.CreateTextStyle(language.Locale,ContentInset,TextAlignment.Center,
                language.ReadingDirection,ParagraphAlignment.Center,FontWeight.Normal));
    }

    /// <summary>
    /// Start and Length are character offsets into the combined page text.
    /// </summary>
    private readonly record struct ButtonRange(int Start,int Length,int ButtonId);

    public void Dispose()
    {
        CancelInteraction();
        _layout?.Dispose();
        _closeStyle.Dispose();
        _bodyStyle.Dispose();
        _titleStyle.Dispose();
        _cache.Dispose();
    }
}
