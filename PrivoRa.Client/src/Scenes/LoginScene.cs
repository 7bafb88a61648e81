/*
 * Runs the login screen: it loads a themed background, an atmosphere atlas and music, then draws
 * and routes input to whichever login panel is currently in front. The constructor loads assets,
 * builds text styles and panels, and calls Arrange, which lays out every region from a viewport
 * derived from the background size. Draw, FocusNext, PointerDown, PointerMove, GetCursor,
 * PointerUp and the activation methods each use the same precedence: while the server is
 * unavailable only the header and the connection box respond, otherwise the account dialog, then
 * account creation, then saved accounts, then the login form. Text editing and composition calls
 * go straight to a text input scope that all panels except the saved-account list share.
 */
using System.Diagnostics;
using System.Windows.Forms;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Graphics;
using PrivoRa.Client.UserInterface;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Shared.Networking;
using PrivoRa.Shared.World;
using ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment;
using TextAlignment = Vortice.DirectWrite.TextAlignment;

namespace PrivoRa.Client.Scenes;

internal sealed class LoginScene : IDisposable
{
    /// <summary>
    /// Texture made from image 4 of the interface library and passed to SceneAtmosphere.Draw each
    /// frame; it is disposed separately from the theme.
    /// </summary>
    private readonly GraphicsTexture _atmosphereAtlas;
    private readonly AudioDevice _audioDevice;
    /// <summary>
    /// Shared by the login, account-creation and account-dialog panels, so focus, selection and
    /// typed text follow whichever field is focused across them.
    /// </summary>
    private readonly UiTextInputScope _textInput = new();
    private readonly LoginCredentials _credentials = new();
    private readonly AccountCreationPanel _accountCreationPanel;
    private readonly AccountDialogPanel _accountDialogPanel;
    private readonly SavedAccountPanel _savedAccountPanel;
    private readonly UiTextureCache _connectionCache = new();
    private readonly UiTextureCache _exitCache = new();
    private readonly UiButton<LoginAction> _exitButton;
    private UiTextStyle _connectionStyle;
    private UiTextStyle _exitStyle;
    private RectangleF _connectionBounds;
    private string _connectionMessage = "Connecting to server...";
    private RectangleF _footerBounds;
    /// <summary>
    /// Holds the exit button only between a press that began on it and the next PointerUp;
    /// PointerUp activates it only when the release also lands on it.
    /// </summary>
    private UiButton<LoginAction>? _pressedExitButton;
    private InterfaceLanguage _selectedLanguage;
    private LoginPanel _loginPanel;
    private readonly Theme _selectedTheme;
    private BackgroundLayout _backgroundLayout;
    /// <summary>
    /// Stopwatch timestamp that Draw measures elapsed time from to pick animation frames and
    /// atmosphere motion.
    /// </summary>
    private long _themeStarted;

    public LoginScene(
        GraphicsDevice graphicsDevice,
        AudioDevice audioDevice,
        Size clientSize,
        InterfaceLanguage language,
        bool preserveAspectRatio)
    {
        _audioDevice = audioDevice;
        // The sound library is disposed when the constructor returns, so only the music read from
        // it is kept.
        using var soundLibrary = RuntimeAudioLibrary.Open(
            Path.Combine(ClientAssetPaths.SoundDirectory, "Shared", "Interface.maau"));
        var atmosphereLibraryPath = MapAssetPaths.GetSharedLibraryPath(
            ClientAssetPaths.DataDirectory,
            MirImageLibraries.GetFileName(MirImageLibrary.Interface));
        using var atmosphereLibrary = RuntimeImageLibrary.Open(atmosphereLibraryPath);
        // A missing atlas stops construction with an exception that names the library path, before
        // any texture or theme is created.
        if (!atmosphereLibrary.TryRead(4, out var atmosphereImage))
            throw new InvalidDataException($"Required atmosphere atlas is missing from {atmosphereLibraryPath}.");
        _atmosphereAtlas = graphicsDevice.CreateTexture(atmosphereImage);
        // The theme uses image 1 as its background, an empty animation list and the Mir 3 login
        // atmosphere; its background size drives Arrange.
        _selectedTheme = LoadTheme(
            graphicsDevice,
            "Mir 3",
            atmosphereLibrary,
            atmosphereLibraryPath,
            1,
            [],
            SceneAtmosphere.Mir3Login(),
            soundLibrary.Read("Mir3LoginMusic"));
        // Starting the clock just before the music keeps animation time aligned with playback.
        _themeStarted = Stopwatch.GetTimestamp();
        _audioDevice.PlayMusic(_selectedTheme.Music);
        _selectedLanguage = language;
        _connectionStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            18F,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        _exitStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            14F,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        _exitButton = new UiButton<LoginAction>(
            140F,
            30F,
            language.Exit,
            LoginAction.Exit);
        _loginPanel = new LoginPanel(
            graphicsDevice.Ui,
            _selectedLanguage,
            _credentials,
            _textInput);
        _accountCreationPanel = new AccountCreationPanel(
            graphicsDevice.Ui,
            _selectedLanguage,
            _textInput);
        _accountDialogPanel = new AccountDialogPanel(
            graphicsDevice.Ui,
            _selectedLanguage,
            _textInput);
        _savedAccountPanel = new SavedAccountPanel(
            graphicsDevice.Ui,
            _selectedLanguage);
        // Arrange must run after the theme and every panel exist, because it reads the background
        // size and arranges each panel.
        Arrange(clientSize, preserveAspectRatio);
    }

