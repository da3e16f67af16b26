/*
 * Runs one WebRTC audio or video call on iOS over a signaling client. Outgoing calls attach a
 * message handler, connect signaling, build a peer connection, add local tracks and then send an
 * offer. Incoming calls do the same setup and answer when an OFFER message arrives. Signaling
 * messages are cloned and processed one at a time under a semaphore, and remote ICE candidates
 * that arrive before the remote description are queued until it is applied. A nested delegate
 * sends local candidates, reports connection state and passes remote video tracks back. EndAsync
 * tears down capture, observers, peer connection, factory and signaling in that order, then raises
 * OnEnded.
 */
using System.Linq;
using System.Text.Json;
using AVFoundation;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Terminus.BLL.Services;
using Terminus.NativeHelper;

namespace Terminus;

/// <summary>
/// EndAsync clears the media and connection fields and resets the handler flag, so a later Start
/// call rebuilds them, but _mcId is readonly and stays the same for the whole life of an instance.
/// </summary>
public sealed class NativePeerCallSession : IAsyncDisposable
{
    /// <summary>
    /// Id is the AVCaptureDevice UniqueID, which SwitchCameraToAsync matches exactly. Name is the
    /// localized name, or "Camera" when that is null, followed by the position in parentheses.
    /// </summary>
    public sealed record CameraItem(string Id, string Name, AVCaptureDevicePosition Position);

    /// <summary>
    /// Raised through SetRemoteVideoTrack from the delegate callbacks, possibly twice for one
    /// track. A handler exception is caught and logged, not rethrown.
    /// </summary>
    public event Action<RTCVideoTrack>? OnRemoteVideoTrack;
    /// <summary>
    /// Raised once EnsureLocalMediaAsync has created and added the local video track, before the
    /// camera capturer exists or has started.
    /// </summary>
    public event Action<RTCVideoTrack>? OnLocalVideoTrack;
    /// <summary>
    /// Raised on every ICE change to Connected or Completed, so one call can raise it more than
    /// once, for example Connected followed by Completed.
    /// </summary>
    public event Action? OnConnected;
    /// <summary>
    /// Raised at the end of EndAsync, whether it was called directly, through DisposeAsync, or by a
    /// LEAVE, EXPIRE or DISCONNECT signaling message.
    /// </summary>
    public event Action? OnEnded;
    /// <summary>
    /// Receives every diagnostic line from the session and its delegate; with no subscriber the
    /// text is dropped. InitPeerConnection writes its two lines to the console instead.
    /// </summary>
    public event Action<string>? OnLog;

    private readonly PeerJsSignalingClient _sig;
    private readonly RTCConfiguration _rtcConfig;

    // === Camera control concurrency: avoid AVCapture deadlock ===
    private readonly SemaphoreSlim _captureLock = new(1, 1);
    /// <summary>
    /// Set when capture starts on a device. The initial path sets it before StartCapture; the
    /// switch path sets it only inside a successful start callback.
    /// </summary>
    private AVCaptureDevice? _currentCamDevice;

    /// <summary>
    /// Serializes HandleSignalMessageAsync. While an OFFER is awaiting SDP work, a CANDIDATE waits
    /// here, so it sees _remoteDescSet after the flush rather than a half-applied state.
    /// </summary>
    private readonly SemaphoreSlim _signalLock = new(1, 1);
    /// <summary>
    /// Kept so EndAsync can unsubscribe the exact delegate instance that was added to OnMessage.
    /// </summary>
    private Action<JsonElement>? _onMessageHandler;

    private RTCPeerConnectionFactory? _factory;
    private RTCPeerConnection? _pc;
    private string? _selfId;
    private string? _remoteId;
    private RTCVideoTrack? _remoteVideoHold;
    private RTCVideoTrack? _localVideoHold;
    private RTCAudioTrack? _audioTrack;
    private RTCVideoTrack? _videoTrack;
    private RTCCameraVideoCapturer? _capturer;
    private RTCVideoSource? _videoSource;
    /// <summary>
    /// "mc_" plus the first 10 hex characters of a hyphen-free GUID, giving a 13-character id. It
    /// is used as the outgoing connection id and as the fallback wherever _connectionId is null.
    /// </summary>
    private readonly string _mcId = "mc_" + Guid.NewGuid().ToString("N").Substring(0, 10);
    /// <summary>
    /// Outgoing calls set this to _mcId. An incoming OFFER overwrites it with the payload's id,
    /// while ANSWER and CANDIDATE messages only fill it when it is still null.
    /// </summary>
    private string? _connectionId;
    /// <summary>
    /// Remote candidates that arrived while _remoteDescSet was false. They are added in arrival
    /// order by FlushPendingCandidatesIfAny.
    /// </summary>
    private readonly List<RTCIceCandidate> _pendingCandidates = new();
    /// <summary>
    /// Set true only by FlushPendingCandidatesIfAny. It is reset to false by OnOfferAsync before a
    /// new remote offer is applied, and by EndAsync.
    /// </summary>
    private bool _remoteDescSet;
    private bool _handlerAttached;
    /// <summary>
    /// True when the own peer id mentions "audio" but not "video". It stops video setup and camera
    /// switching.
    /// </summary>
    private bool _onlyAudio;

