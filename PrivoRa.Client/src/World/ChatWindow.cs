/*
 * Runs the in-game chat panel. It keeps up to 500 received messages in order, filters them through
 * the selected tab and builds rows from the newest message upwards, skipping `_scrollOffset` of
 * the newest visible ones. Typed text is split into channel, recipient and body by its prefix
 * before it is handed back for sending. The window's `Bounds` drive every hit rectangle, so
 * `ArrangeControls` runs before drawing or hit testing. Everything draws into the cached texture
 * `_cache`, so each state change must call `_cache.Invalidate()` to show up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.Shared.Networking;
using Vortice.Direct2D1;
using Vortice.Mathematics;
namespace PrivoRa.Client.World;
/// <summary>
/// A floating window anchored bottom-left that can be resized between the size limits below; it
/// owns its text styles, caches and input box and releases them in `Dispose`.
/// </summary>
internal sealed class ChatWindow:GameFloatingWindow,IDisposable
{
    /// <summary>
    /// Clamp limits handed to the base window for resizing.
    /// </summary>
    internal const float MinimumWindowWidth=320f,MaximumWindowWidth=850f;
    internal const float MinimumWindowHeight=170f,MaximumWindowHeight=540f;
    /// <summary>
    /// `DragWidth` reserves a strip at the left of the tabs and message panel for the drag handle;
    /// `InputBarHeight` is the strip along the bottom.
    /// </summary>
    private const float WindowWidth=430f,WindowHeight=270f,WindowMargin=10f,DragWidth=14f,TabWidth=94f,InputBarHeight=34f;
    private const float InputGap=6f,ModeWidth=94f,PanelPadding=8f,RowGap=3f;
    /// <summary>
    /// When a 501st message arrives, the oldest one is removed.
    /// </summary>
    private const int MaximumHistory=500;
    private const int MaximumInputElements=142;
    /// <summary>
    /// A non-null `Colour` replaces the colour that would come from the message type.
    /// </summary>
    private readonly record struct ReceivedChat(ChatReceivedMessage Message,DateTimeOffset ReceivedAt,Color4? Colour);
    /// <summary>
    /// `Layout` belongs to whoever enumerates the row, and that code must dispose it.
    /// </summary>
    private readonly record struct ChatMessageRow(ChatReceivedMessage Message,DateTimeOffset ReceivedAt,UiTextLayout Layout,RectangleF Bounds,Color4? Colour);
    /// <summary>
    /// Holds the bounds from pointer-down so that pointer-up can check the release point against
    /// the same row.
    /// </summary>
    private readonly record struct WhisperRow(string Recipient,RectangleF Bounds);
    /// <summary>
    /// The last hint string drawn; only a change to it invalidates `_timeHintCache`.
    /// </summary>
    private string? _timeHint;

    private static readonly Vortice.Mathematics.Color4 MapColour=new(1f,.82f,.3f,1f),WhisperColour=new(.4f,.76f,1f,1f),SystemColour=new(1f,.48f,.42f,1f);
    private static readonly Vortice.Mathematics.Color4 AnnouncementColour=new(1f,.68f,.24f,1f),GuildColour=new(.45f,.85f,.45f,1f),GroupColour=new(.55f,.9f,.85f,1f);
    private readonly UiRasterizer _renderer;
    private readonly TextEditor _editor=new();
    private readonly UiTextBox _input;
    private readonly UiTabControl<ChatFilterTab> _tabs;
    private readonly UiTextureCache _cache=new();
    /// <summary>
    /// A separate cache, so the hint can redraw without rebuilding the main window texture.
    /// </summary>
    private readonly UiTextureCache _timeHintCache=new();
    private readonly List<ReceivedChat> _history=[];
    /// <summary>
    /// Tabs that got a message they would show while another tab was selected; `UpdateTabText`
    /// marks them with a bullet.
    /// </summary>
    private readonly HashSet<ChatFilterTab> _unread=[];
    private UiTextStyle _tabStyle,_messageStyle,_inputStyle;
    private InterfaceLanguage _language;
    private RectangleF _modeBounds,_messageBounds,_messagePanelBounds,_inputBarBounds,_dragBounds;
    private ChatChannel _channel=ChatChannel.Local;
    private string _lastWhisper="";
    private WhisperRow? _pressedWhisperRow;
    private PointF _pointer;
    /// <summary>
    /// The number of newest visible messages hidden below the view; 0 keeps the newest message at
    /// the bottom.
    /// </summary>
    private int _scrollOffset;
    private bool _inGuild,_inGroup;

    public ChatWindow(UiRasterizer renderer,InterfaceLanguage language,UiWindowLayout? layout,UiTextInputScope textInput):base(WindowWidth,WindowHeight,0f,MinimumWindowWidth,MinimumWindowHeight,MaximumWindowWidth,MaximumWindowHeight,layout,UiWindowAnchor.BottomLeft,WindowMargin,true,true,false,true)
    {
        _renderer=renderer;
        _language=language;
        (_tabStyle,_messageStyle,_inputStyle)=CreateStyles(renderer,language);
        // The text box calls `_cache.Invalidate` itself whenever its content changes.
        _input=new(100f,30f,_editor,_inputStyle,false,textInput,MaximumInputElements,_cache.Invalidate);
        _tabs=new(100f,new UiTab<ChatFilterTab>(ChatFilterTab.All,"All"),new(ChatFilterTab.Chat,"Chat"),new(ChatFilterTab.System,"System"));
    }

    public bool HasTextInputFocus=>_input.IsFocused;
    public void SetInGuild(bool inGuild)
    {
        if(_inGuild==inGuild)return;
        _inGuild=inGuild;
        // Leaving the guild while the Guild channel is selected falls back to Local, so the next
        // message is not sent to a channel the player cannot use.
        if(!inGuild&&_channel==ChatChannel.Guild)_channel=ChatChannel.Local;
        _cache.Invalidate();
    }

    public void SetInGroup(bool inGroup)
    {
        if(_inGroup==inGroup)return;
        _inGroup=inGroup;
        if(!inGroup&&_channel==ChatChannel.Group)_channel=ChatChannel.Local;
        _cache.Invalidate();
    }
    public override bool IsInteracting=>base.IsInteracting;

    public override Cursor GetCursor(PointF point)
    {
        // Bounds may have moved since the last draw, so the rectangles are rebuilt before the hit
        // test.
        ArrangeControls();
        return _input.Contains(point)?Cursors.IBeam:base.GetCursor(point);
    }

    public void Receive(ChatReceivedMessage message,Color4? colour=null)
    {
        // Time-sync text is reformatted to local time before it is stored.
        if(message.Type==ChatMessageType.TimeSync)
            message=message with{Text=LocalTimeText.Format(message.Text)};
        // Visibility is judged against the tab that is selected now, before the message is added.
        bool visible=IsVisible(_tabs.Selected,message.Type);
        _history.Add(new ReceivedChat(message,DateTimeOffset.Now,colour));
        if(_history.Count>MaximumHistory)_history.RemoveAt(0);
        // Outgoing whispers are shown as "To {Sender}", so `Sender` names the other party in both
        // directions.
        if(message.Type is ChatMessageType.WhisperIncoming or ChatMessageType.WhisperOutgoing)_lastWhisper=message.Sender;
        if(!visible)
            foreach(ChatFilterTab tab in Enum.GetValues<ChatFilterTab>())
                if(tab!=_tabs.Selected&&IsVisible(tab,message.Type))_unread.Add(tab);
        UpdateTabText();
        // While scrolled up, the offset grows by one so the rows on screen stay put. For example,
        // offset 3 becomes 4 when a visible message arrives, capped at the visible count minus
        // one.
        if(_scrollOffset>0&visible)_scrollOffset=Math.Min(_scrollOffset+1,Math.Max(0,VisibleMessages().Count()-1));
        _cache.Invalidate();
    }

    public override void Draw(GraphicsDevice graphicsDevice,UiViewport viewport,InterfacePalette palette)
    {
        ArrangeWindow(viewport);ArrangeControls();
        // While the input has focus, the cache is rebuilt every frame so the edited text and caret
        // stay current.
        if(HasTextInputFocus)_cache.Invalidate();
        RectangleF drawBounds=Bounds;
        graphicsDevice.DrawUiCache(_cache,drawBounds,viewport.Scale.Factor,renderer=>DrawContent(renderer,palette));
        // The hint is drawn after the cached content, outside it, so it sits on top.
        DrawTimeHint(graphicsDevice,viewport,palette);
    }

    private void DrawTimeHint(GraphicsDevice graphicsDevice,UiViewport viewport,InterfacePalette palette)
    {
        // No hint while the pointer is outside the messages or the window is being dragged or
        // resized.
        if(!_messageBounds.Contains(_pointer)||IsInteracting)return;
        DateTimeOffset? ReceivedAt=null;
        foreach(ChatMessageRow row in MessageRows(_renderer))
        {
            using(row.Layout)
            {
                // Each row's layout is disposed by the `using`. The `break` stops the lazy
                // enumeration, so no layouts are built for rows above the one found.
                if(!row.Bounds.Contains(_pointer))continue;
                ReceivedAt=row.ReceivedAt;break;
            }
        }
        if(ReceivedAt is not DateTimeOffset exactReceivedAt)return;
        // Invariant culture keeps the full timestamp and UTC offset in the same format whatever
        // the interface language.
        string hint=exactReceivedAt.ToString("yyyy-MM-dd HH:mm:ss zzz",System.Globalization.CultureInfo.InvariantCulture);
        if(_timeHint!=hint){_timeHint=hint;_timeHintCache.Invalidate();}
        const float width=270f,height=28f,left=8f;
        // The hint's left edge is at the pointer and its box sits 36 px above it, clamped inside
        // the window. The minimum window size of 320x170 exceeds 270x28, so both clamp ranges stay
        // valid.
        RectangleF bounds=new(Math.Clamp(_pointer.X,Bounds.Left,Bounds.Right-width),Math.Clamp(_pointer.Y-height-left,Bounds.Top,Bounds.Bottom-height),width,height);
        graphicsDevice.DrawUiCache(_timeHintCache,bounds,viewport.Scale.Factor,renderer=>
        {
            renderer.FillRounded(bounds,5f,new(0f,0f,0f,.9f));
            renderer.OutlineRounded(bounds,5f,palette.FieldBorder);
            renderer.Text(hint,bounds,_tabStyle,palette.Text);
        });
    }

    public void OpenInput(char? shortcut=null)
    {
        // A shortcut forces its channel and prefix. Otherwise a prefix is filled in only when the
        // editor is empty, so a draft survives reopening. The prefixes are the same ones
        // `TrySubmit` parses.
        if(shortcut is '!'){_channel=ChatChannel.Shout;_editor.SetText("!");}
        else if(shortcut is '/'){_channel=ChatChannel.Whisper;_editor.SetText(_lastWhisper.Length==0?"/":"/"+_lastWhisper+" ");}
        else if(_editor.Text.Length==0)_editor.SetText(_channel switch{ChatChannel.Local=>"",ChatChannel.Shout=>"!",ChatChannel.Whisper=>_lastWhisper.Length==0?"/":"/"+_lastWhisper+" ",ChatChannel.Guild=>"!~",ChatChannel.Group=>"!!",ChatChannel.Announcement=>"!@",_=>throw new ArgumentOutOfRangeException()});
        _input.SetFocused(true);
        _cache.Invalidate();
    }

    public void BeginWhisper(string name)
    {
        // Remembers the name so later `/` shortcuts and unprefixed whisper-channel sends target
        // it.
        _lastWhisper=name;
        _channel=ChatChannel.Whisper;
        _editor.SetText("/"+name+" ");
        _input.SetFocused(true);
        _cache.Invalidate();
    }

    /// <summary>
    /// Unlike `DefocusInput`, this discards the draft.
    /// </summary>
    public void CancelInput(){_input.SetFocused(false);_editor.SetText("");_cache.Invalidate();}

    public void DefocusInput()
    {
        _input.SetFocused(false);
        _cache.Invalidate();
    }

    public bool TrySubmit(out ChatSendMessage message)
    {
        // Empty or whitespace-only input just closes the input and sends nothing.
        message=default;string text=_editor.Text.Trim();
        if(text.Length==0){CancelInput();return false;}
        ChatChannel channel=_channel;string recipient="";string body=text;
        // `/` is checked first. The two-character `!` prefixes must come before the single `!`, or
        // "!!hi" would parse as a Shout with body "!hi" instead of a Group message with body "hi".
        if(text[0]=='/')
        {
            string command=text[1..];int split=command.IndexOf(' ');
            // Trimming removes trailing spaces, so "/Bob" and "/Bob " both have no space after the
            // name and are rejected, as is "/ hi".
            if(split<=0)
            {Receive(new(0,ChatMessageType.System,"","Whisper format: /Name message"));return false;}
            channel=ChatChannel.Whisper;recipient=command[..split].Trim();body=command[(split+1)..].Trim();_lastWhisper=recipient;
        }
        else if(text.StartsWith("!~",StringComparison.Ordinal)){channel=ChatChannel.Guild;body=text[2..].Trim();}
        else if(text.StartsWith("!!",StringComparison.Ordinal)){channel=ChatChannel.Group;body=text[2..].Trim();}
        else if(text.StartsWith("!@",StringComparison.Ordinal)){channel=ChatChannel.Announcement;body=text[2..].Trim();}
        else if(text[0]=='!'){channel=ChatChannel.Shout;body=text[1..].Trim();}
        else if(channel==ChatChannel.Whisper)recipient=_lastWhisper;
        if(!IsValidMessageText(body))
        {
            // The error is added only to the local history as a System message, and the draft is
            // kept for editing.
            Receive(new(0,ChatMessageType.System,"",$"Chat must contain 1 to {120} visible characters."));
            return false;
        }
        // The parsed channel becomes the current mode, so the next `OpenInput` prefills its
        // prefix.
        message=new(channel,recipient,body);_channel=channel;CancelInput();return true;
    }

    public bool Scroll(PointF point,int delta)
    {
        // Returns false outside the message area so the caller can route the wheel elsewhere.
        if(!_messageBounds.Contains(point))return false;
        // Moves one step per event whatever the size of `delta`. The maximum is the visible count
        // minus one, so the oldest message can still sit at the bottom.
        int maximum=Math.Max(0,VisibleMessages().Count()-1);_scrollOffset=Math.Clamp(_scrollOffset+Math.Sign(delta),0,maximum);
        _cache.Invalidate();return true;
    }

    public void SetLanguage(UiRasterizer renderer,InterfaceLanguage language)
    {
        (UiTextStyle tab,UiTextStyle message,UiTextStyle input)=CreateStyles(renderer,language);
        UiTextStyle oldTab=_tabStyle,oldMessage=_messageStyle,oldInput=_inputStyle;
        _language=language;_tabStyle=tab;_messageStyle=message;_inputStyle=input;
        _input.SetTextStyle(input);oldInput.Dispose();oldMessage.Dispose();oldTab.Dispose();_cache.Invalidate();
        _timeHintCache.Invalidate();
    }

    public void Dispose()
    {
        // Ends any drag or pending whisper press before the owned resources are released.
        CancelInteraction();
        _input.Dispose();
        _inputStyle.Dispose();_messageStyle.Dispose();_tabStyle.Dispose();
        _cache.Dispose();_timeHintCache.Dispose();
    }

    /// <summary>
    /// Everything is laid out from `Bounds`. For a 430x270 window with top 0, the input bar starts
    /// at y=236 and the drag handle is 224 px tall (236-6-6). The tabs are at most 282 wide, and
    /// the mode button fills the left of the bar with the input box to its right. The message panel
    /// sits between the tabs and 6 px above the bar, with the messages inset 8 px inside it.
    /// </summary>
    private void ArrangeControls()
    {
        RectangleF b=Bounds;float inputY=b.Bottom-InputBarHeight;
        _inputBarBounds=new(b.Left,inputY,b.Width,InputBarHeight);
        _dragBounds=new(b.Left+3f,b.Top+3f,8f,Math.Max(0f,inputY-b.Top-6f-6f));
        _tabs.Arrange(new(b.Left+DragWidth,b.Top,Math.Min(282f,b.Width-DragWidth),_tabs.DesiredSize.Height),_language.FlowDirection);
        _modeBounds=new(b.Left+6f,inputY+2f,ModeWidth,30f);
        RectangleF inputBounds=new(_modeBounds.Right+6f,inputY+2f,b.Right-_modeBounds.Right-12f,30f);
        _input.Arrange(inputBounds,_language.FlowDirection);
        _messagePanelBounds=new(b.Left+DragWidth,_tabs.DesiredSize.Height+b.Top,b.Width-DragWidth,inputY-6f-(_tabs.DesiredSize.Height+b.Top));
        _messageBounds=new(_messagePanelBounds.Left+PanelPadding,_messagePanelBounds.Top+PanelPadding,_messagePanelBounds.Width-PanelPadding*2,_messagePanelBounds.Height-PanelPadding*2);
    }

    protected override void OnLeftPointerDown(PointF point)
    {
        // Input is routed in priority order: tabs, mode button, input box, whisper row, then
        // window drag or resize.
        ArrangeControls();_pointer=point;_pressedWhisperRow=null;
        // Switching tabs clears that tab's marker and resets the scroll, because the offset counts
        // messages in a differently filtered list.
        if(_tabs.Contains(point)){_tabs.Select(point);_unread.Remove(_tabs.Selected);UpdateTabText();_scrollOffset=0;_input.SetFocused(false);_cache.Invalidate();}
        else if(_modeBounds.Contains(point))
        {
            // Cycles Local→Shout→Announcement, then to Group, Guild or Whisper depending on
            // membership, and finally back to Local. The editor is cleared first so `OpenInput`
            // prefills the new channel's prefix.
            _channel=_channel switch{ChatChannel.Local=>ChatChannel.Shout,ChatChannel.Shout=>ChatChannel.Announcement,ChatChannel.Announcement=>_inGroup?ChatChannel.Group:_inGuild?ChatChannel.Guild:ChatChannel.Whisper,ChatChannel.Group=>_inGuild?ChatChannel.Guild:ChatChannel.Whisper,ChatChannel.Guild=>ChatChannel.Whisper,ChatChannel.Whisper=>ChatChannel.Local,_=>throw new ArgumentOutOfRangeException()};
            _editor.SetText("");OpenInput();
        }
        else if(_input.Contains(point))_input.PointerDown(_renderer,point,ExtendPointerSelection);
        else if(GetWhisperRow(point) is{} whisperRow)_pressedWhisperRow=whisperRow;
        else{_input.SetFocused(false);BeginWindowInteraction(point,_dragBounds,true);_cache.Invalidate();}
    }

    protected override void OnPointerMove(PointF point)
    {
        _pointer=point;
        if(_tabs.PointerMove(point))_cache.Invalidate();
    }

    protected override void OnLeftPointerUp()
    {
        WhisperRow? pressed=_pressedWhisperRow;_pressedWhisperRow=null;
        // The whisper starts only if the release lands inside the same row bounds recorded at the
        // press, so dragging off the row cancels it.
        if(pressed is WhisperRow row&&_messageBounds.Contains(_pointer)&&row.Bounds.Contains(_pointer))
            BeginWhisper(row.Recipient);
    }

    protected override void OnCancelInteraction()
    {
        _pressedWhisperRow=null;
        base.OnCancelInteraction();
    }

    /// <summary>
    /// Drawing order sets the stacking: panel, input bar, handle, tabs, mode button, input,
    /// messages, and the caret last on top.
    /// </summary>
    private void DrawContent(UiRasterizer renderer,InterfacePalette palette)
    {
        InterfacePalette chromePalette=CreateOverlayPalette(palette);
        Vortice.Mathematics.Color4 viewBorder=WithAlpha(palette.Border,.28f);
        renderer.Fill(_messagePanelBounds,new(.018f,.014f,.010f,.40f));
        renderer.Outline(_messagePanelBounds,viewBorder);
        UiWindowChrome.DrawCompactSurface(renderer,_inputBarBounds,chromePalette with{Panel=new(.018f,.014f,.010f,.58f),Border=viewBorder});
        DrawDragHandle(renderer,palette);
        _tabs.Draw(renderer,_tabStyle,palette);
        UiWindowChrome.DrawButtonSurface(renderer,_modeBounds,chromePalette,true);renderer.Text(GetChannelText(),_modeBounds,_tabStyle,palette.Text);
        _input.Draw(renderer,chromePalette);
        DrawMessages(renderer,palette);
        if(_input.TryGetCaret(out RectangleF caret))renderer.Fill(caret,palette.Text);
    }

    private void DrawDragHandle(UiRasterizer renderer,InterfacePalette palette)
    {
        renderer.Fill(_dragBounds,WithAlpha(palette.Field,.68f));
        renderer.Outline(_dragBounds,WithAlpha(palette.Border,.72f));
        // Five 4x2 dots spaced 6 px apart, centred on the handle.
        float centreX=_dragBounds.Left+_dragBounds.Width/2f;float centreY=_dragBounds.Top+_dragBounds.Height/2f;
        for(int dot=-2;dot<=2;dot++)
            renderer.FillRounded(new(centreX-2f,centreY+dot*6f-1f,4f,2f),1f,WithAlpha(palette.Text,.82f));
    }

    /// <summary>
    /// Reuses the palette with reduced alpha so the chrome stays translucent over the game.
    /// </summary>
    private static InterfacePalette CreateOverlayPalette(InterfacePalette palette)=>new(
        WithAlpha(palette.Panel,.40f),WithAlpha(palette.Border,.72f),new(.008f,.007f,.006f,.58f),
        WithAlpha(palette.Border,.30f),WithAlpha(palette.Button,.64f),
        WithAlpha(palette.ButtonBorder,.48f),palette.Text,palette.MutedText);

    private static Vortice.Mathematics.Color4 WithAlpha(Vortice.Mathematics.Color4 colour,float alpha)=>new(
        colour.R,colour.G,colour.B,alpha);

    private void DrawMessages(UiRasterizer renderer,InterfacePalette palette)
    {
        // The clip cuts off the topmost row, which may extend above the message area.
        renderer.PushClip(_messageBounds);
        foreach(var row in MessageRows(renderer))
        using(row.Layout)
        {
            renderer.Text(row.Layout,row.Bounds.Location,row.Colour??GetColour(row.Message.Type,palette));
        }
        renderer.PopClip();
    }

    private WhisperRow? GetWhisperRow(PointF point)
    {
        if(!_messageBounds.Contains(point))return null;
        foreach(ChatMessageRow row in MessageRows(_renderer))
        using(row.Layout)
        {
            if(!row.Bounds.Contains(point))continue;
            // Only the first row containing the point counts; System and Announcement rows give no
            // whisper target.
            return GetWhisperRecipient(row.Message) is{} recipient?new WhisperRow(recipient,row.Bounds):null;
        }
        return null;
    }

    /// <summary>
    /// A lazy iterator that walks from newest to oldest and stacks rows upward from the bottom of
    /// the message area. It stops once a row's bottom reaches the top, so the last row can be
    /// partly hidden. Each row is at least 18 px tall with a 3 px gap, so with a bottom of 220 an
    /// 18 px row spans 202–220 and the next row ends at 199.
    /// </summary>
    private IEnumerable<ChatMessageRow> MessageRows(UiRasterizer renderer)
    {
        ReceivedChat[] messages=VisibleMessages().ToArray();
        int index=messages.Length-1-_scrollOffset;float bottom=_messageBounds.Bottom;
        while(index>=0&&bottom>_messageBounds.Top)
        {
            ReceivedChat received=messages[index--];ChatReceivedMessage message=received.Message;
            // The layout takes the message area's width, so long text wraps onto more lines and
            // makes the row taller.
            UiTextLayout layout=renderer.CreateTextLayout($"[{received.ReceivedAt:HH:mm}] {Format(message)}",_messageStyle,new(_messageBounds.Width,_messageBounds.Height));
            float height=Math.Max(18f,layout.Layout.Metrics.Height);bottom-=height;
            RectangleF bounds=new(_messageBounds.Left,bottom,_messageBounds.Width,height);
            yield return new(message,received.ReceivedAt,layout,bounds,received.Colour);
            bottom-=RowGap;
        }
    }

    /// <summary>
    /// The filter is applied again on every call, so counts always follow the current tab.
    /// </summary>
    private IEnumerable<ReceivedChat> VisibleMessages()=>_history.Where(received=>IsVisible(_tabs.Selected,received.Message.Type));

    private static bool IsVisible(ChatFilterTab tab,ChatMessageType type)=>tab switch
    {
        ChatFilterTab.All=>true,
        ChatFilterTab.Chat=>type is <=ChatMessageType.WhisperOutgoing or ChatMessageType.Guild or ChatMessageType.Group or ChatMessageType.Global,
        ChatFilterTab.System=>type is ChatMessageType.System or ChatMessageType.Announcement,
        _=>throw new ArgumentOutOfRangeException(nameof(tab))
    };

    private void UpdateTabText(){_tabs.SetText(ChatFilterTab.All,_unread.Contains(ChatFilterTab.All)?"All •":"All");_tabs.SetText(ChatFilterTab.Chat,_unread.Contains(ChatFilterTab.Chat)?"Chat •":"Chat");_tabs.SetText(ChatFilterTab.System,_unread.Contains(ChatFilterTab.System)?"System •":"System");}

    private static bool IsValidMessageText(string text)
    {
        // Counts text elements rather than chars, so a letter with combining marks counts as one
        // of the 120. Any control character, such as a newline or tab, rejects the text.
        if(text.Length==0||System.Globalization.StringInfo.ParseCombiningCharacters(text).Length>120)return false;
        foreach(char character in text)if(char.IsControl(character))return false;
        return true;
    }

    private string GetChannelText()=>_language.ChatChannelName(_channel);
    /// <summary>
    /// Every player message type yields its sender, so clicking any player's line starts a whisper
    /// to that player.
    /// </summary>
    private static string? GetWhisperRecipient(ChatReceivedMessage message)=>message.Type switch
    {
        ChatMessageType.WhisperIncoming or ChatMessageType.WhisperOutgoing or ChatMessageType.Local or ChatMessageType.Map or ChatMessageType.Guild or ChatMessageType.Group or ChatMessageType.Global=>message.Sender,
        ChatMessageType.System or ChatMessageType.Announcement=>null,
        _=>throw new ArgumentOutOfRangeException(nameof(message))
    };
    private static string Format(ChatReceivedMessage message)=>message.Type switch
    {
        ChatMessageType.Local=>$"{message.Sender}: {message.Text}",
        ChatMessageType.Map=>$"(!) {message.Sender}: {message.Text}",
        ChatMessageType.WhisperIncoming=>$"{message.Sender} whispers: {message.Text}",
        ChatMessageType.WhisperOutgoing=>$"To {message.Sender}: {message.Text}",
        ChatMessageType.System=>message.Text,
        ChatMessageType.Announcement=>message.Text,
        ChatMessageType.Guild=>$"(G) {message.Sender}: {message.Text}",
        ChatMessageType.Group=>$"(P) {message.Sender}: {message.Text}",
        ChatMessageType.Global=>$"(!@) {message.Sender}: {message.Text}",
        _=>throw new ArgumentOutOfRangeException()
    };
    private static Color4 GetColour(ChatMessageType type,InterfacePalette palette)=>type switch
    {
        ChatMessageType.Local=>palette.Text,
        ChatMessageType.Map=>MapColour,
        ChatMessageType.WhisperIncoming or ChatMessageType.WhisperOutgoing=>WhisperColour,
        ChatMessageType.System=>SystemColour,
        ChatMessageType.Announcement=>AnnouncementColour,
        ChatMessageType.Guild=>GuildColour,
        ChatMessageType.Group=>GroupColour,
        ChatMessageType.Global=>MapColour,
        _=>throw new ArgumentOutOfRangeException(nameof(type))
    };
    /// <summary>
    /// Tabs are centred at 13 px; messages and input are leading-aligned at 14 px, and messages
    /// wrap. The caller owns and must dispose all three styles.
    /// </summary>
    private static (UiTextStyle Tab,UiTextStyle Message,UiTextStyle Input) CreateStyles(UiRasterizer renderer,InterfaceLanguage language)
    {
        UiTextStyle tab=renderer.CreateTextStyle(language.Locale,13f,Vortice.DirectWrite.TextAlignment.Center,language.ReadingDirection);
        UiTextStyle message=renderer.CreateTextStyle(language.Locale,14f,Vortice.DirectWrite.TextAlignment.Leading,language.ReadingDirection);
        message.Format.ParagraphAlignment=Vortice.DirectWrite.ParagraphAlignment.Near;
        message.Format.WordWrapping=Vortice.DirectWrite.WordWrapping.Wrap;
        UiTextStyle input=renderer.CreateTextStyle(language.Locale,14f,Vortice.DirectWrite.TextAlignment.Leading,language.ReadingDirection);
        return(tab,message,input);
    }
}