    public string ThemeName => _selectedTheme.Name;

    public string LanguageName => _selectedLanguage.Name;

    public InterfaceLanguage Language => _selectedLanguage;

    public string Account => _credentials.Account.Text;

    public string Password => _credentials.Password.Text;

    public bool RememberDetails => _loginPanel.RememberDetails;

    public LoginStatus FormStatus => _loginPanel.Status;

    public void ToggleRememberDetails() => _loginPanel.SetRememberDetails(!_loginPanel.RememberDetails);

    public void RestoreCredentials(string email, string password, bool remember)
    {
        _credentials.Account.SetText(email);
        _credentials.Password.SetText(password);
        _loginPanel.SetRememberDetails(remember);
    }

    public string AccountCreationAccount => _accountCreationPanel.Account;

    public string AccountCreationPassword => _accountCreationPanel.Password;

    public bool AccountCreationOpen => _accountCreationPanel.IsOpen;

    public bool AccountDialogOpen => _accountDialogPanel.IsOpen;

    public bool SavedAccountsOpen => _savedAccountPanel.IsOpen;

    public SavedAccount? SelectedSavedAccount => _savedAccountPanel.SelectedAccount;

    /// <summary>
    /// The login panel is told whether any saved accounts exist, and text focus is cleared whenever
    /// the saved-account panel ends up open, so no hidden field keeps receiving keystrokes.
    /// </summary>
    public void SetSavedAccounts(SavedAccount[] accounts, bool show)
    {
        _savedAccountPanel.SetAccounts(accounts, show, Viewport);
        _loginPanel.SetSavedAccountsAvailable(accounts.Length != 0);
        if (_savedAccountPanel.IsOpen)
            _textInput.ClearFocus();
    }

    public void CloseSavedAccounts() => _savedAccountPanel.Close();

    public AccountDialogKind AccountDialogKind => _accountDialogPanel.Kind;

    public string AccountDialogValue(int index) => _accountDialogPanel.Value(index);

    public bool AccountDialogConfirmationMatches => _accountDialogPanel.ConfirmationMatches;

    public bool AccountCreationPasswordsMatch => _accountCreationPanel.PasswordsMatch;

    public bool HasTextInputFocus => _textInput.HasFocus;

    /// <summary>
    /// Sums the rebuild counters of the connection and exit caches and of three panels, giving one
    /// figure for how often cached UI was re-rendered.
    /// </summary>
    public long CacheRebuildCount =>
        _connectionCache.RebuildCount +
        _exitCache.RebuildCount +
        _loginPanel.CacheRebuildCount +
        _accountCreationPanel.CacheRebuildCount +
        _accountDialogPanel.CacheRebuildCount;

    public InterfacePalette Palette => InterfacePalette.Ametrine;

    public bool LoginAvailable { get; private set; }

    /// <summary>
    /// An open automatic sign-in dialog keeps the panels interactive even while LoginAvailable is
    /// false.
    /// </summary>
    private bool LoginInteractionAvailable =>
        LoginAvailable ||
        (_accountDialogPanel.IsOpen &&
         _accountDialogPanel.Kind == AccountDialogKind.AutomaticSignIn);

