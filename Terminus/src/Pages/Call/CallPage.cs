/*
 * Runs a call screen through its incoming, outgoing and active phases. The waiting phases play a
 * looping ringtone and start a timeout that ends the call and returns to CallsPage. Accepting or
 * answering switches to the active phase, which asks for permissions, waits for call data and
 * drives the WebView's JavaScript to connect and start the call. Every way of ending a call
 * (local, JavaScript, hub, poll) passes through one close routine guarded by _isClosingCallPage.
 * That routine clears the shared CallSettings call fields. Dispose tears down timers,
 * subscriptions and the WebView bridge.
 */
using Plugin.Maui.Audio;
using System;
using System.Text.Json;
using Terminus.BLL.Interfaces;
using Terminus.Helpers;
using Terminus.Settings;
using System.Threading;
using CallSettings = Terminus.Settings.Settings.CallSettings;

namespace Terminus.Pages.Call;

//  ██████╗  █████╗ ██╗     ██╗         ██████╗  █████╗  ██████╗ ███████╗
//  ██╔════╝ ██╔══██╗██║     ██║         ██╔══██╗██╔══██╗██╔════╝ ██╔════╝
//  ██║      ███████║██║     ██║         ██████╔╝███████║██║  ███╗█████╗
//  ██║      ██╔══██║██║     ██║         ██╔═══╝ ██╔══██║██║   ██║██╔══╝
//  ╚██████╗ ██║  ██║███████╗███████╗    ██║     ██║  ██║╚██████╔╝███████╗
//   ╚═════╝ ╚═╝  ╚═╝╚══════╝╚══════╝    ╚═╝     ╚═╝  ╚═╝ ╚═════╝ ╚══════╝

public partial class CallPage : IDisposable
{
	/// <summary>
	/// OnBackButtonPressed chooses reject, cancel or end according to this phase.
	/// </summary>
	private enum CallPageState { Incoming, Outgoing, Active }

	/// <summary>
	/// IncomingCall is set to "true" here, and Connect later reads it to take the answerer role.
	/// </summary>
	private async Task StartIncomingStateAsync()
	{	
		WaitingOverlay.IsVisible = true;
		IncomingActions.IsVisible = true;
		OutgoingActions.IsVisible = false;
		WaitingCallStatusLabel.Text = "Calling...";
		IncomingCall = "true";
		
		//If app is in background, start SignalR Hub connection again if not started yet
		if (FromBackground?.ToLowerInvariant() == "true")
		{
			// A failed hub restart is only logged, so the ringtone and the incoming timeout still
			// start.
			try
			{
				await _slackLogger.LogAsync("Reinitializing SignalR from background...");
				await _mergeService.StartTasksAsync();
			}
			catch (Exception ex)
			{
				await _slackLogger.LogAsync("Failed to reconnect SignalR from background: " + ex.Message);
			}
		}

		await StartRingAsync("incoming_ring.mp3");
		StartIncomingVibrationAndTimeout();
	}

	private async Task StartOutgoingStateAsync()
	{
		WaitingOverlay.IsVisible = true;
		IncomingActions.IsVisible = false;
		OutgoingActions.IsVisible = true;
		WaitingCallStatusLabel.Text = "Calling...";
		IncomingCall = "false";
		// _callRequestSent is set before the await, so a second entry while the first request is
		// pending cannot send CallFriendAsync again.
		if (!_isCallActive || _callRequestSent) return;
		_callRequestSent = true;
		await _centralHub.Calls.CallFriendAsync(UserName, CallMediaType);
		StartOutgoingTimeout();
	}

	/// <summary>
	/// Any current player is stopped first, so only one ringtone plays at a time; it loops at
	/// volume 0.8 until StopRing, and failures are logged.
	/// </summary>
	private async Task StartRingAsync(string fileName)
	{
		try
		{
			StopRing();
			var ringStream = await FileSystem.OpenAppPackageFileAsync(fileName);
			_ringPlayer = _audioManager.CreatePlayer(ringStream);
			_ringPlayer.Loop = true;
			_ringPlayer.Volume = 0.8;
			_ringPlayer.Play();
		}
		catch (Exception ex)
		{
			await _slackLogger.LogAsync("Failed to start ring: " + ex.Message);
		}
	}