    /// <summary>
    /// Reads a numeric field from text laid out as "key = value;" lines. For "bytesSent = 1234;"
    /// and key "bytesSent", the index moves past the key and " = ", stops at ';' and parses "1234".
    /// A missing key or unparsable text gives -1, which callers treat as "not found". The first
    /// case-insensitive occurrence of "key = " is used.
    /// </summary>
    private static long ExtractLong(string s, string key)
    {
        var i = s.IndexOf(key + " = ", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return -1;
        // Skips the key itself plus the three characters of " = ".
        i += key.Length + 3;
        var end = s.IndexOf(';', i);
        // A value with no terminating semicolon ends at the next newline, or failing that at the
        // end of the string.
        if (end < 0) end = s.IndexOf('\n', i);
        if (end < 0) end = s.Length;

        // Strips surrounding whitespace and double quotes, so "\"1234\"" also parses as 1234.
        var part = s.Substring(i, end - i).Trim().Trim('"');
        return long.TryParse(part, out var v) ? v : -1;
    }

    /// <summary>
    /// Same scan as ExtractLong, but returns the trimmed, unquoted text. A missing key gives an
    /// empty string rather than -1.
    /// </summary>
    private static string ExtractString(string s, string key)
    {
        var i = s.IndexOf(key + " = ", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return "";
        i += key.Length + 3;
        var end = s.IndexOf(';', i);
        if (end < 0) end = s.IndexOf('\n', i);
        if (end < 0) end = s.Length;
        return s.Substring(i, end - i).Trim().Trim('"');
    }

    /// <summary>
    /// Lists only built-in wide-angle cameras at any position, in the order the discovery session
    /// returns them. Any exception is logged, and the method returns an empty list instead of
    /// throwing.
    /// </summary>
    public IReadOnlyList<CameraItem> GetCameras()
    {
        try
        {
            var disc = AVCaptureDeviceDiscoverySession.Create(new[] { AVCaptureDeviceType.BuiltInWideAngleCamera }, AVMediaTypes.Video, AVCaptureDevicePosition.Unspecified);
            var list = (disc?.Devices ?? Array.Empty<AVCaptureDevice>()).Where(d => d != null).ToArray();
            return list.Select(d => new CameraItem(d.UniqueID, (d.LocalizedName ?? "Camera") + $" ({d.Position})", d.Position)).ToList();
        }
        catch (Exception ex)
        {
            Log("[MEDIA] GetCameras error: " + ex);
            return Array.Empty<CameraItem>();
        }
    }

    /// <summary>
    /// Only flips the track's enabled flag; the audio source and the sender stay in place. Before
    /// EnsureLocalMediaAsync has created the track, the call is logged and does nothing. It
    /// completes synchronously.
    /// </summary>
    public Task SetMicrophoneEnabledAsync(bool enabled)
    {
        if (_audioTrack is null) { Log("[MEDIA] mic: audioTrack=null"); return Task.CompletedTask; }
        _audioTrack.IsEnabled = enabled;
        Log("[MEDIA] mic enabled=" + enabled);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disabling the track leaves the camera capturer running. This is a no-op for audio-only calls
    /// and before video setup, because the track is null then.
    /// </summary>
    public Task SetCameraTrackEnabledAsync(bool enabled)
    {
        if (_videoTrack is null) { Log("[MEDIA] cam: videoTrack=null"); return Task.CompletedTask; }
        _videoTrack.IsEnabled = enabled;
        Log("[MEDIA] cam track enabled=" + enabled);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false for audio-only calls, before video is ready, for an unknown id, when there is
    /// no format, or on any caught exception. True means StartCapture was issued on the main
    /// thread, not that it succeeded: the outcome is only logged later in onStart.
    /// </summary>
    public async Task<bool> SwitchCameraToAsync(string cameraId, CancellationToken ct = default)
    {
        if (_onlyAudio)
        {
            Log("[MEDIA] SwitchCameraTo: only-audio call");
            return false;
        }

        if (_capturer is null || _videoTrack is null || _videoSource is null)
        {
            Log("[MEDIA] SwitchCameraTo: capturer/videoTrack/videoSource not ready");
            return false;
        }

        // The wait is outside the try, so a token cancelled at this point throws
        // OperationCanceledException to the caller. Concurrent switches queue here one at a time.
        await _captureLock.WaitAsync(ct);
        try
        {
            // This check sits inside the try, so a cancellation here is caught by the general
            // handler and turns into a false return instead of an exception.
            ct.ThrowIfCancellationRequested();

            var disc = AVCaptureDeviceDiscoverySession.Create(new[] { AVCaptureDeviceType.BuiltInWideAngleCamera }, AVMediaTypes.Video, AVCaptureDevicePosition.Unspecified);
            var devices = (disc?.Devices ?? Array.Empty<AVCaptureDevice>()).ToArray();

            // Only built-in wide-angle cameras are searched, the same set GetCameras lists, so ids
            // from GetCameras can match.
            var next = devices.FirstOrDefault(d => d.UniqueID == cameraId);
            if (next is null)
            {
                Log("[MEDIA] SwitchCameraTo: device not found id=" + cameraId);
                return false;
            }

            // best format (<= 720p, must support 24fps)
            AVCaptureDeviceFormat? best = null; long bestSz = -1;
            AVCaptureDeviceFormat? best1080 = null; long best1080Sz = -1;

            // Keeps formats whose frame-rate range contains 24. The largest pixel area within
            // 1280x720 goes to best, otherwise the largest within 1920x1080 goes to best1080, and
            // anything larger is ignored. With 640x480, 1280x720 and 1920x1080 all supporting 24,
            // best is 1280x720, because 921600 is more than 307200.
            foreach (var fmt in next.Formats ?? Array.Empty<AVCaptureDeviceFormat>())
            {
                var ranges = fmt.VideoSupportedFrameRateRanges;
                if (ranges is null || ranges.Length == 0) continue;
                // Needs a single range where min <= 24 <= max. A format offering only 30–60 fps is
                // skipped.
                if (!ranges.Any(r => r.MaxFrameRate >= 24 && r.MinFrameRate <= 24)) continue; // ← ios吃24

                var (w, h) = AVCaptureFormatUtil.GetDims(fmt);
                // Formats whose dimensions GetDims cannot read as positive are excluded from both
                // tiers.
                if (w <= 0 || h <= 0) continue;
                var sz = (long)w * h;

                // The bounds are landscape-shaped. A 720x1280 format fails this test, and since
                // its 1280 height exceeds 1080 it fails the next one too, so it is dropped.
                if (w <= 1280 && h <= 720)
                {
                    if (sz > bestSz) { bestSz = sz; best = fmt; }
                }
                else if (w <= 1920 && h <= 1080)
                {
                    if (sz > best1080Sz) { best1080Sz = sz; best1080 = fmt; }
                }
            }

            // fallback:优先720p,没有的话找1080p格式,再取第一个格式
            var picked = best ?? best1080 ?? next.Formats?.FirstOrDefault();
            if (picked is null) { Log("[MEDIA] SwitchCameraTo: no format found"); return false; }

            var (pw, ph) = AVCaptureFormatUtil.GetDims(picked);
            // The same 24 fps goes to StartCapture whichever format was picked, including the
            // unfiltered fallback.
            const int Fps = 24; // ★ 统一强制24fps,跟iOS一致
            Log($"[MEDIA] SwitchCameraTo -> {next.LocalizedName} pos={next.Position} format={pw}x{ph}@{Fps}");

            // Stop and start run on the main thread. Awaiting this keeps _captureLock held until
            // StartCapture has been called, though not until its callback fires.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    // stop old
                    try
                    {
                        // The stop callback only logs. StartCapture is issued right after, without
                        // waiting for the stop to finish.
                        _capturer.StopCapture(() => Log("[MEDIA] StopCapture done"));
                    }
                    catch (Exception ex)
                    {
                        Log("[MEDIA] StopCapture err: " + ex);
                    }

                    // start new
                    Action<NSError?> onStart = (NSError? err) =>
                    {
                        if (err != null)
                        {
                            Log("[MEDIA] SwitchCameraTo StartCapture error: " + err.LocalizedDescription);
                            return;
                        }
                        _currentCamDevice = next;
                        Log("[MEDIA] SwitchCameraTo capture started");
                        try
                        {
                            var pos = next.Position;

                            Log($"[MEDIA] (switch) ignore Conn orientation; wait ForceCaptureOrientation. pos={pos}");
                            // Mirroring is turned off for every camera position, the front camera
                            // included.
                            ForceCaptureOrientation(AVCaptureVideoOrientation.LandscapeLeft, mirrored: false);
                        }
                        catch (Exception ex)
                        {
                            Log("[MEDIA] SwitchCameraTo conn-log error: " + ex);
                        }
                    };
                    _capturer.StartCapture(next, picked, Fps, onStart);
                }
                catch (Exception ex)
                {
                    Log("[MEDIA] SwitchCameraTo mainthread error: " + ex);
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            Log("[MEDIA] SwitchCameraTo error: " + ex);
            return false;
        }
        finally
        {
            _captureLock.Release();
        }
    }


    /// <summary>
    /// Held so EndAsync can dispose it after the peer connection that uses it.
    /// </summary>
    private PcDelegate? _pcDelegate;

    // === iOS Stats Poller ===
    private Timer? _statsTimer;
    /// <summary>
    /// Lets StartStats skip creating a second timer when both OnOfferAsync and OnAnswerAsync call
    /// it, or when one of them runs more than once.
    /// </summary>
    private volatile bool _statsRunning;

    /// <summary>
    /// Notification observer tokens for the capture session. Each is added at most once, in
    /// EnsureLocalMediaAsync's start callback, and removed in EndAsync.
    /// </summary>
    private NSObject? _captureInterruptObs;
    private NSObject? _captureRuntimeErrObs;
    private NSObject? _captureInterruptEndObs;

    /// <summary>
    /// Ticks every 1.5 s, with the first tick 1.5 s after start. It returns early if already
    /// running, and StopStats clears the flag so a later call can start it again.
    /// </summary>
    void StartStats()
    {
        if (_statsRunning) return;
        _statsRunning = true;
        _statsTimer?.Dispose();
        _statsTimer = new Timer(StatsTick, null, TimeSpan.FromMilliseconds(1500), TimeSpan.FromMilliseconds(1500));
        Log("[STATS] started");
    }

    /// <summary>
    /// Disposing the timer stops future ticks, but a tick or GetStats callback already in progress
    /// can still log afterwards.
    /// </summary>
    void StopStats()
    {
        _statsRunning = false;
        _statsTimer?.Dispose();
        _statsTimer = null;
        Log("[STATS] stopped");
    }

    /// <summary>
    /// Runs on a timer thread. _pc is copied into a local once, so EndAsync setting the field to
    /// null does not affect a tick already past the check. The report is read in GetStats'
    /// asynchronous callback.
    /// </summary>
    void StatsTick(object? state)
    {
        try
        {
            var pc = _pc;
            if (pc is null) { Log("[STATS] pc=null"); return; }

            pc.GetStats(report =>
            {
                try
                {
                    // The statistics values are read through their text descriptions and parsed
                    // with ExtractString and ExtractLong, rather than through typed properties.
                    var dict = report?.Statistics as NSDictionary;
                    if (dict is null)
                    {
                        Log("[STATS] report=null or Statistics is not NSDictionary");
                        return;
                    }

                    long outBytes = -1, inBytes = -1;
                    string ice = "", dtls = "";

                    // A transport entry sets both counters whenever it has them, while the RTP
                    // entries only fill a counter still at -1. So if an outbound-rtp entry with
                    // 500 sent comes first and a transport entry with 800 sent comes later, 800 is
                    // logged.
                    foreach (NSObject keyObj in dict.Keys)
                    {
                        var v = (dict.ObjectForKey(keyObj)?.ToString() ?? "");
                        if (v.Length == 0) continue;

                        if (v.Contains("type = transport", StringComparison.OrdinalIgnoreCase))
                        {
                            ice = ExtractString(v, "iceState");
                            dtls = ExtractString(v, "dtlsState");

                            var inB = ExtractLong(v, "bytesReceived");
                            var outB = ExtractLong(v, "bytesSent");
                            if (inB >= 0) inBytes = inB;
                            if (outB >= 0) outBytes = outB;
                        }

                        if (outBytes < 0 && v.Contains("type = outbound-rtp", StringComparison.OrdinalIgnoreCase))
                        {
                            var outB = ExtractLong(v, "bytesSent");
                            if (outB >= 0) outBytes = outB;
                        }

                        if (inBytes < 0 && v.Contains("type = inbound-rtp", StringComparison.OrdinalIgnoreCase))
                        {
                            var inB = ExtractLong(v, "bytesReceived");
                            if (inB >= 0) inBytes = inB;
                        }
                    }

                    // -1 means no entry supplied that counter. Empty ice and dtls mean no
                    // transport entry was seen.
                    Log($"[STATS] ice={ice} dtls={dtls} outBytes={outBytes} inBytes={inBytes}");
                }
                catch (Exception ex)
                {
                    Log("[STATS] report err: " + ex);
                }
            });
        }
        catch (Exception ex)
        {
            Log("[STATS] tick err: " + ex);
        }
    }

    /// <summary>
    /// Attaches the handler before connecting, so any message raised once connected is seen. Local
    /// tracks are added before the offer is created so that the offer's SDP includes them.
    /// Cancellation from connect or media setup propagates.
    /// </summary>
    public async Task StartOutgoingAsync(string selfId, string remoteId, CancellationToken ct = default)
    {
        _selfId = selfId;
        _remoteId = remoteId;
        // The match is case-insensitive. "bob-audio" gives true, "bob-audio-video" gives false,
        // and "bob" gives false.
        _onlyAudio = selfId.Contains("audio", StringComparison.OrdinalIgnoreCase)
            && !selfId.Contains("video", StringComparison.OrdinalIgnoreCase);

        // This side picks the connection id for an outgoing call. A later ANSWER cannot replace
        // it, because OnAnswerAsync only fills a null id.
        _connectionId = _mcId;

        AttachSignalHandlerOnce();
        await _sig.ConnectAsync(selfId, null, ct);

        InitPeerConnection();
        await EnsureLocalMediaAsync(ct);
        await CreateAndSendOfferAsync(ct);
    }

    /// <summary>
    /// Leaves _remoteId unset and sends nothing. The call proceeds only when an OFFER arrives,
    /// whose src becomes _remoteId and whose payload triggers the answer.
    /// </summary>
    public async Task StartIncomingAsync(string selfId, CancellationToken ct = default)
    {
        _selfId = selfId;

        _onlyAudio = selfId.Contains("audio", StringComparison.OrdinalIgnoreCase)
            && !selfId.Contains("video", StringComparison.OrdinalIgnoreCase);

        AttachSignalHandlerOnce();
        await _sig.ConnectAsync(selfId, null, ct);

        InitPeerConnection();
        await EnsureLocalMediaAsync(ct);
    }

    /// <summary>
    /// Each step has its own try so one failure does not stop the rest. A second call finds the
    /// fields already null, repeats only the stats stop, the handler unhook and the disconnect, and
    /// raises OnEnded again.
    /// </summary>
    public async Task EndAsync()
    {
        try { StopStats(); } catch { }

        // 1) 关 timer / 关 capturer(先停前门,再摧毁)
        try { _capturer?.StopCapture(() => { }); } catch { }
        try
        {
            if (_captureInterruptObs is not null)
                NSNotificationCenter.DefaultCenter.RemoveObserver((NSObject)_captureInterruptObs);
            if (_captureInterruptEndObs is not null)
                NSNotificationCenter.DefaultCenter.RemoveObserver(_captureInterruptEndObs);
            if (_captureRuntimeErrObs is not null)
                NSNotificationCenter.DefaultCenter.RemoveObserver(_captureRuntimeErrObs);
        }
        catch { }
        // Clearing the tracks and source lets EnsureLocalMediaAsync build fresh ones on the next
        // Start call. Resetting _remoteDescSet and the queue keeps candidates from reaching the
        // next connection.
        _captureInterruptObs = null;
        _captureInterruptEndObs = null;
        _captureRuntimeErrObs = null;
        _capturer = null;
        _videoSource = null;
        _videoTrack = null;
        _audioTrack = null;
        _remoteVideoHold = null;
        _localVideoHold = null;
        _remoteDescSet = false;
        _pendingCandidates.Clear();

        // 2) 摧毁 pc
        try { _pc?.Close(); } catch { }
        try { ((NSObject?)_pc)?.Dispose(); } catch { }
        _pc = null;
        try { ((NSObject?)_pcDelegate)?.Dispose(); } catch { }
        _pcDelegate = null;
        try { ((NSObject?)_factory)?.Dispose(); } catch { }
        _factory = null;

        // 3) signaling 解绑(先 unhook 再 disconnect,防止旧 handler 打到下一通话)
        try { if (_onMessageHandler is not null) _sig.OnMessage -= _onMessageHandler; } catch { }
        _onMessageHandler = null;
        // Reset so a later Start call attaches a new handler instead of being skipped by
        // AttachSignalHandlerOnce.
        _handlerAttached = false;
        try { await _sig.DisconnectAsync(); } catch { }

        OnEnded?.Invoke();
    }

    /// <summary>
    /// Disposal runs the full teardown, so it also raises OnEnded.
    /// </summary>
    public ValueTask DisposeAsync() => new(EndAsync());

    /// <summary>
    /// The flag makes repeated Start calls reuse one subscription instead of adding duplicate
    /// handlers, which would process each message twice.
    /// </summary>
    private void AttachSignalHandlerOnce()
    {
        if (_handlerAttached) return;
        _handlerAttached = true;

        _onMessageHandler = msg =>
        {
            // Clone gives an element that stays valid after the source JsonDocument is disposed.
            // This is needed because handling continues asynchronously after the event handler has
            // returned.
            var msgCopy = msg.Clone();
            // Not awaited. HandleSignalMessageAsync catches and logs its own errors, and the
            // semaphore orders the queued handlers.
            _ = HandleSignalMessageAsync(msgCopy);
        };

        _sig.OnMessage += _onMessageHandler;
    }

    /// <summary>
    /// Creates a new factory and peer connection on each call, with empty constraints and the ICE
    /// servers from the constructor. If the factory returns null, _pc stays null, and
    /// EnsureLocalMediaAsync, the offer path and the message handlers then all return early.
    /// </summary>
    private void InitPeerConnection()
    {
        _factory = new RTCPeerConnectionFactory();
        _pcDelegate = new PcDelegate(this);
        var constraints = new RTCMediaConstraints(
            mandatoryConstraints: new NSDictionary(),
            optionalConstraints: new NSDictionary());
        _pc = _factory.PeerConnection(_rtcConfig, constraints, _pcDelegate);

        Console.WriteLine("[PC] PeerConnection() returned: "
            + (_pc is null ? "NULL" : "OK"));
        if (_pc is null)
        {
            Console.WriteLine("[PC] FAIL: _factory.PeerConnection returned null");
            return;
        }

        DumpPeerConnectionApi();
        DumpIceServerApi();
        DumpFactoryApi();
    }

    /// <summary>
    /// Sets the orientation on every output connection of the capturer's session that supports it.
    /// Automatic mirroring is switched off before VideoMirrored is set, because AVFoundation
    /// rejects a manual mirroring value while automatic adjustment is on. A log line is written for
    /// each connection changed.
    /// </summary>
    private void ForceCaptureOrientation(AVCaptureVideoOrientation orientation, bool mirrored)
    {
        try
        {
            var capturer = _capturer;
            if (capturer is null) return;

            var session = capturer.CaptureSession;
            if (session is null)
            {
                Log("[MEDIA] captureSession=null");
                return;
            }

            foreach (var output in session.Outputs)
            {
                var conns = output.Connections;
                if (conns is null) continue;

                foreach (var conn in conns)
                {
                    if (conn is null) continue;
                    if (!conn.SupportsVideoOrientation) continue;

                    conn.VideoOrientation = orientation;
                    if (conn.SupportsVideoMirroring)
                    {
                        conn.AutomaticallyAdjustsVideoMirroring = false;
                        conn.VideoMirrored = mirrored;
                    }

                    Log($"[MEDIA] forced orientation={orientation} mirrored={mirrored}");
                }
            }
        }
        catch (Exception ex)
        {
            Log("[MEDIA] ForceCaptureOrientation error: " + ex);
        }
    }



    /// <summary>
    /// Can be called again: audio is added only if missing, and video only if missing and the call
    /// is not audio-only. Errors other than cancellation are logged and swallowed, so the call
    /// continues, possibly without video, for example when camera access is denied.
    /// </summary>
    private async Task EnsureLocalMediaAsync(CancellationToken ct)
    {
        if (_pc is null || _factory is null) return;

        try
        {
            ct.ThrowIfCancellationRequested();

            // Both tracks share one stream id, so the remote side receives them grouped in a
            // single stream.
            var streamIds = new[] { "stream0" };

            // ✅ add audio only once
            if (_audioTrack is null)
            {
                var audioCons = new RTCMediaConstraints(
                    mandatoryConstraints: new Foundation.NSDictionary(),
                    optionalConstraints: new Foundation.NSDictionary());

                var audioSource = _factory.CreateAudioSource(audioCons);
                _audioTrack = _factory.CreateAudioTrack(audioSource, "audio0");
                _pc.AddTrack(_audioTrack, streamIds);

                Log("[MEDIA] audio track added");
            }

            // Audio-only calls stop here, so no video track, capturer or camera permission request
            // is ever made.
            if (_onlyAudio) return;

            // ✅ early-return if video ready
            if (_videoTrack is not null) return;

            Log("[MEDIA] video init begin");

            // ✅ permission
            var auth = AVCaptureDevice.GetAuthorizationStatus(AVAuthorizationMediaType.Video);
            Log("[MEDIA] cam auth status: " + auth);
            // Only a non-authorized status triggers the prompt. A denial returns with audio alone,
            // and the offer is still sent afterwards.
            if (auth != AVAuthorizationStatus.Authorized)
            {
                var granted = await AVCaptureDevice.RequestAccessForMediaTypeAsync(AVAuthorizationMediaType.Video);
                Log("[MEDIA] cam request result: " + granted);
                if (!granted)
                {
                    Log("[MEDIA] camera permission denied");
                    return;
                }
            }

            ct.ThrowIfCancellationRequested();

            // ✅ create video source + track + add
            _videoSource = _factory.CreateVideoSource();
            _videoTrack = _factory.CreateVideoTrack(_videoSource, "video0");
            _pc.AddTrack(_videoTrack, streamIds);

            Log("[MEDIA] video track added");
            SetLocalVideoTrack(_videoTrack);

            // ✅ IMPORTANT: create local video source/track BEFORE SetDescription
            _capturer = new RTCCameraVideoCapturer(_videoSource);

            // ✅ resolve camera device
            var disc = AVCaptureDeviceDiscoverySession.Create(
                new[] { AVCaptureDeviceType.BuiltInWideAngleCamera },
                AVMediaTypes.Video,
                AVCaptureDevicePosition.Unspecified);

            // Takes the first wide-angle camera the discovery session returns, whatever its
            // position.
            var device = disc?.Devices?.FirstOrDefault();
            if (device is null)
            {
                Log("[MEDIA] camera device NOT found (discovery)");
                return;
            }

            Log("[MEDIA] camera device: " + (device.LocalizedName ?? "unknown"));

            // ✅ pick format: prefer <=720p & has 24fps; fallback to <=1080p, then first format
            AVCaptureDeviceFormat? best = null; long bestSz = -1;
            AVCaptureDeviceFormat? best1080 = null; long best1080Sz = -1;

            foreach (var fmt in (device.Formats ?? Array.Empty<AVCaptureDeviceFormat>()))
            {
                var ranges = fmt.VideoSupportedFrameRateRanges;
                if (ranges is null || ranges.Length == 0) continue;
                if (!ranges.Any(r => r.MaxFrameRate >= 24 && r.MinFrameRate <= 24)) continue; // ← ios吃24

                var (w, h) = AVCaptureFormatUtil.GetDims(fmt);
                if (w <= 0 || h <= 0) continue;
                var sz = (long)w * h;

                if (w <= 1280 && h <= 720)
                {
                    if (sz > bestSz) { bestSz = sz; best = fmt; }
                }
                else if (w <= 1920 && h <= 1080)
                {
                    if (sz > best1080Sz) { best1080Sz = sz; best1080 = fmt; }
                }
            }

            // fallback:优先720p,没有的话找1080p格式,再取第一个格式
            var pickedDirect = best ?? best1080 ?? device.Formats?.FirstOrDefault();
            if (pickedDirect is null)
            {
                Log("[MEDIA] camera format NOT found");
                return;
            }

            var (pw, ph) = AVCaptureFormatUtil.GetDims(pickedDirect);
            const int Fps = 24; // ★ 统一强制24fps,跟iOS一致
            Log($"[MEDIA] selected format: {pw}x{ph} @ {Fps}fps");

            ct.ThrowIfCancellationRequested();

            // ✅ StartCapture on MAIN thread (AVCapture is not thread-friendly)
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Log("[MEDIA] StartCapture begin");

                // On success it forces the landscape-left, unmirrored orientation, then attaches
                // the three session observers. The null checks keep a later start from adding
                // duplicates. The observers only log.
                Action<NSError?> onStart = (NSError? err) =>
                {
                    if (err != null)
                    {
                        Log("[MEDIA] StartCapture error: " + err.LocalizedDescription);
                        return;
                    }

                    Log("[MEDIA] camera capture started");
                    ForceCaptureOrientation(AVCaptureVideoOrientation.LandscapeLeft, mirrored: false);

                    try
                    {
                        var session = _capturer?.CaptureSession;
                        if (session is null)
                        {
                            Log("[MEDIA] captureSession=null (can't attach observers)");
                            return;
                        }

                        // INTERRUPTED（系统抢相机：来电、分屏、别的进程开相机）
                        if (_captureInterruptObs is null)
                        {
                            // Passing the session as the notification object limits delivery to
                            // this capture session's notifications.
                            _captureInterruptObs = NSNotificationCenter.DefaultCenter.AddObserver(
                                AVCaptureSession.WasInterruptedNotification,
                                (NSNotification? n) =>
                                {
                                    Log("[MEDIA] AVCaptureSession interrupted: " + (n?.UserInfo?.Description ?? "no-info"));
                                },
                                session);
                        }

                        // RUNTIME_ERROR（iOS抢走session / 无效操作 / 设备丢失）
                        if (_captureRuntimeErrObs is null)
                        {
                            _captureRuntimeErrObs = NSNotificationCenter.DefaultCenter.AddObserver(
                                AVCaptureSession.RuntimeErrorNotification,
                                (NSNotification? n) =>
                                {
                                    Log("[MEDIA] AVCaptureSession runtime error: " + (n?.UserInfo?.Description ?? "no-info"));
                                },
                                session);
                        }

                        // Interruption ended
                        if (_captureInterruptEndObs is null)
                        {
                            _captureInterruptEndObs = NSNotificationCenter.DefaultCenter.AddObserver(
                                AVCaptureSession.InterruptionEndedNotification,
                                n =>
                                {
                                    Log("[MEDIA] AVCaptureSession interruption ended");
                                },
                                session);
                        }

                        Log("[MEDIA] capture observers attached");
                    }
                    catch (Exception ex)
                    {
                        Log("[MEDIA] attach observers error: " + ex);
                    }
                };

                // Unlike the switch path, the device is recorded before StartCapture, whether or
                // not the start then succeeds.
                _currentCamDevice = device;
                _capturer.StartCapture(device, pickedDirect, Fps, onStart);
            });
        }
        catch (OperationCanceledException)
        {
            Log("[MEDIA] EnsureLocalMediaAsync canceled");
            // Cancellation is rethrown so the Start methods stop before sending an offer. Every
            // other error is only logged in the next handler.
            throw;
        }
        catch (Exception ex)
        {
            Log("[MEDIA] EnsureLocalMediaAsync error: " + ex);
        }
    }

    /// <summary>
    /// Null entries in iceServers are dropped, and a null array becomes an empty list, which leaves
    /// the connection with no ICE servers configured.
    /// </summary>
    public NativePeerCallSession(PeerJsSignalingClient signaling, RTCIceServer[]? iceServers)
    {
        _sig = signaling;

        var servers = iceServers?.Where(x => x is not null).ToArray() ?? Array.Empty<RTCIceServer>();

        _rtcConfig = new RTCConfiguration
        {
            IceServers = servers
        };
    }

    /// <summary>
    /// Returns without sending anything when _remoteId is null, so only the outgoing path sends an
    /// offer. The callback-based Offer is wrapped in a TaskCompletionSource, and an error or a null
    /// SDP becomes a faulted task that propagates to StartOutgoingAsync.
    /// </summary>
    private async Task CreateAndSendOfferAsync(CancellationToken ct)
    {
        if (_pc is null || _remoteId is null) return;

        Log($"[SIG] sending OFFER: self={_selfId}, dst={_remoteId}, cid={_connectionId ?? _mcId}");

        var constraints = new RTCMediaConstraints(
            mandatoryConstraints: new NSDictionary(),
            optionalConstraints: new NSDictionary());

        var tcs = new TaskCompletionSource<RTCSessionDescription>();

        _pc.Offer(constraints, (sdp, err) =>
        {
            if (err is not null) tcs.TrySetException(new Exception(err.LocalizedDescription));
            else if (sdp is null) tcs.TrySetException(new Exception("Offer SDP is null"));
            else tcs.TrySetResult(sdp);
        });

        var offer = await tcs.Task;

        // log only
        var s = offer.Sdp ?? "";
        // Caps the logged head at 200 characters; Math.Min keeps Substring from throwing on a
        // shorter SDP.
        var n = Math.Min(200, s.Length);
        var head = s.Substring(0, n);
        Log($"[SDP] offer len={s.Length}");
        Log("[SDP] offer head=" + head);

        // The local description is set before the offer is sent. ICE candidates generated from
        // then on go out through the delegate and SendIceCandidateAsync, which needs the _remoteId
        // already set.
        await SetLocalDescriptionAsync(offer);

        await _sig.SendAsync(new
        {
            type = "OFFER",
            dst = _remoteId,
            payload = new
            {
                sdp = new { type = "offer", sdp = offer.Sdp },
                type = "media",
                connectionId = _connectionId ?? _mcId,
                browser = "csharp"
            }
        }, ct);

        Log("[SIG] OFFER sent (cid=" + (_connectionId ?? _mcId) + ")");
    }



    /// <summary>
    /// A missing or unrecognised type is ignored. A malformed message, for example one without
    /// payload, throws from GetProperty, and that is logged. The lock is always released in
    /// finally.
    /// </summary>
    async Task HandleSignalMessageAsync(JsonElement msg)
    {
        await _signalLock.WaitAsync();
        try
        {
            var type = msg.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "OPEN":
                    Log("[SIG] OPEN");
                    break;

                case "OFFER":
                    await OnOfferAsync(msg);
                    break;

                case "ANSWER":
                    await OnAnswerAsync(msg);
                    break;

                case "CANDIDATE":
                    await OnCandidateAsync(msg);
                    break;

                case "LEAVE":
                case "EXPIRE":
                case "DISCONNECT":
                    // Teardown runs while this message still holds _signalLock, so later messages
                    // wait until it finishes.
                    await EndAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("[SIG] Handle error: " + ex);
        }
        finally
        {
            _signalLock.Release();
        }
    }

    /// <summary>
    /// The sender's src replaces _remoteId and the payload's connectionId replaces _connectionId.
    /// The steps then run in order: set the remote offer, flush queued candidates, create an
    /// answer, set it locally, start stats, send the ANSWER.
    /// </summary>
    private async Task OnOfferAsync(JsonElement msg)
    {
        if (_pc is null) return;

        var src = msg.TryGetProperty("src", out var srcEl) ? srcEl.GetString() : null;
        if (!string.IsNullOrWhiteSpace(src)) _remoteId = src;
        if (_remoteId is null) return;

        var payload = msg.GetProperty("payload");

        var cid = payload.TryGetProperty("connectionId", out var cidEl) ? cidEl.GetString() : null;
        if (!string.IsNullOrWhiteSpace(cid)) _connectionId = cid;

        var sdpStr = payload.GetProperty("sdp").GetProperty("sdp").GetString();
        if (string.IsNullOrWhiteSpace(sdpStr)) return;

        Log("[SIG] OFFER recv from " + _remoteId + " (cid=" + _connectionId + ")");

        // Cleared before applying the offer. If SetRemoteDescriptionAsync throws, the flush below
        // is skipped and later candidates keep being queued.
        _remoteDescSet = false;
        await SetRemoteDescriptionAsync(new RTCSessionDescription(RTCSessionDescriptionType.Offer, sdpStr));
        FlushPendingCandidatesIfAny();

        var constraints = new RTCMediaConstraints(
            mandatoryConstraints: new Foundation.NSDictionary(),
            optionalConstraints: new Foundation.NSDictionary());

        var tcs = new TaskCompletionSource<RTCSessionDescription>();
        _pc.Answer(constraints, (answer, err) =>
        {
            if (err is not null) tcs.TrySetException(new Exception(err.LocalizedDescription));
            else if (answer is null) tcs.TrySetException(new Exception("Answer SDP is null"));
            else tcs.TrySetResult(answer);
        });

        var answerDesc = await tcs.Task;
        await SetLocalDescriptionAsync(answerDesc);

        // Stats start only once the answer is the local description; an outgoing call starts them
        // in OnAnswerAsync instead.
        StartStats();

        await _sig.SendAsync(new
        {
            type = "ANSWER",
            dst = _remoteId,
            payload = new
            {
                sdp = new { type = "answer", sdp = answerDesc.Sdp },
                type = "media",
                connectionId = _connectionId ?? _mcId,
                browser = "csharp"
            }
        });

        Log("[SIG] ANSWER sent (cid=" + (_connectionId ?? _mcId) + ")");
    }

    /// <summary>
    /// Applies the remote answer to the offer sent earlier. The payload's connectionId is adopted
    /// only if none is set, so an outgoing call keeps _mcId.
    /// </summary>
    private async Task OnAnswerAsync(JsonElement msg)
    {
        if (_pc is null) return;

        var payload = msg.GetProperty("payload");

        var cid = payload.TryGetProperty("connectionId", out var cidEl) ? cidEl.GetString() : null;
        if (!string.IsNullOrWhiteSpace(cid) && _connectionId is null) _connectionId = cid;

        var sdpStr = payload.GetProperty("sdp").GetProperty("sdp").GetString();
        if (string.IsNullOrWhiteSpace(sdpStr)) return;

        Log("[SIG] ANSWER recv (cid=" + _connectionId + ")");

        await SetRemoteDescriptionAsync(
            new RTCSessionDescription(RTCSessionDescriptionType.Answer, sdpStr));

        FlushPendingCandidatesIfAny();

        StartStats();
    }

    /// <summary>
    /// sdpMLineIndex is required, since GetInt32 on a missing property throws, while sdpMid may be
    /// absent. A blank candidate string is dropped after those reads.
    /// </summary>
    private async Task OnCandidateAsync(JsonElement msg)
    {
        if (_pc is null) return;

        var payload = msg.GetProperty("payload");

        var cid = payload.TryGetProperty("connectionId", out var cidEl) ? cidEl.GetString() : null;
        if (!string.IsNullOrWhiteSpace(cid) && _connectionId is null)
            _connectionId = cid;

        var candObj = payload.GetProperty("candidate");
        var candStr = candObj.GetProperty("candidate").GetString();
        var mid = candObj.TryGetProperty("sdpMid", out var midEl) ? midEl.GetString() : null;
        var mline = candObj.GetProperty("sdpMLineIndex").GetInt32();

        if (string.IsNullOrWhiteSpace(candStr)) return;

        var cand = new RTCIceCandidate(candStr, (nint)mline, mid);

        // Adding a candidate before the remote description is applied would have no description to
        // match, so it is held until the flush.
        if (!_remoteDescSet)
        {
            _pendingCandidates.Add(cand);
            Log("[SIG] CANDIDATE queued (remoteDesc not set yet)");
        }
        else
        {
            _pc.AddIceCandidate(cand);
            Log("[SIG] CANDIDATE add");
        }

        // Keeps the method async although all of its work above is synchronous.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Marks the remote description as applied even when nothing is queued. With three queued
    /// candidates, all three are added in arrival order, then the list is cleared.
    /// </summary>
    void FlushPendingCandidatesIfAny()
    {
        if (_pc is null) return;

        _remoteDescSet = true;

        if (_pendingCandidates.Count == 0) return;

        foreach (var c in _pendingCandidates)
            _pc.AddIceCandidate(c);

        _pendingCandidates.Clear();
        Log("[PC] flushed queued ICE candidates");
    }

    /// <summary>
    /// Called by the delegate for each locally generated candidate and skipped while _remoteId is
    /// null. The empty-string mid is only for the log; the payload sends SdpMid as it is.
    /// </summary>
    internal Task SendIceCandidateAsync(RTCIceCandidate cand)
    {
        if (_remoteId is null)
        {
            Log("[SIG] ICE skip: remoteId is null");
            return Task.CompletedTask;
        }

        var cid = _connectionId ?? _mcId;
        var mid = cand.SdpMid ?? "";
        var mline = (int)cand.SdpMLineIndex;

        Log("[SIG] ICE send -> dst=" + _remoteId
            + ", cid=" + cid
            + ", mid=" + mid
            + ", line=" + mline);

        return _sig.SendAsync(new
        {
            type = "CANDIDATE",
            dst = _remoteId,
            payload = new
            {
                candidate = new
                {
                    candidate = cand.Sdp,
                    sdpMid = cand.SdpMid,
                    sdpMLineIndex = (int)cand.SdpMLineIndex
                },
                type = "media",
                connectionId = cid
            }
        });
    }

    /// <summary>
    /// Turns the callback into an awaitable task and faults it with the error's description. With
    /// no peer connection it returns an already completed task.
    /// </summary>
    private Task SetLocalDescriptionAsync(RTCSessionDescription sdp)
    {
        if (_pc is null) return Task.CompletedTask;

        var tcs = new TaskCompletionSource();
        _pc.SetLocalDescription(sdp, err =>
        {
            if (err is not null) tcs.TrySetException(new Exception(err.LocalizedDescription));
            else tcs.TrySetResult();
        });
        return tcs.Task;
    }

    /// <summary>
    /// Same wrapper as SetLocalDescriptionAsync, for the remote side. Callers flush queued
    /// candidates only after this task succeeds.
    /// </summary>
    private Task SetRemoteDescriptionAsync(RTCSessionDescription sdp)
    {
        if (_pc is null) return Task.CompletedTask;

        var tcs = new TaskCompletionSource();
        _pc.SetRemoteDescription(sdp, err =>
        {
            if (err is not null) tcs.TrySetException(new Exception(err.LocalizedDescription));
            else tcs.TrySetResult();
        });
        return tcs.Task;
    }

    /// <summary>
    /// Can run twice for one track, once from DidAddStream and once from DidAddReceiver. The field
    /// keeps the latest track referenced.
    /// </summary>
    internal void SetRemoteVideoTrack(RTCVideoTrack t)
    {
        // DO NOT try to render here, just hold + notify
        _remoteVideoHold = t;
        try { OnRemoteVideoTrack?.Invoke(t); } catch (Exception ex) { Log("[MEDIA] OnRemoteVideoTrack err: " + ex); }
    }

    /// <summary>
    /// Keeps the local track referenced and notifies subscribers; a handler exception is logged
    /// instead of reaching EnsureLocalMediaAsync.
    /// </summary>
    internal void SetLocalVideoTrack(RTCVideoTrack t)
    {
        _localVideoHold = t;
        try { OnLocalVideoTrack?.Invoke(t); } catch (Exception ex) { Log("[MEDIA] OnLocalVideoTrack err: " + ex); }
    }

    private void Log(string s) => OnLog?.Invoke(s);

    /// <summary>
    /// Forwards peer-connection callbacks to the owning session. It is created in
    /// InitPeerConnection and disposed in EndAsync.
    /// </summary>
    internal sealed class PcDelegate : RTCPeerConnectionDelegate
    {
        private readonly NativePeerCallSession _owner;

        public PcDelegate(NativePeerCallSession owner) => _owner = owner;

        // ---- Ice candidate generated ----
        public override void DidGenerateIceCandidate(RTCPeerConnection peerConnection, RTCIceCandidate candidate)
        {
            _owner.Log("[PC] ICE cand: " + candidate.Sdp);
            // The send is not awaited. The continuation runs only when the send faults, and it
            // logs the exception.
            _ = _owner.SendIceCandidateAsync(candidate).ContinueWith(
                t => _owner.Log("[SIG] ICE send error: " + t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        // ---- IceConnectionState changed ----
        public override void DidChangeIceConnectionState(RTCPeerConnection peerConnection, RTCIceConnectionState newState)
        {
            _owner.Log("[PC] ICE state: " + newState);
            // Both states raise OnConnected, so subscribers may see it more than once per call.
            if (newState == RTCIceConnectionState.Connected || newState == RTCIceConnectionState.Completed)
                _owner.OnConnected?.Invoke();
        }

        // ---- Signaling state changed ----
        public override void DidChangeSignalingState(RTCPeerConnection peerConnection, RTCSignalingState stateChanged)
        {
            _owner.Log("[PC] Signaling: " + stateChanged);
        }

        // ---- Ice gathering state changed ----
        public override void DidChangeIceGatheringState(RTCPeerConnection peerConnection, RTCIceGatheringState newState)
        {
            _owner.Log("[PC] Gathering: " + newState);
        }

        // ---- Renegotiation ----
        public override void PeerConnectionShouldNegotiate(RTCPeerConnection peerConnection)
        {
            _owner.Log("[PC] Should negotiate");
        }

        // ---- Deprecated stream callbacks: often still used on iOS WebRTC ----
        public override void DidAddStream(RTCPeerConnection peerConnection, RTCMediaStream stream)
        {
            _owner.Log("[PC] didAddStream");
            try
            {
                var vts = stream.VideoTracks;
                if (vts is not null && vts.Length > 0 && vts[0] is not null)
                {
                    _owner.SetRemoteVideoTrack(vts[0]);
                }
            }
            catch (Exception ex)
            {
                _owner.Log("[PC] didAddStream error: " + ex);
            }
        }

        public override void DidRemoveStream(RTCPeerConnection peerConnection, RTCMediaStream stream)
        {
            _owner.Log("[PC] didRemoveStream");
        }

        /// <summary>
        /// Prefers the receiver's own track when it is video. Otherwise it takes the first non-null
        /// video track across the given streams, so an audio receiver can still report a video
        /// track from a shared stream.
        /// </summary>
        public override void DidAddReceiver(RTCPeerConnection peerConnection, RTCRtpReceiver receiver, RTCMediaStream[] streams)
        {
            _owner.Log("[PC] didAddReceiver");
            try
            {
                // prefer receiver.track (more reliable on some iOS builds)
                var track = receiver.Track;
                if (track is not null && string.Equals(track.Kind, "video", StringComparison.OrdinalIgnoreCase))
                {
                    if (track is RTCVideoTrack vt)
                    {
                        _owner.SetRemoteVideoTrack(vt);
                        _owner.Log("[PC] remote video from receiver.track");
                        return;
                    }
                }

                // fallback: scan streams
                if (streams != null)
                {
                    for (int i = 0; i < streams.Length; i++)
                    {
                        var vts = streams[i]?.VideoTracks;
                        if (vts != null)
                        {
                            for (int j = 0; j < vts.Length; j++)
                            {
                                var vt = vts[j];
                                if (vt is not null)
                                {
                                    _owner.SetRemoteVideoTrack(vt);
                                    _owner.Log("[PC] remote video from streams[].VideoTracks");
                                    return;
                                }
                            }
                        }
                    }
                }

                _owner.Log("[PC] didAddReceiver: no remote video track found");
            }
            catch (Exception ex)
            {
                _owner.Log("[PC] didAddReceiver error: " + ex);
            }
        }
    }

    /// <summary>
    /// Diagnostics only: logs whether named binding types resolve and which overloads of several
    /// methods exist. Type.GetType with a name that has no assembly qualification searches only the
    /// calling assembly and the core library.
    /// </summary>
    private void DumpPeerConnectionApi()
    {
        void DumpType(string fullName)
        {
            var t = System.Type.GetType(fullName);
            Log(t is null ? $"[API] Type NOT found: {fullName}" : $"[API] Type OK: {fullName}");
        }

        void DumpMethods(System.Type t, string name)
        {
            // Exact name match. Distinct collapses overloads whose signature strings print
            // identically.
            var ms = t.GetMethods()
                      .Where(m => m.Name == name)
                      .Select(m => m.ToString())
                      .Distinct()
                      .ToList();

            if (ms.Count == 0)
            {
                Log($"[API] Method {name}: NOT found");
                return;
            }

            Log($"[API] Method {name}: {ms.Count} overload(s)");
            foreach (var s in ms) Log("[API]   " + s);
        }

        try
        {
            if (_pc is null) return;

            var t = _pc.GetType();
            Log("[API] RTCPeerConnection type: " + (t.FullName ?? t.Name));

            // dump enum/types existence
            DumpType("Terminus.NativeHelper.RTCRtpMediaType");
            DumpType("Terminus.NativeHelper.RTCRtpTransceiverInit");
            DumpType("Terminus.NativeHelper.RTCRtpTransceiverDirection");
            DumpType("Terminus.NativeHelper.RTCRtpSender");
            DumpType("Terminus.NativeHelper.RTCMediaStream");
            DumpType("Terminus.NativeHelper.RTCAudioTrack");
            DumpType("Terminus.NativeHelper.RTCVideoTrack");

            DumpMethods(t, "AddTransceiver");
            DumpMethods(t, "AddTrack");
            DumpMethods(t, "AddStream");
            DumpMethods(t, "GetSenders");
            DumpMethods(t, "CreateSender");
            DumpMethods(t, "RemoveTrack");
        }
        catch (System.Exception ex)
        {
            Log("[API] Dump error: " + ex);
        }
    }

    /// <summary>
    /// Logs every static method and constructor signature of RTCIceServer through reflection. It
    /// changes no state, and any exception is logged.
    /// </summary>
    private void DumpIceServerApi()
    {
        try
        {
            var t = typeof(RTCIceServer);
            Log("[ICE] RTCIceServer CLR type: " + (t.FullName ?? t.Name));

            var sm = t.GetMethods()
                      .Where(m => m.IsStatic)
                      .Select(m => m.ToString())
                      .Distinct()
                      .ToList();

            Log("[ICE] static methods: " + sm.Count);
            foreach (var s in sm) Log("[ICE]   " + s);

            var ctors = t.GetConstructors()
                         .Select(c => c.ToString())
                         .Distinct()
                         .ToList();

            Log("[ICE] ctors: " + ctors.Count);
            foreach (var c in ctors) Log("[ICE]   " + c);
        }
        catch (System.Exception ex)
        {
            Log("[ICE] dump error: " + ex);
        }
    }

    /// <summary>
    /// Unlike the exact match in DumpPeerConnectionApi, this matches any factory method whose name
    /// contains the text, ignoring case. Nothing is logged if the factory is null.
    /// </summary>
    private void DumpFactoryApi()
    {
        void DumpMethods(System.Type type, string name)
        {
            var ms = type.GetMethods()
                         .Where(m => m.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                         .Select(m => m.ToString())
                         .Distinct()
                         .ToList();

            if (ms.Count == 0)
            {
                Log($"[API] Factory method NOT found: {name}");
                return;
            }

            Log($"[API] Factory method {name}: {ms.Count}");
            foreach (var s in ms) Log("[API]   " + s);
        }

        try
        {
            if (_factory is null) return;

            var t = _factory.GetType();
            Log("[API] RTCPeerConnectionFactory type: " + t.FullName);

            DumpMethods(t, "CreateAudioSource");
            DumpMethods(t, "CreateAudioTrack");
            DumpMethods(t, "CreateVideoSource");
            DumpMethods(t, "CreateVideoTrack");
        }
        catch (System.Exception ex)
        {
            Log("[API] Factory dump error: " + ex);
        }
    }
}