    /// <summary>
    /// The login panel receives the value on every call, even when it is unchanged.
    /// </summary>
    public void SetLoginAvailable(bool value)
    {
        _loginPanel.SetServerActionsAvailable(value);
        if (LoginAvailable == value)
            return;
        // Only a change to false closes anything: the account dialog closes unless it is automatic
        // sign-in, and account creation always closes.
        LoginAvailable = value;
        if (value)
            return;
        if (_accountDialogPanel.Kind != AccountDialogKind.AutomaticSignIn)
            _accountDialogPanel.Close();
        _accountCreationPanel.Close();
    }

    public void SetConnectionMessage(string message)
    {
        // The cache is invalidated only when the text actually changes, so repeated identical
        // status updates cause no re-render.
        if (_connectionMessage == message)
            return;
        _connectionMessage = message;
        _connectionCache.Invalidate();
    }

    public UiViewport Viewport { get; private set; }

    public void Draw(GraphicsDevice graphicsDevice, Size clientSize, bool drawCaret)
    {
        // Background, animation frames and atmosphere are drawn first, then the header, then
        // exactly one of four foreground states.
        graphicsDevice.DrawBackground(_selectedTheme.Background, _backgroundLayout, clientSize);
        var elapsed = Stopwatch.GetElapsedTime(_themeStarted);
        foreach (var animation in _selectedTheme.Animations)
        {
            // A null frame means a non-looping animation has finished, and it is skipped instead
            // of drawn.
            var frame = animation.GetFrame(elapsed);
            if (frame is null)
                continue;
            graphicsDevice.DrawBackgroundLayer(
                frame,
                _backgroundLayout,
                animation.UseOffset,
                animation.Blend,
                clientSize);
        }
        SceneAtmosphere.Draw(graphicsDevice, _atmosphereAtlas, _selectedTheme.Atmosphere, Viewport, elapsed);
        _loginPanel.DrawHeader(graphicsDevice, Palette);
        // Without server access the login form is replaced by a centred box that shows the
        // connection message.
        if (!LoginInteractionAvailable)
        {
            graphicsDevice.WindowSkin.Draw(Viewport, _connectionBounds);
            graphicsDevice.DrawUiCache(_connectionCache, _connectionBounds, Viewport.Scale.Factor, renderer =>
            {
                var text = _connectionBounds;
                // The text is inset 36 units horizontally and 12 vertically inside the 320 by 96
                // box.
                text.Inflate(-36F, -12F);
                renderer.Text(_connectionMessage, text, _connectionStyle, Palette.Text);
            });
            DrawExitButton(graphicsDevice);
        }
        else if (_accountCreationPanel.IsOpen || _accountDialogPanel.IsOpen)
        {
            // A black layer at 0.58 alpha dims the scene behind the modal panel; when both modal
            // panels are open the account dialog is drawn.
            graphicsDevice.DrawSolid(Viewport.Bounds, Viewport.Scale.Factor, new(0F, 0F, 0F, 0.58F));
            if (_accountDialogPanel.IsOpen)
                _accountDialogPanel.Draw(graphicsDevice, Palette, drawCaret);
            else
                _accountCreationPanel.Draw(graphicsDevice, Palette, drawCaret);
        }
        else if (_savedAccountPanel.IsOpen)
        {
            _savedAccountPanel.Draw(graphicsDevice, Palette);
            DrawExitButton(graphicsDevice);
        }
        else
        {
            _loginPanel.DrawForm(graphicsDevice, Palette, drawCaret);
            DrawExitButton(graphicsDevice);
        }
    }

    /// <summary>
    /// Restarts the theme music, for example when the scene is shown again after it was left.
    /// </summary>
    public void Show() => _audioDevice.PlayMusic(_selectedTheme.Music);