	/// <summary>
	/// Can be called when no player exists, because the null-conditional calls are then skipped;
	/// the field is cleared so a later StartRingAsync begins fresh.
	/// </summary>
	private void StopRing()
	{
		try
		{
			_ringPlayer?.Stop();
			_ringPlayer?.Dispose();
			_ringPlayer = null;
		}
		catch (Exception ex)
		{
			_slackLogger.LogAsync("Failed to stop ring: " + ex.Message);
		}
	}

	/// <summary>
	/// Waits _incomingTimerSeconds in the background, then on the main thread shows "Call ended",
	/// waits 2 s and navigates away; accept or reject calls CancelWaitingTimer, which ends the
	/// delay with a swallowed TaskCanceledException.
	/// </summary>
	private void StartIncomingVibrationAndTimeout()
	{
		CancelWaitingTimer();
		_waitingCallTimerCts = new CancellationTokenSource();
		var incomingToken = _waitingCallTimerCts.Token;
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(_incomingTimerSeconds), incomingToken);
				if (incomingToken.IsCancellationRequested) return;

				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					WaitingCallStatusLabel.Text = "Call ended";
					await Task.Delay(2000, incomingToken);
					await Shell.Current.GoToAsync("//CallsPage", false);
				});
			}
			catch (TaskCanceledException)
			{
			}
		});
	}

	/// <summary>
	/// Outgoing calls time out after a fixed 120 s plus a 2 s notice, after which the call is
	/// cancelled on the hub and the page leaves.
	/// </summary>
	private async void StartOutgoingTimeout()
	{
		CancelWaitingTimer();
		_waitingCallTimerCts = new CancellationTokenSource();
		var outgoingToken = _waitingCallTimerCts.Token;

		try
		{
			await StartRingAsync("outgoing_ring.mp3");
			// If the call was answered or cancelled while the ringtone was loading, the ringtone
			// that just started is stopped at once.
			if (outgoingToken.IsCancellationRequested)
			{
				StopRing();
				return;
			}
			await Task.Delay(TimeSpan.FromSeconds(120), outgoingToken);
			if (outgoingToken.IsCancellationRequested) return;

			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				WaitingCallStatusLabel.Text = "Call ended";
				await Task.Delay(2000, outgoingToken);
				// Checked again after the 2 s notice so that a call answered in that window is not
				// cancelled.
				if (outgoingToken.IsCancellationRequested) return;
				await _centralHub.Calls.CancelCallAsync(UserName);
				
				_isCallActive = false;
				await Shell.Current.GoToAsync("//CallsPage", false);
			});
		}
		catch (TaskCanceledException)
		{
		}
	}

	/// <summary>
	/// Cancels, disposes and nulls the timer source, so every waiting timer gets a new token and
	/// repeated calls do nothing.
	/// </summary>
	private void CancelWaitingTimer()
	{
		_waitingCallTimerCts?.Cancel();
		_waitingCallTimerCts?.Dispose();
		_waitingCallTimerCts = null;
	}

	public async Task StartRhythmicVibrationAsync(CancellationToken token, int timerSeconds)
	{
		// No-op: we don't want to loop vibration forever for the outgoing call.
		await Task.CompletedTask;
	}

	/// <summary>
	/// Replaces any earlier poll, then every 3 s asks the page script whether the connection is
	/// closed and callActive is false; if so, the page closes once and the loop stops.
	/// </summary>
	private void StartCallStatusPolling()
	{
		_callStatusPollingCts?.Cancel();
		_callStatusPollingCts?.Dispose();
		_callStatusPollingCts = new CancellationTokenSource();
		var token = _callStatusPollingCts.Token;

		_ = Task.Run(async () =>
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
					// The main-thread lambda reports its result through this captured flag.
					bool isClosed = false;
					await MainThread.InvokeOnMainThreadAsync(async () =>
					{
						if (!_isCallActive) return;
						
						// Safely poll JS: check if endCall was triggered externally without JS bridge
						var result = await WebRTCView.EvaluateJavaScriptAsync("typeof conn !== 'undefined' && conn && conn.state === 'closed' && typeof callActive !== 'undefined' && !callActive");
						// EvaluateJavaScriptAsync returns the result as a string, so a true
						// expression gives "true".
						if (result == "true")
						{
							isClosed = true;
						}
					});

					if (isClosed)
					{
						await CloseCallPageOnceAsync("poll");
						break;
					}
				}
				catch { }
				
				// This delay is outside the try, so cancelling the token throws out of the loop
				// and ends the task.
				await Task.Delay(3000, token);
			}
		}, token);
	}

	/// <summary>
	/// Interlocked.Exchange sets the flag to 1 and returns its old value, so only the first caller,
	/// from any end path, runs the close.
	/// </summary>
	private async Task CloseCallPageOnceAsync(string reason)
	{
		if (Interlocked.Exchange(ref _isClosingCallPage, 1) == 1)
			return;

		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			await CloseCallPageCoreAsync(reason);
		});
	}

	/// <summary>
	/// Stops all timers and the ringtone, asks the script to end the call, moves CURRENT_CALL_ID
	/// into PREVIOUS_CALL_ID and clears the other call fields.
	/// </summary>
	private async Task CloseCallPageCoreAsync(string reason)
	{
		_connectCts?.Cancel();
		_callStatusPollingCts?.Cancel();
		_callTimer?.Dispose();
		_callTimer = null;
		StopRing();
		CancelWaitingTimer();

		try
		{
			await WebRTCView.EvaluateJavaScriptAsync("endCall();");
		}
		catch { }
			WebRTCView.Source = "about:blank";

		CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
		CallSettings.Instance.CURRENT_CALL_ID = null;
		CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;
		CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
		CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;

		var currentLocation = Shell.Current.CurrentState?.Location?.OriginalString ?? "";
		// Navigation happens only while the CallPage is still shown, so a close cannot pull the
		// user away from another page.
		bool isCallPage = currentLocation.Contains("/CallPage");

		if (isCallPage)
		{
			await Shell.Current.GoToAsync("//CallsPage", false);
		}
	}
	
	/// <summary>
	/// Always returns true, so the back button never leaves the page directly.
	/// </summary>
	protected override bool OnBackButtonPressed()
	{
		if (_pageState == CallPageState.Incoming)
		{
			RejectIncomingCallAsync();
			return true;
		}

		if (_pageState == CallPageState.Outgoing)
		{
			CancelOutgoingCallAsync();
			return true;
		}

		EndCall();
		return true;
	}

	/// <summary>
	/// Permissions and call data are awaited before polling and Connect start; a cancelled token or
	/// missing data stops the switch after the UI has already changed.
	/// </summary>
	private async Task SwitchToActiveCallAsync(bool incoming, CancellationToken cancellationToken)
	{
		StopRing();
		CancelWaitingTimer();
		_pageState = CallPageState.Active;
		IncomingCall = incoming ? "true" : "false";
		WaitingOverlay.IsVisible = false;
		IncomingActions.IsVisible = false;
		OutgoingActions.IsVisible = false;

		await EnsureCallPermissionsAsync();
		if (cancellationToken.IsCancellationRequested) return;
		if (!await WaitForCallDataAsync(3000, cancellationToken)) return;

		// For example, a unique id "x-Audio-7" gives IsAudio true because the comparison ignores
		// case.
		IsAudio = CallSettings.Instance.CURRENT_CALL_UNIQUE_ID.Contains("audio", StringComparison.OrdinalIgnoreCase);
		StartCallStatusPolling();
		await Connect(cancellationToken);
	}

	/// <summary>
	/// Requests are made only when not already granted, and the results are not checked.
	/// </summary>
	private static async Task EnsureCallPermissionsAsync()
	{
		var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
		if (cameraStatus != PermissionStatus.Granted)
		{
			await Permissions.RequestAsync<Permissions.Camera>();
		}

		var micStatus = await Permissions.CheckStatusAsync<Permissions.Microphone>();
		if (micStatus != PermissionStatus.Granted)
		{
			await Permissions.RequestAsync<Permissions.Microphone>();
		}
	}

	private async void AcceptIncomingCall(object sender, EventArgs args)
	{
		await AcceptIncomingCallAsync();
	}

	private async Task AcceptIncomingCallAsync()
	{
		try
		{
			CancelWaitingTimer();
			StopRing();

			CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = UniqueParticipantCallId;
			CallSettings.Instance.CURRENT_CALL_USER_USERNAME = UserName;
			// For example, an id containing "VIDEO" gives "video"; any id without it gives
			// "audio".
			var type = UniqueParticipantCallId.Contains("video", StringComparison.OrdinalIgnoreCase) ? "video" : "audio";
			
			// The accept request is started before the local switch and awaited afterwards, so
			// both run at once.
			var acceptTask = _centralHub.Calls.AcceptVideoCall(UserName, Name, SessionKey, SessionNonce, type);

			await SwitchToActiveCallAsync(true, _connectCts?.Token ?? CancellationToken.None);
			await acceptTask;
		}
		catch (Exception ex)
		{
			await _slackLogger.LogAsync("Failed On accept call: " + ex.Message);
		}
	}

	private async void RejectIncomingCall(object sender, EventArgs args)
	{
		await RejectIncomingCallAsync();
	}

	/// <summary>
	/// Only stops the ring and timer and tells the hub; no navigation happens here.
	/// </summary>
	private async Task RejectIncomingCallAsync()
	{
		CancelWaitingTimer();
		StopRing();

		_centralHub.Calls.RejectVideoCall(UserName);
	}

	private async void CancelOutgoingCall(object sender, EventArgs e)
	{
		await CancelOutgoingCallAsync();
	}

	private async Task CancelOutgoingCallAsync()
	{
		CancelWaitingTimer();
		StopRing();
		await _centralHub.Calls.CancelCallAsync(UserName);
		
		_isCallActive = false;
		await Shell.Current.GoToAsync("//CallsPage", false);
	}

	/// <summary>
	/// Unlike CancelOutgoingCallAsync, this leaves without sending anything to the hub.
	/// </summary>
	private async Task RejectOutgoingCallAsync()
	{
		CancelWaitingTimer();
		StopRing();
		_isCallActive = false;
		await Shell.Current.GoToAsync("//CallsPage", false);
	}

	/// <summary>
	/// JSON serialisation yields a quoted string literal with quotes and backslashes escaped, so
	/// values can be placed into script text.
	/// </summary>
	private static string ToJsString(string? value)
	{
		return JsonSerializer.Serialize(value ?? string.Empty);
	}

	/// <summary>
	/// Connect to Peerjs
	/// </summary>
	/// <returns></returns>
	private async Task Connect(CancellationToken cancellationToken)
	{
		try
		{
			// Wait for backend assignment of participant unique ID.
			var attempts = 0;
			// Waits at most 10 × 300 ms, about 3 s, and carries on even if the id is still null.
			while (CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID == null && attempts < 10)
			{
				await Task.Delay(300);
				if (cancellationToken.IsCancellationRequested) return;
				attempts++;
			}

			// Wait for JS injection
			while (!cancellationToken.IsCancellationRequested)
			{
				// There is no attempt limit; only cancellation ends this wait.
				if (await WebRTCView.EvaluateJavaScriptAsync("typeof init !== 'undefined'") == "true") break;
				await Task.Delay(500);
			}

			if (cancellationToken.IsCancellationRequested) return;
			// The window.E2EE guard lets this run without error when the script defines no E2EE
			// object.
			await WebRTCView.EvaluateJavaScriptAsync($"window.E2EE && window.E2EE.setKey({ToJsString(SessionKey)},{ToJsString(SessionNonce)})");

			//JS call the init function in the index.html file.
			if (cancellationToken.IsCancellationRequested) return;
			if (IncomingCall == "true")
			{
				// Answerer (incoming call, video: video or audio: audio)
				await WebRTCView.EvaluateJavaScriptAsync($"init({ToJsString(CallSettings.Instance.CURRENT_CALL_UNIQUE_ID)});");
			}
			else
			{
				// Caller side (video: video or audio: audio)
				if (cancellationToken.IsCancellationRequested) return;
				await WebRTCView.EvaluateJavaScriptAsync($"init({ToJsString(CallSettings.Instance.CURRENT_CALL_UNIQUE_ID)});");
				// The caller calls startCall only after its peer is open; a timeout or
				// cancellation skips startCall.
				if (!await WaitForPeerOpenAsync(cancellationToken)) return;
				if (cancellationToken.IsCancellationRequested) return;
				// Wait for peer to open so remote can answer immediately without audio clipping
				await WebRTCView.EvaluateJavaScriptAsync($"startCall({ToJsString(CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID)});");
			}

			await Task.Delay(500);
		}
		catch (Exception ex)
		{
			await _slackLogger.LogAsync(ex.Message);
		}
	}

	/// <summary>
	/// Polls 40 times at 100 ms intervals; cancelling during a delay throws to Connect, which logs
	/// it.
	/// </summary>
	private async Task<bool> WaitForPeerOpenAsync(CancellationToken cancellationToken)
	{
		var maxAttempts = 40; // ~4 seconds
		for (var attempt = 0; attempt < maxAttempts; attempt++)
		{
			if (cancellationToken.IsCancellationRequested) return false;
			var jsResult = await WebRTCView.EvaluateJavaScriptAsync("typeof peer !== 'undefined' && !!(peer && peer.open)");
			if (jsResult == "true") return true;
			await Task.Delay(100, cancellationToken);
		}
		await _slackLogger.LogAsync("Peer open timeout before call start/listen.");
		return false;
	}

	/// <summary>
	/// Both mic buttons are updated together, and the new state is passed to the script as the text
	/// 'true' or 'false'.
	/// </summary>
	private async void ToggleMicClick(object sender, EventArgs e)
	{
		IsAudioActive = IsAudioActive ? false : true;
		MicBtn.Source = IsAudioActive ? "callmic.png" : "mic_off.png";
		MicAudioBtn.Source = IsAudioActive ? "callmic.png" : "mic_off.png";

		//webview method used in the access js file.//
		await WebRTCView.EvaluateJavaScriptAsync($"toggleAudio('{IsAudioActive.ToString().ToLower()}');");
	}

	private async void ToggelCameraClick(object sender, EventArgs e)
	{
		IsVideoActive = IsVideoActive ? false : true;
		CamBtn.Source = IsVideoActive ? "callcamlite.png" : "videocam_off.png";

		//JS webview method used in the access js file.//
		await WebRTCView.EvaluateJavaScriptAsync($"toggleVideo('{IsVideoActive.ToString().ToLower()}');");
	}

	private void EndCallClick(object sender, EventArgs e)
	{
		EndCall();
	}

	/// <summary>
	/// Ends locally: the hub is told first, then the page closes.
	/// </summary>
	public async void EndCall()
	{
		// Local end triggers JS end and then hub-confirmed close.
		await EndCallFromLocalAsync("local");
	}

	/// <summary>
	/// Closes without sending EndCallAsync, through the same once-only guard.
	/// </summary>
	public async void EndCallByHub()
	{
		
		await CloseCallPageOnceAsync("hub");
	}

	public async void EndCallByJS()
	{
		// JS-triggered end runs local end flow (the only allowed exception path).
		await EndCallFromLocalAsync("js");
	}

	/// <summary>
	/// Shares the closing flag with CloseCallPageOnceAsync, so a hub or poll close cannot run
	/// alongside; a failed hub notification is ignored and the page still closes.
	/// </summary>
	private async Task EndCallFromLocalAsync(string reason)
	{
		if (Interlocked.Exchange(ref _isClosingCallPage, 1) == 1)
			return;

		_connectCts?.Cancel();
		_callStatusPollingCts?.Cancel();

		try
		{
			await _centralHub.Calls.EndCallAsync(UserName);
		}
		catch { }

		await CloseCallPageCoreAsync(reason);
	}

	// Set everything to null and clear memory from background process
	public void Dispose()
	{
		// Guarded so that a second Dispose returns at once.
		if (_disposed)
			return;

		_disposed = true;

		// Cancel polling
		_callStatusPollingCts?.Cancel();
		_callStatusPollingCts?.Dispose();
		_callStatusPollingCts = null;

		_connectCts?.Cancel();
		_connectCts?.Dispose();
		_connectCts = null;
		_callTimer?.Dispose();
		_callTimer = null;

		// Detaching navigation, hub, notification and bridge handlers keeps events from reaching
		// this page after disposal.
		Shell.Current.Navigated -= OnNavigated;
		_centralHub.Calls.Unsubscribe("calls");
		_centralHub.Calls.Unsubscribe("outgoingCall");
		_notificationEventService.Unsubscribe("events_call_page");
		StopRing();
		CancelWaitingTimer();

		WebView2Bridge.OnJsMessage -= HandleJsMessage;
		WebView2Bridge.Detach(WebRTCView);
	}
}
