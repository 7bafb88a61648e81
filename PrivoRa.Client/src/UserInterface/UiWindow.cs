/*
 * Implements a floating panel that sits inside a viewport and can be dragged, resized from its
 * edges, closed with an optional close button, and restored from or saved to a layout that stores
 * position as fractions. Size and position are set at construction but resolved only on the first
 * ArrangeWindow call, because only then is the viewport known. A subclass forwards mouse events to
 * the Begin, Move and End pairs for the window and for the close button. When a drag or resize
 * changes the bounds, the new layout goes out through LayoutChanged. Until the user moves the
 * window, or a layout is applied, ArrangeWindow keeps re-anchoring it to its default anchor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared;
namespace PrivoRa.Client.UserInterface;internal readonly record struct UiWindowLayout(float HorizontalPosition,float VerticalPosition,float Width,float Height);
internal abstract class UiWindow{
/// <summary>
/// Width in pixels of the band inside each edge where a press starts a resize instead of a drag.
/// </summary>
private const float ResizeBorder=8f;
private SizeF _defaultSize;
private readonly SizeF _minimumSize;
private SizeF _maximumSize;
private readonly float _titleHeight;
private readonly UiWindowAnchor _defaultAnchor;
private readonly float _defaultMargin;
private readonly SizeF _closeButtonSize;
private readonly float _closeButtonInset;
private readonly float? _closeButtonTop;
private readonly UiButton<UiWindow.UiWindowAction> _closeButton;
/// <summary>
/// Saved layout held until the first ArrangeWindow call, which needs the viewport to turn its
/// fractions into a position.
/// </summary>
private UiWindowLayout? _initialLayout;
private UiViewport _viewport;
private PointF _position;
private SizeF _size;
/// <summary>
/// Pointer and bounds captured when a drag or resize begins; every move is measured from these, not
/// from the previous move.
/// </summary>
private PointF _interactionOrigin;
private RectangleF _interactionBounds;
private bool _interactionStartedAtDefault;
private bool _arranged;
/// <summary>
/// While true, ArrangeWindow recomputes size and anchor position from the defaults instead of
/// keeping a relative position.
/// </summary>
private bool _usingDefaultLayout;
private UiResizeEdges _resizeEdges;
/// <summary>
/// Position is left unset here; only the size is resolved, clamped to the minimum and maximum. The
/// close button exists only when closable is true, so the members that dereference it with the !
/// operator need a closable window.
/// </summary>
protected UiWindow(float width,float height,float titleHeight,float minimumWidth,float minimumHeight,float maximumWidth,float maximumHeight,UiWindowLayout? layout,UiWindowAnchor defaultAnchor=UiWindowAnchor.TopRight,float defaultMargin=0f,bool resizable=true,bool draggable=true,bool closable=false,bool initiallyOpen=true,float closeButtonWidth=24f,float closeButtonHeight=24f,float closeButtonInset=5f,float? closeButtonTop=null){_defaultSize=new(width,height);_minimumSize=new(minimumWidth,minimumHeight);_maximumSize=new(maximumWidth,maximumHeight);_titleHeight=titleHeight;_defaultAnchor=defaultAnchor;_defaultMargin=defaultMargin;IsResizable=resizable;IsDraggable=draggable;IsClosable=closable;IsOpen=initiallyOpen;_closeButtonSize=new(closeButtonWidth,closeButtonHeight);_closeButtonInset=closeButtonInset;_closeButtonTop=closeButtonTop;_closeButton=closable?new(closeButtonWidth,closeButtonHeight,"×",UiWindowAction.Close):null;_initialLayout=layout;_size=layout is null?_defaultSize:ClampSize(new(layout.Value.Width,layout.Value.Height));_usingDefaultLayout=layout is null;
}
/// <summary>
/// The dialog form: no saved layout, centred, fixed in size, with a close button, and closed until
/// the window opens itself. Without a stated maximum the size has no upper limit.
/// </summary>
protected UiWindow(float width,float height,float titleHeight,float minimumWidth,float minimumHeight,float maximumWidth=float.MaxValue,float maximumHeight=float.MaxValue,UiWindowAnchor defaultAnchor=UiWindowAnchor.Center,float closeButtonInset=5f):this(width,height,titleHeight,minimumWidth,minimumHeight,maximumWidth,maximumHeight,null,defaultAnchor,0f,false,true,true,false,24f,24f,closeButtonInset,null){}
public event Action<UiWindowLayout>? LayoutChanged;
public bool IsClosable{get;}public bool IsDraggable{get;}public bool IsDragging{get;private set;}public bool IsResizable{get;}public bool IsOpen{get;private set;}public virtual bool IsInteracting=>IsOpen&&(IsWindowInteracting||IsCloseButtonInteracting);public RectangleF Bounds=>new(_position,_size);public RectangleF TitleBounds=>UiWindowChrome.GetTitleBounds(Bounds,_titleHeight);
public bool Contains(PointF point)=>IsOpen&&Bounds.Contains(point);
public void Toggle(){if(IsOpen)Close();else OpenWindow();}
/// <summary>
/// Cancels any drag, resize or button press first, so a closed window is never left
/// mid-interaction. OnClosed runs only on an actual open-to-closed change.
/// </summary>
public void Close(){if(!IsOpen)return;IsOpen=false;CancelWindowInteraction();CancelCloseButtonInteraction();OnClosed();}
protected UiViewport WindowViewport=>_viewport;
protected void OpenWindow(){if(IsOpen)return;IsOpen=true;}
protected virtual void OnClosed(){}
protected void DrawWindowChrome(UiRasterizer renderer,InterfacePalette palette)=>UiWindowChrome.Draw(renderer,Bounds,_titleHeight,palette);
protected RectangleF GetWindowContentBounds(float inset=0f)=>UiWindowChrome.GetContentBounds(Bounds,_titleHeight,inset);
protected bool IsCloseButtonInteracting=>_closeButton?.IsPressed==true;
protected UiFocusableNode? CloseButtonNode=>_closeButton;
/// <summary>
/// Returns the given action unchanged so a caller can activate the button and report the action in
/// one expression.
/// </summary>
protected TAction ActivateCloseButton<TAction>(TAction action) where TAction:struct,Enum{_closeButton!.Activate();return action;}
/// <summary>
/// Arranges the button first so its bounds follow the window's current position and flow direction
/// before the hit test. Only the left button starts a press.
/// </summary>
protected bool BeginCloseButtonInteraction(MouseButtons button,PointF point,UiFlowDirection flowDirection){if(button!=MouseButtons.Left||_closeButton is null)return false;ArrangeCloseButton(flowDirection);if(!_closeButton.Contains(point))return false;_closeButton.IsHovered=true;_closeButton.IsPressed=true;return true;}
protected bool MoveCloseButtonInteraction(PointF point,UiFlowDirection flowDirection){if(_closeButton is null)return false;ArrangeCloseButton(flowDirection);var hovered=_closeButton.Contains(point);if(_closeButton.IsHovered==hovered)return false;_closeButton.IsHovered=hovered;return true;}
/// <summary>
/// Activates only if the pointer is still over the button on release. The return value says whether
/// activation happened.
/// </summary>
protected bool EndCloseButtonInteraction(MouseButtons button){if(button!=MouseButtons.Left||_closeButton?.IsPressed!=true)return false;var hovered=_closeButton.IsHovered;_closeButton.IsPressed=false;if(hovered)_closeButton.Activate();return hovered;}
protected bool CancelCloseButtonInteraction(){if(_closeButton is null)return false;var changed=_closeButton.IsHovered||_closeButton.IsPressed;_closeButton.IsHovered=false;_closeButton.IsPressed=false;return changed;}
protected void DrawCloseButton(UiRasterizer renderer,UiFlowDirection flowDirection,UiTextStyle style,InterfacePalette palette,bool insetFrame=false){var button=_closeButton!;ArrangeCloseButton(flowDirection);if(insetFrame)UiWindowChrome.DrawInsetCloseButton(renderer,button.Bounds,style,palette,button.IsHovered||button.IsFocused,button.IsPressed);else button.Draw(renderer,style,palette);}
protected void ArrangeCloseButton(UiFlowDirection flowDirection)=>_closeButton!.Arrange(UiWindowChrome.GetCloseBounds(Bounds,_titleHeight,flowDirection,_closeButtonSize,_closeButtonInset,_closeButtonTop),flowDirection);
protected bool IsWindowInteracting=>IsDragging||_resizeEdges!=UiResizeEdges.None;
/// <summary>
/// The first call places the window from the saved layout or the default anchor. During a drag or
/// resize it only re-clamps. Otherwise the layout is read against the old viewport before the new
/// one is stored, so the window keeps its relative place. For example, X at 0.5 of the free width
/// stays at 0.5 after the viewport grows.
/// </summary>
protected void ArrangeWindow(UiViewport viewport){if(!_arranged){_viewport=viewport;ApplyInitialLayout();_arranged=true;return;}if(IsWindowInteracting){_viewport=viewport;_position=ClampPosition(_position,_size);return;}if(_usingDefaultLayout){_viewport=viewport;_size=_defaultSize;_position=GetDefaultPosition();return;}var layout=GetLayout();_viewport=viewport;_position=GetPosition(layout);
}
/// <summary>
/// A null layout returns to the default size and anchor. The position is recomputed only once the
/// window has a viewport.
/// </summary>
public void ApplyLayout(UiWindowLayout? layout){_initialLayout=null;_usingDefaultLayout=layout is null;if(layout is null){_size=_defaultSize;if(_arranged)_position=GetDefaultPosition();return;}
if(layout is not{} savedLayout)return;_size=ClampSize(new(savedLayout.Width,savedLayout.Height));if(_arranged)_position=GetPosition(savedLayout);
}
protected bool BeginWindowInteraction(PointF point)=>BeginWindowInteraction(point,TitleBounds);
/// <summary>
/// A resize edge wins over dragging unless preferDragging is set and the point lies inside
/// dragBounds. Outside both the press is ignored and false is returned.
/// </summary>
protected bool BeginWindowInteraction(PointF point,RectangleF dragBounds,bool preferDragging=false){
var draggable=IsDraggable&&dragBounds.Contains(point);
var resizeEdges=preferDragging&&draggable?UiResizeEdges.None:GetResizeEdges(point);
if(resizeEdges==UiResizeEdges.None&&!draggable)return false;
_interactionOrigin=point;
_interactionBounds=Bounds;
// The default-layout flag is cleared so ArrangeWindow does not snap the window back to its anchor
// mid-drag. The old value is kept so a move that ends with no change can restore it.
_interactionStartedAtDefault=_usingDefaultLayout;
_usingDefaultLayout=false;
_resizeEdges=resizeEdges;
IsDragging=resizeEdges==UiResizeEdges.None;
return true;
}
/// <summary>
/// The offset is always taken from the starting pointer and starting bounds. Dragging re-clamps so
/// the window stays within the viewport.
/// </summary>
protected void MoveWindowInteraction(PointF point){if(!IsWindowInteracting)return;var deltaX=point.X-_interactionOrigin.X;var deltaY=point.Y-_interactionOrigin.Y;if(IsDragging){_position=ClampPosition(new(_interactionBounds.Left+deltaX,_interactionBounds.Top+deltaY),_size);return;}Resize(deltaX,deltaY);
}
/// <summary>
/// When the bounds end exactly as they began, no event is raised and the window goes back to
/// default tracking if it had it. CancelWindowInteraction shares this path, so cancelling after a
/// real move still raises LayoutChanged.
/// </summary>
protected bool EndWindowInteraction(){if(!IsWindowInteracting)return false;IsDragging=false;_resizeEdges=UiResizeEdges.None;if(Bounds==_interactionBounds){_usingDefaultLayout=_interactionStartedAtDefault;return true;}NotifyLayoutChanged();return true;}
protected void CancelWindowInteraction()=>EndWindowInteraction();
/// <summary>
/// Sets a new default size, discards any user-chosen size, and re-anchors the window. Nothing
/// happens when the size is unchanged.
/// </summary>
protected void SetWindowSize(float width,float height){var size=new SizeF(width,height);if(_defaultSize==size)return;_defaultSize=size;_size=_defaultSize;if(_arranged)_position=ClampPosition(GetDefaultPosition(),_size);
}
/// <summary>
/// Unlike SetWindowSize, a window the user has placed keeps its position, only clamped, and is
/// re-anchored only while it follows the default layout.
/// </summary>
protected void SetWindowSizePreservingPosition(float width,float height){var size=new SizeF(width,height);if(_defaultSize==size)return;_defaultSize=size;_size=_defaultSize;
if(!_arranged)return;_position=_usingDefaultLayout?GetDefaultPosition():ClampPosition(_position,_size);
}
protected void NotifyLayoutChanged()=>LayoutChanged?.Invoke(CaptureLayout());
/// <summary>
/// The maximum is raised to at least the minimum, because Math.Clamp throws when its minimum
/// exceeds its maximum.
/// </summary>
protected void SetMaximumWindowSize(float width,float height){_maximumSize=new(Math.Max(width,_minimumSize.Width),Math.Max(height,_minimumSize.Height));_size=ClampSize(_size);if(_arranged)_position=ClampPosition(_position,_size);
}
/// <summary>
/// Marks the window as arranged, so a pending saved layout is dropped and the first ArrangeWindow
/// will not overwrite this explicit position.
/// </summary>
protected void PlaceWindow(UiViewport viewport,PointF position){_initialLayout=null;_viewport=viewport;_arranged=true;_usingDefaultLayout=false;_position=ClampPosition(position,_size);}
/// <summary>
/// During a resize the cursor uses the locked edges, so it keeps its shape even when the pointer
/// leaves the border band.
/// </summary>
protected Cursor GetWindowCursor(PointF point){var resizeEdges=_resizeEdges==UiResizeEdges.None?GetResizeEdges(point):_resizeEdges;if(resizeEdges==(UiResizeEdges.Left|UiResizeEdges.Top)||resizeEdges==(UiResizeEdges.Right|UiResizeEdges.Bottom))return Cursors.SizeNWSE;if(resizeEdges==(UiResizeEdges.Top|UiResizeEdges.Right)||resizeEdges==(UiResizeEdges.Left|UiResizeEdges.Bottom))return Cursors.SizeNESW;if((resizeEdges&(UiResizeEdges.Left|UiResizeEdges.Right))!=0)return Cursors.SizeWE;if((resizeEdges&(UiResizeEdges.Top|UiResizeEdges.Bottom))!=0)return Cursors.SizeNS;return Cursors.Default;}
private void ApplyInitialLayout(){if(_initialLayout is{} layout){_position=GetPosition(layout);_initialLayout=null;return;}_position=GetDefaultPosition();}
/// <summary>
/// Only the dragged edges move; the opposite edge stays fixed. For example, dragging the left edge
/// of bounds 100..400 with minimum width 150, maximum 500 and viewport left 0 by deltaX +200 clamps
/// left to 250, which leaves a width of 150. A move of -50 gives left 50 and width 350.
/// </summary>
private void Resize(float deltaX,float deltaY){var left=_interactionBounds.Left;var top=_interactionBounds.Top;var right=_interactionBounds.Right;var bottom=_interactionBounds.Bottom;if((_resizeEdges&UiResizeEdges.Left)!=0)left=Math.Clamp(_interactionBounds.Left+deltaX,Math.Max(_viewport.Bounds.Left,right-_maximumSize.Width),right-_minimumSize.Width);else if((_resizeEdges&UiResizeEdges.Right)!=0)right=Math.Clamp(_interactionBounds.Right+deltaX,left+_minimumSize.Width,Math.Min(_viewport.Bounds.Right,left+_maximumSize.Width));if((_resizeEdges&UiResizeEdges.Top)!=0)top=Math.Clamp(_interactionBounds.Top+deltaY,Math.Max(_viewport.Bounds.Top,bottom-_maximumSize.Height),bottom-_minimumSize.Height);else if((_resizeEdges&UiResizeEdges.Bottom)!=0)bottom=Math.Clamp(_interactionBounds.Bottom+deltaY,top+_minimumSize.Height,Math.Min(_viewport.Bounds.Bottom,top+_maximumSize.Height));_position=new(left,top);_size=new(right-left,bottom-top);}
private UiResizeEdges GetResizeEdges(PointF point){if(!IsResizable)return UiResizeEdges.None;
var bounds=Bounds;if(!bounds.Contains(point))return UiResizeEdges.None;
var edges=UiResizeEdges.None;
// Left is tested before right and top before bottom, so on a very narrow window the left or top
// edge wins. A point within 8 pixels of both the left and top edges gives a diagonal corner.
if(point.X-bounds.Left<=ResizeBorder)edges|=UiResizeEdges.Left;else if(bounds.Right-point.X<=ResizeBorder)edges|=UiResizeEdges.Right;
if(point.Y-bounds.Top<=ResizeBorder)edges|=UiResizeEdges.Top;else if(bounds.Bottom-point.Y<=ResizeBorder)edges|=UiResizeEdges.Bottom;
return edges;}
protected virtual UiWindowLayout CaptureLayout()=>GetLayout();
/// <summary>
/// Position is stored as a fraction of the free space. For example, viewport left 0, width 1000,
/// window width 200 and X 400 give 400/800 = 0.5. When the window fills the axis, the fraction is
/// 0.
/// </summary>
private UiWindowLayout GetLayout(){var availableWidth=_viewport.Bounds.Width-_size.Width;var availableHeight=_viewport.Bounds.Height-_size.Height;return new(availableWidth>0f?(_position.X-_viewport.Bounds.Left)/availableWidth:0f,availableHeight>0f?(_position.Y-_viewport.Bounds.Top)/availableHeight:0f,_size.Width,_size.Height);}
/// <summary>
/// Also assigns the clamped size to _size as a side effect. Fraction 0.5 with viewport width 1200
/// and window width 200 gives X = 0 + 1000 × 0.5 = 500.
/// </summary>
private PointF GetPosition(UiWindowLayout layout){_size=ClampSize(new(layout.Width,layout.Height));var horizontalRange=Math.Max(0f,_viewport.Bounds.Width-_size.Width);var verticalRange=Math.Max(0f,_viewport.Bounds.Height-_size.Height);return new(_viewport.Bounds.Left+(horizontalRange*layout.HorizontalPosition),_viewport.Bounds.Top+(verticalRange*layout.VerticalPosition));}
/// <summary>
/// The margin applies on the pinned sides only, and centred axes ignore it. The result is clamped,
/// and an unknown anchor throws.
/// </summary>
private PointF GetDefaultPosition()
=> ClampPosition(_defaultAnchor switch{UiWindowAnchor.TopLeft=>new(_viewport.Bounds.Left+_defaultMargin,_viewport.Bounds.Top+_defaultMargin),UiWindowAnchor.TopCenter=>new(_viewport.Bounds.Left+((_viewport.Bounds.Width-_size.Width)/2f),_viewport.Bounds.Top+_defaultMargin),UiWindowAnchor.TopRight=>new(_viewport.Bounds.Right-_size.Width-_defaultMargin,_viewport.Bounds.Top+_defaultMargin),UiWindowAnchor.BottomLeft=>new(_viewport.Bounds.Left+_defaultMargin,_viewport.Bounds.Bottom-_size.Height-_defaultMargin),UiWindowAnchor.BottomRight=>new(_viewport.Bounds.Right-_size.Width-_defaultMargin,_viewport.Bounds.Bottom-_size.Height-_defaultMargin),UiWindowAnchor.BottomCenter=>new(_viewport.Bounds.Left+((_viewport.Bounds.Width-_size.Width)/2f),_viewport.Bounds.Bottom-_size.Height-_defaultMargin),UiWindowAnchor.Center=>new(_viewport.Bounds.Left+((_viewport.Bounds.Width-_size.Width)/2f),_viewport.Bounds.Top+((_viewport.Bounds.Height-_size.Height)/2f)),_=>throw new ArgumentOutOfRangeException(),},_size);
/// <summary>
/// When the window is larger than the viewport, Math.Max pins it at the left or top edge. For
/// example, a viewport 0..800 with width 1000 gives X = 0.
/// </summary>
private PointF ClampPosition(PointF position,SizeF size)=> new(Math.Clamp(position.X,_viewport.Bounds.Left,Math.Max(_viewport.Bounds.Left,_viewport.Bounds.Right-size.Width)),Math.Clamp(position.Y,_viewport.Bounds.Top,Math.Max(_viewport.Bounds.Top,_viewport.Bounds.Bottom-size.Height)));
/// <summary>
/// Requires each minimum to be no greater than its maximum, since Math.Clamp throws otherwise.
/// </summary>
private SizeF ClampSize(SizeF size)=>new(Math.Clamp(size.Width,_minimumSize.Width,_maximumSize.Width),Math.Clamp(size.Height,_minimumSize.Height,_maximumSize.Height));
private enum UiWindowAction{Close}
}