    public void SetLanguage(GraphicsDevice graphicsDevice, InterfaceLanguage language)
    {
        _selectedLanguage = language;
        // Each old style is disposed only after its replacement exists.
        var previousConnectionStyle = _connectionStyle;
        var previousExitStyle = _exitStyle;
        _connectionStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            18F,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        previousConnectionStyle.Dispose();
        _exitStyle = graphicsDevice.Ui.CreateTextStyle(
            language.Locale,
            14F,
            TextAlignment.Center,
            language.ReadingDirection,
            ParagraphAlignment.Center);
        previousExitStyle.Dispose();
        // Both caches are invalidated so the connection box and the footer re-render with the new
        // styles and text.
        _exitButton.Text = language.Exit;
        _connectionCache.Invalidate();
        _exitCache.Invalidate();
        _loginPanel.SetLanguage(graphicsDevice.Ui, language, Viewport);
        _accountCreationPanel.SetLanguage(graphicsDevice.Ui, language, Viewport);
        _accountDialogPanel.SetLanguage(graphicsDevice.Ui, language, Viewport);
        _savedAccountPanel.SetLanguage(graphicsDevice.Ui, language, Viewport);
    }

    /// <summary>
    /// A status goes to the front modal panel when one is open, else to the login form.
    /// </summary>
    public void SetStatus(LoginStatus status)
    {
        if (_accountDialogPanel.IsOpen)
            _accountDialogPanel.SetStatus(status);
        else if (_accountCreationPanel.IsOpen)
            _accountCreationPanel.SetStatus(status);
        else
            _loginPanel.SetStatus(status);
    }

    public void OpenAccountCreation() => _accountCreationPanel.Open(Viewport);

    public void CloseAccountCreation() => _accountCreationPanel.Close();

    /// <summary>
    /// After an account is created its name is copied into the login form and the login password is
    /// cleared.
    /// </summary>
    public void CompleteAccountCreation()
    {
        _credentials.Account.SetText(_accountCreationPanel.Account);
        _credentials.Password.SetText(string.Empty);
        _accountCreationPanel.Close();
    }

    /// <summary>
    /// ResetPassword and VerifyAccount open with an empty first field; every other kind is
    /// prefilled with the login form's current account.
    /// </summary>
    public void OpenAccountDialog(AccountDialogKind kind, string detail = "") =>
        _accountDialogPanel.Open(
            kind,
            Viewport,
            kind is AccountDialogKind.ResetPassword or AccountDialogKind.VerifyAccount ? string.Empty : Account,
            detail,
            SignInProvider.Password);

    /// <summary>
    /// Automatic sign-in passes an empty account and puts the email in the detail slot, unlike
    /// OpenAccountDialog, which passes the current account to the dialogs whose first field is the
    /// account (the reset and verification codes open empty).
    /// </summary>
    public void OpenAutomaticSignIn(SignInProvider provider, string email) =>
        _accountDialogPanel.Open(
            AccountDialogKind.AutomaticSignIn,
            Viewport,
            string.Empty,
            email,
            provider);

    public void CloseAccountDialog() => _accountDialogPanel.Close();

    public void Resize(Size clientSize, bool preserveAspectRatio) => Arrange(clientSize, preserveAspectRatio);

    /// <summary>
    /// Tab order follows the same precedence as drawing: header only when unavailable, else the
    /// front panel.
    /// </summary>
    public void FocusNext(bool reverse)
    {
        if (!LoginInteractionAvailable)
            _loginPanel.FocusNextHeader(reverse);
        else if (_accountDialogPanel.IsOpen)
            _accountDialogPanel.FocusNext(reverse);
        else if (_accountCreationPanel.IsOpen)
            _accountCreationPanel.FocusNext(reverse);
        else if (_savedAccountPanel.IsOpen)
            _savedAccountPanel.FocusNext(reverse);
        else
            _loginPanel.FocusNext(reverse);
    }

    public void PointerDown(GraphicsDevice graphicsDevice, Point clientPoint, bool extendSelection)
    {
        // The routing scope lives until this method returns, including the early return after an
        // exit-button hit.
        using var route = _textInput.RoutePointerDown();
        var point = Viewport.Scale.ToLogical(clientPoint);
        // The exit button is hit-tested in logical coordinates before any panel and takes the
        // press; panels receive the unconverted client point.
        if (_exitButton.Contains(point))
        {
            _exitButton.IsPressed = true;
            _pressedExitButton = _exitButton;
            _exitCache.Invalidate();
            return;
        }
        if (LoginInteractionAvailable)
            ActivePanelPointerDown(graphicsDevice.Ui, clientPoint, extendSelection);
        else
            _loginPanel.HeaderPointerDown(clientPoint);
    }

