/*
 * Hosts the client's lifecycle on the main window: one-time startup, the per-frame loop,
 * self-update handoff, session recovery, native window messages, closing and teardown.
 * InitializeClient must run before ProcessFrame does real work; until then each frame only checks
 * for a pending update and sleeps. Each frame pumps the network, applies deferred authentication
 * and game-ready work, updates the active scene and then draws it with its overlays. Recovery
 * state is shared by startup, TryApplyProgramUpdate and CancelRecovery. A close during an active
 * session turns into a bounded logout that ProcessFrame later finishes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using PrivoRa.AssetLibrary.Runtime;
using PrivoRa.Client.Audio;
using PrivoRa.Client.Networking;
using PrivoRa.Client.Scenes;
using PrivoRa.Client.UserInterface;
using PrivoRa.Client.World;
using PrivoRa.Shared.Networking;
using PrivoRa.Client.Patching;
using PrivoRa.Client.Graphics;
using PrivoRa.Shared.Patching;
using Keys = System.Windows.Forms.Keys;

namespace PrivoRa.Client;

internal sealed partial class MainForm : System.Windows.Forms.Form
{
	/// <summary>
	/// Builds every device, scene and window, applies any startup recovery, then starts connecting
	/// and hooks input. The _clientInitialized flag makes repeat calls do nothing. Dispose also
	/// uses that flag to decide whether these objects exist.
	/// </summary>
	private void InitializeClient()
	{
		if (_clientInitialized)
		{
			return;
		}

		if (_bootstrapView != null)
		{
			Controls.Remove(_bootstrapView);
			_bootstrapView.Dispose();
			_bootstrapView = null;
		}

		// Reading Handle forces the native window to exist before the graphics device binds to it.
		// DPI sizing and resolution run first so the device is created at the final ClientSize.
		var handle = Handle;
		ApplyDpiSizing(CurrentDpi);
		SetClientResolution(_settings.Resolution, CurrentDpi);
		_graphicsDevice = new GraphicsDevice(handle, ClientSize);
		_mapTextureCache = new MapTextureCache(_graphicsDevice, ClientAssetPaths.DataDirectory);
		_audioDevice = new AudioDevice();
		_audioDevice.BackgroundSound = _settings.BackgroundSound;
		_audioDevice.MusicVolume = _settings.MusicVolume;
		_audioDevice.SystemSoundsVolume = _settings.SystemSoundsVolume;
		_audioDevice.MonsterEffectsVolume = _settings.MonsterEffectsVolume;
		_audioDevice.PlayerEffectsVolume = _settings.PlayerEffectsVolume;
		// Only the four sounds are kept; the library is disposed as soon as they have been read.
		using (var interfaceSounds = RuntimeAudioLibrary.Open(
			Path.Combine(ClientAssetPaths.SoundDirectory, "Shared", "Interface.maau")))
		{
			_clickSound = interfaceSounds.Read("Click");
			_npcButtonSound = interfaceSounds.Read("NpcButton");
			_rerollAcceptedSound = interfaceSounds.Read("RerollAccepted");
			_rerollDiscardedSound = interfaceSounds.Read("RerollDiscarded");
		}
		UiButtonFeedback.Activated += PlayButtonClick;
		var language = InterfaceLanguage.From(_settings.Language);
		_loginScene = new LoginScene(
			_graphicsDevice,
			_audioDevice,
			ClientSize,
			language,
			_settings.SceneScaling == SceneScaling.PreserveAspectRatio);
		_messagePalette = _loginScene.Palette;
		_settingsWindow = new SettingsWindow(_graphicsDevice.Ui, language, _settings);
		_keyBindingsWindow = new KeyBindingsWindow(_graphicsDevice.Ui, language);
		_patchNotesWindow = new PatchNotesWindow(_graphicsDevice.Ui, language);
		_rankingWindow = new RankingWindow(_graphicsDevice.Ui, language);
		_observationControls = new ObservationControls(_graphicsDevice.Ui, language);
		_messageBox = new ApplicationMessageBox(_graphicsDevice.Ui, language);
		_downloadOverlay = new DownloadOverlay(_graphicsDevice.Ui, language);
		ClientBootstrap.DemandSelectionFiles();
		// Taken before the address check below, so a recovery that is rejected for a changed
		// server still skips PrepareSavedAccounts.
		var restoreCredentials = _startupRecovery.HasValue || _startupRecoveryFailure != null;
		if (_startupRecovery.HasValue)
		{
			var recovered = _startupRecovery.Value;
			// Recovery is only honoured against the same server: the host is compared
			// case-insensitively and the port exactly. Any mismatch drops it and records a failure
			// message instead.
			if (!string.Equals(
				    recovered.Recovery.ServerAddress,
				    _settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot),
				    StringComparison.OrdinalIgnoreCase)
			    || recovered.Recovery.ServerPort != _settings.ServerPort)
			{
				_startupRecovery = null;
				_startupRecoveryFailure = "The server address changed. Please sign in again.";
			}
		}
		if (_startupRecovery.HasValue)
		{
			var recovery = _startupRecovery.Value;
			// The login form only gets the stored secret for password sign-in. Other providers get
			// an empty password box, and the secret goes into the external credential.
			_loginScene.RestoreCredentials(
				recovery.Account,
				recovery.Recovery.Provider == SignInProvider.Password ? recovery.Password : string.Empty,
				recovery.Recovery.RememberDetails);
			if (recovery.Recovery.Provider != SignInProvider.Password)
			{
				_externalCredential = new ExternalLoginCredential(
					recovery.Recovery.Provider,
					recovery.Account,
					recovery.Password);
			}
			if (_startupRecoveryFailure == null)
			{
				// Reconnect and resume the selected character inside the existing world
				// instead of forcing a new character load.
				_resumeSession = true;
				_resumeStartGame = recovery.Recovery.StartGame;
				_resumeCharacterId = recovery.Recovery.CharacterId;
				_resumeAutoPlay = recovery.Recovery.AutoPlay;
				_pendingAuthentication = PendingAuthentication.Login;
			}
		}
		_startupRecovery = null;
		if (!restoreCredentials)
		{
			PrepareSavedAccounts();
		}
		// A failed recovery also stops self-updates, so the update probe cannot restart into the
		// same failing handoff.
		if (_startupRecoveryFailure != null)
		{
			_programUpdatesStopped = true;
			ShowMessage("Recovery stopped", _startupRecoveryFailure, false);
		}
		// Input handlers are attached only after connecting has begun and every scene and window
		// exists, so no handler sees a null field.
		BeginConnection();
		ClientSizeChanged += ResizeGraphics;
		KeyDown += HandleKeyDown;
		KeyUp += HandleKeyUp;
		KeyPress += HandleKeyPress;
		MouseDown += HandleMouseDown;
		MouseMove += HandleMouseMove;
		MouseWheel += HandleMouseWheel;
		MouseUp += HandleMouseUp;
		MouseLeave += HandleMouseLeave;
		Activated += HandleActivated;
		Deactivate += HandleDeactivate;
		SetWindowMode(_settings.WindowMode);
		// Set before SynchronizeImeAssociation so WndProc also starts synchronizing from here on.
		_imeInputReady = true;
		_clientInitialized = true;
		SynchronizeImeAssociation();
	}

	/// <summary>
	/// Runs one iteration of the main loop. The order matters: close and update checks come first,
	/// then network and authentication, then world logic, then drawing, present, diagnostics and
	/// the frame limiter.
	/// </summary>
	public void ProcessFrame()
	{
		// One explicitly requested logout is allowed to finish; five seconds is the fallback.
		if (_closeAfterLogout && Stopwatch.GetTimestamp() >= _closeDeadline)
		{
			_closingFinal = true;
			Close();
			return;
		}
		// A successful handoff has already called Close, so nothing else may run this frame.
		if (TryApplyProgramUpdate())
		{
			return;
		}
		if (!_clientInitialized)
		{
			Thread.Sleep(1);
			return;
		}
		SynchronizeImeAssociation();
		// Checked once before network work and again after it, because network handling or
		// controller polling can open a pausing message this frame.
		if (_messageBox.PausesClient)
		{
			DrawMessageOnly();
			return;
		}
		_mapTextureCache.Process(Stopwatch.GetTimestamp());
		_incidents.WorldContext = _gameScene?.DiagnosticContext ?? $"scene={_activeScene}";
		ProcessNetwork();
		if (_networkReady && _pendingAuthentication is { } pendingAuthentication
		    && !_authenticationPending)
		{
			// A newly requested account command starts before the next world behaviour, so a
			// completed connection or recovery cannot strand a Start/Enter request until another UI event arrives.
			SendPendingAuthentication();
		}
		if (_networkClient.Stage is ConnectionStage.CharacterSelection or ConnectionStage.GameLoading or ConnectionStage.Game)
		{
			// Incident reports are only sent once the connection has reached an account stage.
			_incidents.Pump(_networkClient.Send);
		}
		ProcessObservationNetwork();
		ProcessRankingWindow();
		ProcessObservationLoad();
		if (_observationControls.TakeStopRequest())
		{
			StopObservation();
		}
		UpdateReconnectCountdown();
		PollController();
		if (_messageBox.PausesClient)
		{
			DrawMessageOnly();
			return;
		}
		// Retries are held back while any message is shown, except during an automatic session
		// resume.
		if (_resumeSession || !_messageBox.IsOpen)
		{
			RetryConnectionWhenDue();
		}
		_audioDevice.Update();
		// Game-ready processing is deferred until its map is installed. Each frame the missing map
		// is requested again, and the stored value is cleared only when it is finally processed.
		if (_pendingGameReady is { } pendingGameReady)
		{
			var missingGameReadyMap = GetMissingGameReadyMap(pendingGameReady);
			if (missingGameReadyMap != null)
			{
				PatchClient.Demand(missingGameReadyMap);
			}
			else
			{
				_pendingGameReady = null;
				ProcessGameReady(pendingGameReady);
			}
		}
		var installedRevision = PatchClient.InstalledRevision;
		_gameScene?.RefreshInstalledAssets(installedRevision);
		// Texture caches are invalidated once per revision change, not every frame.
		if (installedRevision != _seenInstalledRevision)
		{
			_seenInstalledRevision = installedRevision;
			UiTextureCache.InvalidateAll();
		}
		TryCompleteSelectionEntry();
		if (ActiveSceneHasTextInputFocus)
		{
			ImeInput.ProcessAssociationRefresh(Handle);
		}
		var frameTime = ClientFrameTime.Capture();
		var minimized = WindowState == FormWindowState.Minimized;
		if (!minimized)
		{
			_frameMetrics.BeginFrame();
			_graphicsDevice.Clear(ClearColour);
		}
		var observing = _observationSession is
		{
			Stage: ConnectionStage.Observing
		};
		// Any open window or an observation forces the in-game interface to be shown.
		if ((_settingsWindow.IsOpen || _keyBindingsWindow.IsOpen || _patchNotesWindow.IsOpen
		    || _rankingWindow.IsOpen || _messageBox.IsOpen) || observing)
		{
			_gameScene?.ShowInterface();
		}
		switch (_activeScene)
		{
			case SceneKind.Login:
				if (observing)
				{
					_observationSession!.Scene.UpdateObservation(frameTime, _settings.SmoothMovement);
					if (!minimized)
					{
						_observationSession.Scene.DrawObservation(_graphicsDevice);
					}
				}
				else if (!minimized)
				{
					_loginScene.Draw(_graphicsDevice, ClientSize, !_settingsWindow.IsOpen);
				}
				break;
			case SceneKind.Select:
				if (observing)
				{
					_observationSession!.Scene.UpdateObservation(frameTime, _settings.SmoothMovement);
					if (!minimized)
					{
						_observationSession.Scene.DrawObservation(_graphicsDevice);
					}
				}
				else
				{
					if (!minimized)
					{
						_selectScene.Draw(_graphicsDevice, ClientSize);
					}
				}
				break;
			// A GameLoading frame with no entry pending is handled like Game. The update's second
			// argument is false there, because that flag requires the active scene to be Game with
			// no logout pending.
			case SceneKind.GameLoading when !_gameEntryPending:
			case SceneKind.Game:
				var gameAction = _gameScene.Update(
					frameTime,
					_networkReady && _networkClient.Stage == ConnectionStage.Game
					    && _activeScene == SceneKind.Game && !_gameLogoutPending,
					_settings.SmoothMovement,
					HeldModifiers.HasFlag(Keys.Shift),
					HeldModifiers.HasFlag(Keys.Alt));
				ProcessGameAction(gameAction);
				if (_networkReady && _networkClient.Stage == ConnectionStage.Game
				    && !_gameLogoutPending)
				{
					_gameScene.PumpTicketLogs(_networkClient.Send);
				}
				if (observing)
				{
					_observationSession!.Scene.UpdateObservation(frameTime, _settings.SmoothMovement);
					if (!minimized)
					{
						_observationSession.Scene.DrawObservation(_graphicsDevice);
					}
				}
				else if (!minimized)
				{
					_gameScene.Draw(_graphicsDevice);
				}
				break;
			// Reached only when GameLoading still has entry pending; the select scene stays on
			// screen meanwhile.
			case SceneKind.GameLoading:
				if (observing)
				{
					_observationSession!.Scene.UpdateObservation(frameTime, _settings.SmoothMovement);
					if (!minimized)
					{
						_observationSession.Scene.DrawObservation(_graphicsDevice);
					}
				}
				else if (!minimized)
				{
					_selectScene.Draw(_graphicsDevice, ClientSize);
				}
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
		if (minimized)
		{
			// Drawing is skipped while minimized, but the loop stays cooperative and waits.
			WaitWithoutPresentation();
			return;
		}
		// Overlays are drawn after the scene in the order below, so later ones appear on top and
		// the message box ends up topmost.
		var palette = CurrentPalette;
		_messagePalette = palette;
		_downloadOverlay.Draw(_graphicsDevice, CurrentViewport, palette,
			_activeScene == SceneKind.Game
			|| (_activeScene == SceneKind.GameLoading && !_gameEntryPending));
		if (_rankingWindow.IsOpen)
		{
			_rankingWindow.Draw(_graphicsDevice, CurrentViewport, palette);
		}
		if (_observationSession != null)
		{
			_observationControls.Draw(_graphicsDevice, CurrentViewport, palette);
		}
		if (_settingsWindow.IsOpen)
		{
			_settingsWindow.Draw(_graphicsDevice, palette, _activeScene != SceneKind.Game);
		}
		if (_keyBindingsWindow.IsOpen)
		{
			_keyBindingsWindow.Draw(_graphicsDevice, palette);
		}
		if (_patchNotesWindow.IsOpen)
		{
			_patchNotesWindow.Draw(_graphicsDevice, CurrentViewport, palette);
		}
		if (_messageBox.IsOpen)
		{
			_messageBox.Draw(_graphicsDevice, CurrentViewport, _messagePalette);
		}
		CaptureRequestedScreenshot();
		_graphicsDevice.Present(_settings.FrameRate == FrameRateMode.VSync);
		// Login diagnostics are finished after Present, so the final timestamp includes the first
		// presented frame of the populated screen.
		if (_loginPresentationDiagnostics is { } loginPresentation)
		{
			_networkClient.CompleteLoginDiagnostics(
				loginPresentation.CharacterCount,
				loginPresentation.PopulationStartedAt,
				loginPresentation.PopulationCompletedAt,
				Stopwatch.GetTimestamp());
			_loginPresentationDiagnostics = null;
		}
		// EndFrame only yields a completed frame at intervals, and the title is rebuilt only then.
		var frame = _frameMetrics.EndFrame(out var frameMilliseconds);
		var scene = _activeScene switch
		{
			SceneKind.Login => "Login",
			SceneKind.Select => "Select",
			SceneKind.GameLoading => "GameLoading",
			SceneKind.Game => "Game",
			_ => throw new ArgumentOutOfRangeException()
		};
		_frameDiagnostics.RecordFrame(scene, _settings.FrameRate, frameMilliseconds, frame);
		if (frame is { } completedFrame)
		{
			var rebuildCount = _loginScene.CacheRebuildCount
				+ (_selectScene?.CacheRebuildCount ?? 0L)
				+ _settingsWindow.CacheRebuildCount
				+ _patchNotesWindow.CacheRebuildCount
				+ _messageBox.CacheRebuildCount;
			// The counters are cumulative; their difference since the last completed frame gives
			// rebuilds in that interval.
			var rebuildsThisSecond = rebuildCount - _lastUiCacheRebuildCount;
			_lastUiCacheRebuildCount = rebuildCount;
			var networkDiagnostic = _networkClient.CaptureDiagnosticSnapshot(Stopwatch.GetTimestamp());
			var label = _activeScene switch
			{
				SceneKind.Login when _loginScene.LoginAvailable =>
					$"PrivoRa | Login | {_loginScene.ThemeName} | {_loginScene.LanguageName} | "
					+ $"{completedFrame.FramesPerSecond:N0} FPS | {completedFrame.AverageFrameMilliseconds:N2} ms | "
					+ $"Max {completedFrame.MaximumFrameMilliseconds:N1} ms | UI R {rebuildsThisSecond}",
				SceneKind.Login =>
					$"PrivoRa | {(_connectionRetryEnabled ? "Connecting..." : "Update Required")} | "
					+ $"{completedFrame.FramesPerSecond:N0} FPS | {completedFrame.AverageFrameMilliseconds:N2} ms | "
					+ $"Max {completedFrame.MaximumFrameMilliseconds:N1} ms",
				SceneKind.Select =>
					$"PrivoRa | Select | {_selectScene.ProfileName} | {_selectScene.LanguageName} | "
					+ $"{completedFrame.FramesPerSecond:N0} FPS | {completedFrame.AverageFrameMilliseconds:N2} ms | "
					+ $"Max {completedFrame.MaximumFrameMilliseconds:N1} ms | UI R {rebuildsThisSecond}",
				SceneKind.GameLoading =>
					$"PrivoRa | Loading | "
					+ $"{completedFrame.FramesPerSecond:N0} FPS | {completedFrame.AverageFrameMilliseconds:N2} ms | "
					+ $"Max {completedFrame.MaximumFrameMilliseconds:N1} ms | UI R {rebuildsThisSecond}",
				SceneKind.Game =>
					$"PrivoRa | Game | {completedFrame.FramesPerSecond:N0} FPS | "
					+ $"{completedFrame.AverageFrameMilliseconds:N2} ms | "
					+ $"Max {completedFrame.MaximumFrameMilliseconds:N1} ms | UI R {rebuildsThisSecond}",
				_ => throw new ArgumentOutOfRangeException()
			};
			Text = label + FormatNetworkDiagnosticTitle(networkDiagnostic);
		}
		_frameLimiter.Wait(_settings.FrameRate);
	}

	/// <summary>
	/// Returns an empty suffix while disconnected. Otherwise the connection time is split into
	/// whole hours, minutes and seconds; for example, 3725 seconds gives 3725/3600=1, 3725/60%60=2
	/// and 3725%60=5, shown as "01:02:05".
	/// </summary>
	private static string FormatNetworkDiagnosticTitle(ClientNetworkDiagnosticSnapshot snapshot)
	{
		// These counters add fixed timing context without another client probe, log write,
		// allocation, or cadence hook.
		if (!snapshot.Connected)
		{
			return string.Empty;
		}
		var seconds = (long)snapshot.ConnectionElapsed.TotalSeconds;
		var hours = seconds / 3600L;
		var minutes = seconds / 60L % 60L;
		var wholeSeconds = seconds % 60L;
		return $" | Conn {hours:D2}:{minutes:D2}:{wholeSeconds:D2} | RX #{snapshot.LastReceivedPacketNumber}";
	}

	/// <summary>
	/// Setting the probe time to zero makes the next frame's probe due at once, since any timestamp
	/// is at least zero. Interlocked is used so another thread can make this call.
	/// </summary>
	private void NotifyProgramUpdateReady()
	{
		// The patch worker can prepare this transaction while startup UI is still loading;
		// resetting the probe time lets the restart be noticed promptly.
		Interlocked.Exchange(ref _nextUpdateProbe, 0);
	}

	/// <summary>
	/// Probes at most once a second for a pending installation and, if found, saves a recovery
	/// snapshot and launches the updater. Returns true only when the handoff started and the form
	/// is closing. Probing is skipped while closing, counting down a reconnect, stopped, on a
	/// development root, or in an account stage with the network ready.
	/// </summary>
	private bool TryApplyProgramUpdate()
	{
		if (!_closeAfterLogout && _reconnectCountdown is null && !_programUpdatesStopped
		    && !ClientAssetPaths.UsesDevelopmentRoot
		    && !(_networkReady && _networkClient.Stage is ConnectionStage.CharacterSelection or ConnectionStage.GameLoading or ConnectionStage.Game))
		{
			var now = Stopwatch.GetTimestamp();
			if (now >= _nextUpdateProbe)
			{
				// The next probe time is set before any work, so a busy lock, a failed launch or
				// an exception waits one second before trying again.
				_nextUpdateProbe = now + Stopwatch.Frequency;
				string? snapshot = null;
				try
				{
					// The disposable broker keeps only last update metadata. A pending installation remains
					// the game startup owner until the live client is ready to begin that exact file window.
					bool installationPending;
					using (var entry = InstallationUpdate.TryEnter(ClientAssetPaths.Root))
					{
						if (entry is null)
						{
							// Another instance holds the update; retried on a later frame.
							return false;
						}
						installationPending = File.Exists(Path.Combine(
							ClientAssetPaths.Root, "Patch", "ReadyState.bin"))
							|| InstallationUpdate.Read(ClientAssetPaths.Root) is { Completed: false };
					}
					if (!installationPending)
					{
						return false;
					}
					// Non-account screens have no session secrets. The event pump never performs a protocol
					// flush/wait; if account metadata cannot be saved, the update remains safely pending.
					switch (_startupRecovery)
					{
						case { } pendingRecovery when !_clientInitialized:
							snapshot = pendingRecovery.Recovery.Save(ClientAssetPaths.Root,
								pendingRecovery.Account, pendingRecovery.Password);
							break;
						case var _ when _resumeSession && _resumeCharacterId is { } characterId:
							snapshot = new SessionRecovery(characterId, _resumeStartGame,
								_loginScene.RememberDetails, _resumeAutoPlay,
								_settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot),
								_settings.ServerPort, _externalCredential?.Provider ?? SignInProvider.Password)
									.Save(ClientAssetPaths.Root, _loginScene.Account,
										_externalCredential?.Token ?? _loginScene.Password);
							break;
						case var _ when _activeScene == SceneKind.Select
						    && _selectScene?.SelectedCharacter is { } selectedCharacter:
							// The saved list remains authoritative across restart; recovery only selects it.
							snapshot = new SessionRecovery(selectedCharacter.Id, false, _loginScene.RememberDetails, null,
								_settings.ResolveServerAddress(ClientAssetPaths.UsesDevelopmentRoot),
								_settings.ServerPort, _externalCredential?.Provider ?? SignInProvider.Password)
									.Save(ClientAssetPaths.Root, _loginScene.Account,
										_externalCredential?.Token ?? _loginScene.Password);
							break;
					}
					if (ProgramUpdate.TryLaunch(snapshot))
					{
						_updateHandoff = true;
						Close();
						return true;
					}
					// The launch did not happen, so the manifest is refreshed and the next probe
					// looks again.
					PatchClient.RefreshManifest();
				}
				catch (Exception exception)
				{
					ClientCrashReporter.LogRecoverable(exception, "Handing off the game update.");
					_programUpdatesStopped = true;
					var stoppedMessage = "The game update could not continue. " + exception.Message;
					// After initialization the stop is shown through the login flow. Before it,
					// the message is kept for InitializeClient to show.
					if (_clientInitialized)
					{
						CancelRecovery(stoppedMessage);
					}
					else
					{
						_startupRecoveryFailure = stoppedMessage;
					}
				}
				finally
				{
					// A snapshot that was written but not handed to a running updater is deleted,
					// so a later start cannot resume from it.
					if (!_updateHandoff && snapshot != null)
					{
						SessionRecovery.Delete(ClientAssetPaths.Root, snapshot);
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Only acts during automatic resume. It rewrites the body of the existing recovery message, or
	/// opens a new one and remembers its id when that message is gone.
	/// </summary>
	private void RecoveryStatus(string message)
	{
		if (!_resumeSession)
		{
			return;
		}
		var recoveryText = message + "\n\nPress Escape to cancel automatic recovery.";
		if (!_messageBox.UpdateBody(_recoveryMessageId, recoveryText))
		{
			_recoveryMessageId = ShowMessage("Reconnecting", recoveryText, false);
		}
	}

	/// <summary>
	/// Ends automatic recovery and returns to login. With no reason (a user cancel), a fresh
	/// connection is scheduled three seconds later if the network client has already stopped. With
	/// a reason, retries stay off and the reason is shown.
	/// </summary>
	private void CancelRecovery(string? reason = null)
	{
		_recoveryCancelled = true;
		_connectAfterRecoveryCancel = reason is null;
		_networkReady = false;
		_authenticationPending = false;
		_loginScene.SetLoginAvailable(false);
		// Cancelling stops both socket generations before showing login, so an automatic
		// retry cannot re-arm recovery afterward.
		StopSessionResume();
		_connectionRetryEnabled = false;
		_nextConnectionAttempt = 0;
		_pendingAuthentication = null;
		_networkClient.Disconnect(true);
		ReturnToLogin();
		_loginScene.SetStatus(LoginStatus.None);
		if (!_networkClient.IsRunning && _connectAfterRecoveryCancel)
		{
			_recoveryCancelled = false;
			_connectionRetryEnabled = true;
			_nextConnectionAttempt = Stopwatch.GetTimestamp() + 3 * Stopwatch.Frequency;
		}
		if (reason != null)
		{
			ShowMessage("Recovery stopped", reason, false);
		}
	}

	/// <summary>
	/// Handles the Win32 messages this client needs itself before default processing. The IME
	/// association is resynchronized on every message once startup has enabled it.
	/// </summary>
	protected override void WndProc(ref System.Windows.Forms.Message message)
	{
		if (_imeInputReady)
		{
			SynchronizeImeAssociation();
		}
		switch (message.Msg)
		{
			case 0x112 when (message.WParam.ToInt64() & 0xfff0) == 0xf100 && message.LParam == IntPtr.Zero:
				// Alt+Space (SC_KEYMENU, WParam 0xF100) would otherwise open this small
				// window's modal system menu during an Alt key repeat and break the
				// game-owned timestep. Eating exactly that keyboard activation protects UI
				// scale plus every fullscreen mode; a positive point is the mouse menu path.
				message.Result = IntPtr.Zero;
				return;
			// WM_INPUTLANGCHANGE while a text field has focus drops any open composition and
			// schedules the IME association to be rebuilt for the new language.
			case 0x51 when ActiveSceneHasTextInputFocus:
				CancelActiveComposition();
				_handlesImeComposition = false;
				ImeInput.ScheduleAssociationRefresh();
				break;
			// WM_IME_STARTCOMPOSITION is only taken over when the focused control accepts a
			// composition; otherwise it falls through to default handling.
			case 0x10d when BeginActiveComposition():
				_handlesImeComposition = true;
				PositionImeCandidate();
				// Eating Start is what delivers End. Its return value is consequently a reliable DefWindowProc signal.
				message.Result = IntPtr.Zero;
				return;
			case 0x10f:
				// Only consume IME messages while the client already owns a Start; Alt chording remains native.
				if (_handlesImeComposition)
				{
					// When one WM_IME_COMPOSITION carries both a result and new composition text,
					// the result is committed first and a new composition is begun for the
					// remaining text.
					var composition = ImeInput.Read(Handle, (int)message.LParam.ToInt64());
					if (composition.HasResult)
					{
						CommitActiveComposition(composition.Result!);
					}
					if (composition.HasComposition)
					{
						if (composition.HasResult)
						{
							BeginActiveComposition();
						}
						UpdateActiveComposition(composition.Composition!, composition.Cursor);
					}
					PositionImeCandidate();
					message.Result = IntPtr.Zero;
					return;
				}
				break;
			// WM_IME_ENDCOMPOSITION is consumed only when this client owns the composition.
			case 0x10e when _handlesImeComposition:
				CancelActiveComposition();
				_handlesImeComposition = false;
				message.Result = IntPtr.Zero;
				return;
			// WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE bracket a user move or resize; the flag tells
			// the DPI handler to follow the system's suggested rectangle.
			case 0x231:
				_inSizeMove = true;
				break;
			case 0x232:
				_inSizeMove = false;
				// A MessageBox, selector or drag-and-drop can move the window to a monitor with another
				// DPI. One retained renderer is kept, so the resolution size is synchronized immediately.
				ApplyDpiSizing(CurrentDpi);
				if (FormBorderStyle != FormBorderStyle.None)
				{
					SetClientResolution(_settings.Resolution);
				}
				break;
			case 0x2e4 when FormBorderStyle != FormBorderStyle.None:
			{
				// This toolkit's WM_GETDPISCALEDSIZE point conversion truncates fractions; DPIUNAWARE then
				// emits a 1px void beside the client. DPI_AWARENESS_V2's ceiling makes it exact.
				var dpi = (int)(message.WParam.ToInt64() & 0xffff);
				var logical = ScaleForDpi(WindowResolutionExtensions.ToLogicalSize(_settings.Resolution), dpi);
				var createParameters = CreateParams;
				var frame = new NativeRectangle { Left = 0, Top = 0, Right = logical.Width, Bottom = logical.Height };
				AdjustWindowRectExForDpi(ref frame, (uint)createParameters.Style, false,
					(uint)createParameters.ExStyle, (uint)dpi);
				Marshal.WriteInt32(message.LParam, 0, frame.Right - frame.Left);
				Marshal.WriteInt32(message.LParam, 4, frame.Bottom - frame.Top);
				message.Result = (IntPtr)1;
				return;
			}
			case 0x2e0:
			{
				// MessageBox.Show or the resolution selector can move this form to a monitor with another
				// scale. Resize the form, then keep the client target exact through the modal move loop.
				var dpi = (int)(message.WParam.ToInt64() & 0xffff);
				var suggested = Marshal.PtrToStructure<NativeRectangle>(message.LParam);
				base.WndProc(ref message);
				ApplyDpiSizing(dpi);
				if (FormBorderStyle == FormBorderStyle.None)
				{
					// Exact borderless has no retained resolution client. Windows can move it between
					// monitor scales while minimized, and dialog restore must resume at that monitor's pixels.
					Bounds = Screen.FromControl(this).Bounds;
				}
				else if (_inSizeMove)
				{
					SetWindowPos(Handle, 0, suggested.Left, suggested.Top,
						suggested.Right - suggested.Left, suggested.Bottom - suggested.Top, 0x0014);
				}
				else
				{
					SetClientResolution(_settings.Resolution, dpi);
				}
				return;
			}
		}
		base.WndProc(ref message);
	}

	/// <summary>
	/// During GameLoading or Game with the network ready, each close is cancelled. Only the first
	/// starts the logout and the five-second deadline; later closes just cancel again. ProcessFrame
	/// closes for good once _closingFinal is set after the deadline, and update handoffs bypass
	/// this.
	/// </summary>
	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		// Closing with an active account session first leaves the session and waits for
		// the disconnect response, bounded by the close deadline.
		if (!_updateHandoff && !_closingFinal && _clientInitialized && _networkReady
		    && _networkClient.Stage is ConnectionStage.GameLoading or ConnectionStage.Game)
		{
			e.Cancel = true;
			if (!_closeAfterLogout)
			{
				_closeAfterLogout = true;
				_closeDeadline = Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency;
				// User Logout is the generation boundary: any simultaneous Socket close or Auto
				// Recovery UI cannot create a reconnect candidate after this point.
				StopSessionResume();
				BeginGameLogout();
			}
		}
		base.OnFormClosing(e);
	}
	/// <summary>
	/// Detaches handlers and disposes owned objects. Objects created by InitializeClient are
	/// touched only when it ran. Scenes and windows are disposed before the audio, texture cache
	/// and graphics device they were built on.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			ClientSizeChanged -= ResizeGraphics;
			KeyDown -= HandleKeyDown;
			KeyUp -= HandleKeyUp;
			KeyPress -= HandleKeyPress;
			MouseDown -= HandleMouseDown;
			MouseMove -= HandleMouseMove;
			MouseWheel -= HandleMouseWheel;
			MouseUp -= HandleMouseUp;
			MouseLeave -= HandleMouseLeave;
			Activated -= HandleActivated;
			Deactivate -= HandleDeactivate;
			_bootstrapView?.Dispose();
			_externalBrowserSession?.Dispose();
			_networkClient.Dispose();
			_observationSession?.Dispose();
			if (_clientInitialized)
			{
				// UiButtonFeedback.Activated is a static event, so leaving this handler attached
				// would keep this form reachable after disposal.
				UiButtonFeedback.Activated -= PlayButtonClick;
				ImeInput.Release(Handle);
				_messageBox.Dispose();
				_downloadOverlay.Dispose();
				_patchNotesWindow.Dispose();
				_rankingWindow.Dispose();
				_observationControls.Dispose();
				_keyBindingsWindow.Dispose();
				_settingsWindow.Dispose();
				_gameScene?.Dispose();
				_selectScene?.Dispose();
				_loginScene.Dispose();
				_audioDevice.Dispose();
				_mapTextureCache.Dispose();
				_graphicsDevice.Dispose();
			}
			_frameDiagnostics.Dispose();
			_networkDiagnostics.Dispose();
			_incidents.Dispose();
			ClientCrashReporter.Incidents = null;
		}
		base.Dispose(disposing);
	}
	/// <summary>
	/// Plays the shared click sound read at startup, at the system-sounds volume.
	/// </summary>
	private void PlayButtonClick()
	{
		_audioDevice.PlaySystemSound(_clickSound);
	}
}