    public void PointerMove(GraphicsDevice graphicsDevice, Point clientPoint)
    {
        var point = Viewport.Scale.ToLogical(clientPoint);
        // The text scope receives the logical point, for example to extend a drag selection.
        _textInput.PointerMove(graphicsDevice.Ui, point);
        var hovered = _exitButton.Contains(point);
        // The footer cache is invalidated only when the hover state flips, not on every move.
        if (_exitButton.IsHovered != hovered)
        {
            _exitButton.IsHovered = hovered;
            _exitCache.Invalidate();
        }
        if (LoginInteractionAvailable)
            ActivePanelPointerMove(graphicsDevice.Ui, clientPoint);
        else
            _loginPanel.HeaderPointerMove(clientPoint);
    }

    public Cursor GetCursor(Point clientPoint)
    {
        // The saved-account list always uses the default cursor, and so does the whole scene while
        // the server is unavailable.
        if (!LoginInteractionAvailable)
            return Cursors.Default;
        if (_accountDialogPanel.IsOpen)
            return _accountDialogPanel.GetCursor(clientPoint);
        if (_savedAccountPanel.IsOpen)
            return Cursors.Default;
        return _accountCreationPanel.IsOpen
            ? _accountCreationPanel.GetCursor(clientPoint)
            : _loginPanel.GetCursor(clientPoint);
    }

    public LoginAction? PointerUp(Point clientPoint)
    {
        var point = Viewport.Scale.ToLogical(clientPoint);
        // The text scope's pointer state ends on every release, even when the exit button handles
        // it.
        _textInput.PointerUp();
        LoginAction? exitAction = _pressedExitButton is not null &&
                                  _pressedExitButton.Contains(point)
            ? _pressedExitButton.Activate()
            : null;
        // The pressed state is cleared on every release, inside or outside the button, so a drag
        // off the button cancels it.
        if (_pressedExitButton is not null)
        {
            _pressedExitButton.IsPressed = false;
            _pressedExitButton = null;
            _exitCache.Invalidate();
        }
        // An exit activation takes precedence; otherwise the release goes through the same
        // precedence as drawing.
        if (exitAction is not null)
            return exitAction;
        return !LoginInteractionAvailable
            ? _loginPanel.PointerUp(clientPoint)
            : _accountDialogPanel.IsOpen
            ? _accountDialogPanel.PointerUp(clientPoint)
            : _accountCreationPanel.IsOpen
                ? _accountCreationPanel.PointerUp(clientPoint)
                : _savedAccountPanel.IsOpen
                    ? _savedAccountPanel.PointerUp(clientPoint)
                    : _loginPanel.PointerUp(clientPoint);
    }

    public void Input(string text) => _textInput.Input(text);

    public void Handle(GraphicsDevice graphicsDevice, TextCommand command, bool extendSelection) =>
        _textInput.Handle(graphicsDevice.Ui, command, extendSelection);

    public string Copy() => _textInput.Copy();

    public string Cut() => _textInput.Cut();

    public void Paste(string text) => _textInput.Paste(text);

    /// <summary>
    /// Enter-style activation: modal panels activate their focused element and the login form its
    /// primary action.
    /// </summary>
    public LoginAction? ActivatePrimary() =>
        LoginInteractionAvailable
            ? _accountDialogPanel.IsOpen
                ? _accountDialogPanel.ActivateFocused()
                : _accountCreationPanel.IsOpen
                    ? _accountCreationPanel.ActivateFocused()
                    : _savedAccountPanel.IsOpen
                        ? _savedAccountPanel.ActivateFocused()
                        : _loginPanel.ActivatePrimary()
            : _loginPanel.ActivateHeaderFocused();

    /// <summary>
    /// Unlike ActivatePrimary, modal panels and the login form use their button action here; the
    /// saved-account list activates its focused entry in both.
    /// </summary>
    public LoginAction? ActivateButton() =>
        LoginInteractionAvailable
            ? _accountDialogPanel.IsOpen
                ? _accountDialogPanel.ActivateButton()
                : _accountCreationPanel.IsOpen
                    ? _accountCreationPanel.ActivateButton()
                    : _savedAccountPanel.IsOpen
                        ? _savedAccountPanel.ActivateFocused()
                        : _loginPanel.ActivateButton()
            : _loginPanel.ActivateHeaderFocused();

    public bool BeginComposition() => _textInput.BeginComposition();

    public void UpdateComposition(string text, int cursor) => _textInput.UpdateComposition(text, cursor);

    public void CommitComposition(string text) => _textInput.CommitComposition(text);

    public void CancelComposition() => _textInput.CancelComposition();

    public Point? GetCandidatePosition(GraphicsDevice graphicsDevice)
    {
        // The candidate position from the text scope is in logical units and is scaled back to
        // client pixels for the input method window.
        return _textInput.GetCandidatePosition(graphicsDevice.Ui) is { } position
            ? Viewport.Scale.ToPhysical(position)
            : null;
    }

    public void Dispose()
    {
        // Music stops before any asset is released.
        _audioDevice.StopMusic();
        _accountCreationPanel.Dispose();
        _accountDialogPanel.Dispose();
        _savedAccountPanel.Dispose();
        _connectionCache.Dispose();
        _exitCache.Dispose();
        _connectionStyle.Dispose();
        _exitStyle.Dispose();
        _loginPanel.Dispose();
        _atmosphereAtlas.Dispose();
        _selectedTheme.Dispose();
    }

    /// <summary>
    /// Layout is rebuilt from scratch on each resize, and both caches are invalidated because their
    /// bounds move.
    /// </summary>
    private void Arrange(Size clientSize, bool preserveAspectRatio)
    {
        _backgroundLayout = BackgroundLayout.Calculate(
            _selectedTheme.Background.Width,
            _selectedTheme.Background.Height,
            clientSize,
            preserveAspectRatio);
        Viewport = UiViewport.FromScene(_backgroundLayout);
        _connectionCache.Invalidate();
        // Centres a 320 by 96 box: in an 800 by 600 viewport at the origin it starts at (240,
        // 252).
        _connectionBounds = new RectangleF(
            Viewport.Bounds.Left + ((Viewport.Bounds.Width - 320F) / 2F),
            Viewport.Bounds.Top + ((Viewport.Bounds.Height - 96F) / 2F),
            320F,
            96F);
        _exitCache.Invalidate();
        // The footer is a 54-unit band across the bottom of the viewport.
        _footerBounds = new RectangleF(
            Viewport.Bounds.Left,
            Viewport.Bounds.Bottom - 54F,
            Viewport.Bounds.Width,
            54F);
        // The exit button sits 18 units from the trailing edge: right-aligned for left-to-right
        // languages and left-aligned otherwise. In an 800-wide footer at the origin, left-to-right
        // gives x = 800 - 18 - 140 = 642.
        var left = _selectedLanguage.FlowDirection == UiFlowDirection.LeftToRight
            ? _footerBounds.Right - 18F - 140F
            : _footerBounds.Left + 18F;
        // The 30-unit-high button is centred vertically in the 54-unit footer, 12 units below its
        // top.
        _exitButton.Arrange(
            new RectangleF(left, _footerBounds.Top + ((_footerBounds.Height - 30F) / 2F), 140F, 30F),
            _selectedLanguage.FlowDirection);
        _loginPanel.Arrange(Viewport);
        _accountCreationPanel.Arrange(Viewport);
        _accountDialogPanel.Arrange(Viewport);
        _savedAccountPanel.Arrange(Viewport);
    }

    /// <summary>
    /// The footer band, a one-unit top border and the button are rendered together into one cache,
    /// so any hover, press, text or layout change needs _exitCache invalidated.
    /// </summary>
    private void DrawExitButton(GraphicsDevice graphicsDevice) =>
        graphicsDevice.DrawUiCache(_exitCache, _footerBounds, Viewport.Scale.Factor, renderer =>
        {
            UiWindowChrome.DrawBand(renderer, _footerBounds, Palette);
            renderer.Fill(new RectangleF(_footerBounds.Left, _footerBounds.Top, _footerBounds.Width, 1F), Palette.FieldBorder);
            _exitButton.Draw(renderer, _exitStyle, Palette);
        });

    /// <summary>
    /// Chooses the target in the same order as Draw, minus the unavailable case, which PointerDown
    /// handles; the saved-account list gets no rasterizer or selection flag.
    /// </summary>
    private void ActivePanelPointerDown(
        UiRasterizer renderer,
        Point clientPoint,
        bool extendSelection)
    {
        if (_accountDialogPanel.IsOpen)
            _accountDialogPanel.PointerDown(renderer, clientPoint, extendSelection);
        else if (_accountCreationPanel.IsOpen)
            _accountCreationPanel.PointerDown(renderer, clientPoint, extendSelection);
        else if (_savedAccountPanel.IsOpen)
            _savedAccountPanel.PointerDown(clientPoint);
        else
            _loginPanel.PointerDown(renderer, clientPoint, extendSelection);
    }

    private void ActivePanelPointerMove(UiRasterizer renderer, Point clientPoint)
    {
        if (_accountDialogPanel.IsOpen)
            _accountDialogPanel.PointerMove(renderer, clientPoint);
        else if (_accountCreationPanel.IsOpen)
            _accountCreationPanel.PointerMove(renderer, clientPoint);
        else if (_savedAccountPanel.IsOpen)
            _savedAccountPanel.PointerMove(clientPoint);
        else
            _loginPanel.PointerMove(renderer, clientPoint);
    }

    /// <summary>
    /// The background image must exist; animations are loaded eagerly into textures in definition
    /// order.
    /// </summary>
    private static Theme LoadTheme(
        GraphicsDevice graphicsDevice,
        string name,
        RuntimeImageLibrary library,
        string libraryPath,
        int imageIndex,
        IReadOnlyList<AnimationDefinition> animationDefinitions,
        AtmosphereElement[] atmosphere,
        RuntimeAudio music)
    {
        if (!library.TryRead(imageIndex, out var image))
            throw new InvalidDataException($"Required login background {imageIndex} is missing from {libraryPath}.");
        var animations = animationDefinitions
            .Select(definition => LoadAnimation(graphicsDevice, library, libraryPath, definition))
            .ToArray();
        return new Theme(
            name,
            graphicsDevice.CreateTexture(image),
            animations,
            atmosphere,
            music);
    }

    /// <summary>
    /// Frames are consecutive library images starting at BaseIndex, and any missing one throws with
    /// its index.
    /// </summary>
    private static LoginAnimation LoadAnimation(
        GraphicsDevice graphicsDevice,
        RuntimeImageLibrary library,
        string libraryPath,
        AnimationDefinition definition)
    {
        var frames = new GraphicsTexture[definition.FrameCount];
        for (var index = 0; index < frames.Length; index++)
        {
            var imageIndex = definition.BaseIndex + index;
            if (!library.TryRead(imageIndex, out var image))
                throw new InvalidDataException($"Required login animation image {imageIndex} is missing from {libraryPath}.");
            frames[index] = graphicsDevice.CreateTexture(image);
        }
        return new LoginAnimation(
            frames,
            definition.Duration,
            definition.Loop,
            definition.UseOffset,
            definition.Blend);
    }

    /// <summary>
    /// Dispose releases the animation frames and the background texture; the music and atmosphere
    /// arrays are not disposed here.
    /// </summary>
    private sealed record Theme(
        string Name,
        GraphicsTexture Background,
        LoginAnimation[] Animations,
        AtmosphereElement[] Atmosphere,
        RuntimeAudio Music) : IDisposable
    {
        public void Dispose()
        {
            foreach (var animation in Animations)
                animation.Dispose();
            Background.Dispose();
        }
    }

    private sealed class LoginAnimation(
        GraphicsTexture[] frames,
        TimeSpan duration,
        bool loop,
        bool useOffset,
        TextureBlend blend) : IDisposable
    {
        public bool UseOffset => useOffset;

        public TextureBlend Blend => blend;

        /// <summary>
        /// Frame index is elapsed time scaled to the frame count: with 4 frames over 1 second, 2.6
        /// seconds gives 10, which returns null if not looping or frame 10 % 4 = 2 if looping.
        /// </summary>
        public GraphicsTexture? GetFrame(TimeSpan elapsed)
        {
            var completed = elapsed.Ticks * frames.Length / duration.Ticks;
            if (!loop && completed >= frames.Length)
                return null;
            return frames[completed % frames.Length];
        }

        public void Dispose()
        {
            foreach (var frame in frames)
                frame.Dispose();
        }
    }

    /// <summary>
    /// Describes a run of FrameCount library images from BaseIndex played over Duration, with loop,
    /// offset and blend settings copied into LoginAnimation.
    /// </summary>
    private readonly record struct AnimationDefinition(
        int BaseIndex,
        int FrameCount,
        TimeSpan Duration,
        bool Loop,
        bool UseOffset,
        TextureBlend Blend);
}
