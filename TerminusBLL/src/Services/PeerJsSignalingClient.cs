/*
 * WebSocket client for a PeerJS-style signaling server. ConnectAsync builds a ws/wss URL carrying
 * key, peer id and token, opens the socket, starts a background receive loop and a one-shot
 * heartbeat timer that re-arms itself after each attempt, then flushes messages queued while
 * closed. SendAsync writes at once when open and otherwise queues; the Send*Async helpers build
 * OFFER, ANSWER and CANDIDATE envelopes. The receive loop joins fragmented frames, parses JSON and
 * hands each message to OnMessage and Dispatch, which raises typed events. DisconnectAsync and the
 * loop's exit share an interlocked flag so OnDisconnected fires at most once per connection.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Terminus.DAL.Models.LocalModels.Peer;

namespace Terminus.BLL.Services
{
    public sealed class PeerJsSignalingClient : IAsyncDisposable
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Stored with leading and trailing slash, e.g. "peerjs" becomes "/peerjs/"; BuildSocketUrl
        /// strips the trailing slash again.
        /// </summary>
        private readonly string _path;
        private readonly string _key;
        private readonly bool _secure;
        private readonly int _pingIntervalMs;

        /// <summary>
        /// 0 until OnDisconnected has been raised for the current connection, then 1; ConnectAsync
        /// resets it to 0 so a reconnect can raise the event again.
        /// </summary>
        private int _disconnectedOnce = 0;
        /// <summary>
        /// Messages sent while not open wait here and are sent in FIFO order by FlushQueueAsync on
        /// the next successful ConnectAsync; the queue is not cleared on disconnect.
        /// </summary>
        private readonly ConcurrentQueue<object> _sendQueue = new();
        /// <summary>
        /// ClientWebSocket permits only one send in flight at a time, and the heartbeat timer,
        /// flush and callers can all send concurrently.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        private Task? _recvLoop;
        private System.Threading.Timer? _hbTimer;

        /// <summary>
        /// Volatile because it is written by connect, disconnect and the receive loop and read by
        /// SendAsync on other threads.
        /// </summary>
        private volatile bool _open;

        // ---- Events -------------------------------------------------------
        public event Action<JsonElement>? OnMessage;
        public event Action? OnOpen;
        public event Action<string>? OnError;
        public event Action? OnDisconnected;

        // ---- SDP events ------------------------------------------------------
        public event Action<string /*src*/, string /*connectionId*/, string /*sdp*/>? OnOffer;
        public event Action<string /*src*/, string /*connectionId*/, string /*sdp*/>? OnAnswer;
        public event Action<string/*src*/, string /*connectionId*/, PeerCandidateDto>? OnCandidate;

        public string PeerId { get; private set; } = "";
        public string Token { get; private set; } = "";

        public PeerJsSignalingClient(
            string host,
            int port,
            string path, // e.g. "/peerjs"
            bool secure = false,
            string key = "peerjs",
            int pingIntervalMs = 5000)
        {
            _host = host;
            _port = port;
            _path = NormalizePath(path);
            _secure = secure;
            _key = key;
            _pingIntervalMs = pingIntervalMs;
        }

        public async Task ConnectAsync(string peerId, string? token = null, CancellationToken ct = default)
        {
            // Set only after the already-connected check passes, so the catch tears down only
            // state this call created and a rejected second call leaves the existing connection
            // intact.
            var started = false;
            try
            {
                if (_ws is not null)
                    throw new InvalidOperationException("Already connected/connecting.");

                started = true;
                Interlocked.Exchange(ref _disconnectedOnce, 0);
                PeerId = peerId;
                // A blank token is replaced by a fresh GUID in "N" form (32 hex digits, no
                // hyphens).
                Token = string.IsNullOrWhiteSpace(token) ? NewToken() : token;

                // Linked so that either the caller's token or DisconnectAsync's Cancel stops the
                // receive loop and pending sends.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ws = new ClientWebSocket();

                var uri = BuildSocketUrl(PeerId, Token);
                // GetLeftPart(UriPartial.Path) drops the query string, so the key, id and token
                // are not included in this diagnostic.
                OnError?.Invoke("[SIG] WS URL = " + uri.GetLeftPart(UriPartial.Path));

                await _ws.ConnectAsync(uri, _cts.Token);

                _recvLoop = Task.Run(() => ReceiveLoop(_cts.Token));

                // Period -1 makes the timer fire once after _pingIntervalMs; TrySendHeartbeatAsync
                // re-arms it in its finally, so heartbeats never overlap and are spaced one
                // interval after the previous attempt ends.
                _hbTimer = new System.Threading.Timer(_ =>
                    _ = TrySendHeartbeatAsync(), null, _pingIntervalMs, -1);

                // Set only after the socket, loop and timer exist; SendAsync calls made before
                // this point go to the queue and are sent by the flush below.
                _open = true;

                // If a queued send throws here, the catch below tears the connection down and any
                // messages still queued stay for the next connection.
                await FlushQueueAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                if (started)
                {
                    _open = false;
                    _hbTimer?.Dispose();
                    _hbTimer = null;
                    try { _cts?.Cancel(); } catch { }
                    try { _ws?.Dispose(); } catch { }
                    _ws = null;
                    try { _cts?.Dispose(); } catch { }
                    _cts = null;
                }
                OnError?.Invoke(ex.ToString());
                // Rethrown after reporting, so the caller sees the failure and the client is left
                // with no socket, ready for another ConnectAsync.
                throw;
            }
        }

        public async Task DisconnectAsync()
        {
            // Cleared first so that SendAsync calls during shutdown are queued instead of written
            // to a closing socket.
            _open = false;

            _hbTimer?.Dispose();
            _hbTimer = null;

            // Cancels the receive loop and in-flight sends; CloseAsync below uses
            // CancellationToken.None so this cancellation does not abort the close handshake.
            _cts?.Cancel();

            try
            {
                // CloseAsync is only valid in Open or CloseReceived; in other states the socket is
                // just disposed.
                if (_ws != null && (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseReceived))
                {
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                }
            }
            catch { }
            finally
            {
                try { _ws?.Dispose(); } catch { }
                _ws = null;

                try { _cts?.Dispose(); } catch { }
                _cts = null;

                // Raised even when no socket existed; the receive loop's finally may also call
                // this, and the interlocked flag lets only the first caller through.
                RaiseDisconnectedOnce();
            }
        }

        private void RaiseDisconnectedOnce()
        {
            // Exchange returns the previous value, so only the caller that moves the flag from 0
            // to 1 invokes the event.
            if (Interlocked.Exchange(ref _disconnectedOnce, 1) == 0)
                OnDisconnected?.Invoke();
        }

        // async dispose calls the normal disconnect
        public ValueTask DisposeAsync() => new(DisconnectAsync());

        /// <summary>
        /// Sends a message if the WebSocket is ready; otherwise queues it.
        /// Queued messages are flushed after OPEN.
        /// </summary>
        public Task SendAsync(object msg, CancellationToken ct = default)
        {
            // If not open (or socket not ready), queue and return immediately
            if (_ws is null || !_open || _ws.State != WebSocketState.Open)
            {
                // The queue has no size limit; everything queued here waits until a later
                // ConnectAsync flushes it.
                _sendQueue.Enqueue(msg);
                return Task.CompletedTask;
            }

            return SendNowAsync(msg, ct);
        }

        /// <summary>Sends everything queued, in order.</summary>
        private async Task FlushQueueAsync(CancellationToken ct)
        {
            // Dequeues one message at a time, so messages arrive in the order they were queued; an
            // exception from one send stops the flush.
            while (_sendQueue.TryDequeue(out var msg))
                await SendNowAsync(msg, ct);
        }

        /// <summary>Serializes the message and sends it through WebSocket.</summary>
        private async Task SendNowAsync(object msg, CancellationToken ct)
        {
            // _ws may already be cleared by DisconnectAsync; the message is then not sent and not
            // re-queued.
            if (_ws is null)
                return;

            // Serialization happens before taking the lock so the lock covers only the socket
            // write; anonymous objects serialize with their property names as written.
            var json = JsonSerializer.Serialize(msg);
            var bytes = Encoding.UTF8.GetBytes(json);

            // Waiting honours ct, so a cancelled token can throw before the send starts.
            await _sendLock.WaitAsync(ct);
            try
            {
                await _ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>Sends a HEARTBEAT message if connected, then resets the heartbeat timer.</summary>
        private async Task TrySendHeartbeatAsync()
        {
            try
            {
                // When the socket is not open nothing is sent, but the finally still re-arms the
                // timer.
                if (_ws?.State == WebSocketState.Open)
                {
                    // Serializes to {"type":"HEARTBEAT"}.
                    await SendNowAsync(new { type = "HEARTBEAT" }, _cts?.Token ?? CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
            catch { /* ignore heartbeat errors */ }
            finally
            {
                // After DisconnectAsync has set _hbTimer to null, no re-arm happens and heartbeats
                // stop.
                _hbTimer?.Change(_pingIntervalMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Continuously reads messages from the WebSocket and dispatches parsed events.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            // 64 KB receive buffer; larger messages arrive in several chunks that are collected in
            // sb until EndOfMessage.
            var buf = new byte[64 * 1024];
            var sb = new StringBuilder();

            try
            {
                while (!ct.IsCancellationRequested && _ws is not null)
                {
                    var res = await _ws.ReceiveAsync(buf, ct);
                    // A close frame from the server ends the loop; the finally then marks the
                    // client closed and raises OnDisconnected.
                    if (res.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    if (!res.EndOfMessage) continue;

                    var raw = sb.ToString();
                    sb.Clear();

                    // Parse throws on malformed JSON, which ends the loop through the catch. Clone
                    // lets root outlive doc's disposal, so handlers may keep the element.
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement.Clone();

                    // Every complete message goes to OnMessage first, then Dispatch, then the
                    // ERROR check below, all on the receive-loop thread.
                    OnMessage?.Invoke(root);
                    Dispatch(root);

                    if (root.TryGetProperty("type", out var tProp) &&
                        tProp.ValueKind == JsonValueKind.String &&
                        tProp.GetString() == "ERROR")
                    {
                        OnError?.Invoke(root.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop and is reported here, including the cancellation
                // raised when DisconnectAsync cancels the token.
                OnError?.Invoke(ex.ToString());
            }
            finally
            {
                // Only the open flag is cleared; the socket itself is disposed by DisconnectAsync.
                _open = false;
                RaiseDisconnectedOnce();
            }
        }

        // ----- Clean "send only" -----
        public Task SendOfferAsync(string dstPeerId, string connectionId, string offerSdp, CancellationToken ct = default)
        {
            // Serializes as
            // {"type":"OFFER","dst":…,"payload":{"type":"media","connectionId":…,"browser":"chrome","sdp":{"type":"offer","sdp":…}}};
            // Dispatch reads incoming offers from the same payload.connectionId and
            // payload.sdp.sdp paths.
            var msg = new
            {
                type = "OFFER",
                dst = dstPeerId,
                payload = new
                {
                    type = "media",
                    connectionId = connectionId,
                    browser = "chrome",
                    sdp = new { type = "offer", sdp = offerSdp }
                }
            };

            return SendAsync(msg, ct);
        }

        public Task SendAnswerAsync(string dstPeerId, string connectionId, string answerSdp, CancellationToken ct = default)
        {
            // Same envelope as SendOfferAsync, with "ANSWER" at the top and "answer" inside sdp.
            var msg = new
            {
                type = "ANSWER",
                dst = dstPeerId,
                payload = new
                {
                    type = "media",
                    connectionId = connectionId,
                    browser = "chrome",
                    sdp = new { type = "answer", sdp = answerSdp }
                }
            };

            return SendAsync(msg, ct);
        }

        public Task SendCandidateAsync(string dstPeerId, string connectionId, PeerCandidateDto candidate, CancellationToken ct = default)
        {
            // The candidate fields are copied as they are; null SdpMid, SdpMLineIndex or
            // UsernameFragment serialize as JSON null under default serializer options.
            var msg = new
            {
                type = "CANDIDATE",
                dst = dstPeerId,
                payload = new
                {
                    type = "media",
                    connectionId = connectionId,
                    candidate = new
                    {
                        candidate = candidate.Candidate,
                        sdpMid = candidate.SdpMid,
                        sdpMLineIndex = candidate.SdpMLineIndex,
                        usernameFragment = candidate.UsernameFragment
                    }
                }
            };

            return SendAsync(msg, ct);
        }

        private Uri BuildSocketUrl(string id, string token)
        {
            var wsScheme = _secure ? "wss" : "ws";
            var pathNoSlash = NormalizePathNoTrailingSlash(_path);

            var baseUrl = $"{wsScheme}://{_host}:{_port}{pathNoSlash}?key={_key}";
            return new Uri($"{baseUrl}&id={Uri.EscapeDataString(id)}&token={Uri.EscapeDataString(token)}");
        }


        // ---------- helpers ----------
        private static string NormalizePathNoTrailingSlash(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "/peerjs";

            if (!path.StartsWith("/"))
                path = "/" + path;

            // TrimEnd removes every trailing slash, e.g. "/peerjs//" becomes "/peerjs".
            if (path.EndsWith("/"))
                path = path.TrimEnd('/');

            return path;
        }
        private static string NormalizePath(string path)
        {
            // Example: "peerjs" becomes "/peerjs/", "/peerjs/" stays unchanged and a blank path
            // becomes "/".
            if (string.IsNullOrWhiteSpace(path)) return "/";

            if (!path.StartsWith("/"))
                path = "/" + path;

            if (!path.EndsWith("/"))
                path += "/";

            return path;
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        // ---------------------------------------------------------
        // Dispatch helper
        // ---------------------------------------------------------
        private void Dispatch(JsonElement root)
        {
            // Messages without a string "type" are ignored here; OnMessage has already received
            // them.
            if (!root.TryGetProperty("type", out var typeProp) || typeProp.ValueKind != JsonValueKind.String)
                return;

            var type = typeProp.GetString();

            // OPEN carries no payload, so it is handled before the payload checks.
            if (type == "OPEN")
            {
                OnOpen?.Invoke();
                return;
            }

            if (type == "ERROR")
            {
                // OnError for ERROR messages is raised by ReceiveLoop
                return;
            }

            // For the rest, handle top-level types first: OFFER / ANSWER / CANDIDATE
            if (!root.TryGetProperty("payload", out var payload) ||
                payload.ValueKind != JsonValueKind.Object)
            {
                return; // no payload we can handle
            }

            // PeerJS gives us the remote peer id in "src" at the top-level for incoming messages.
            var src = root.TryGetProperty("src", out var srcProp) &&
                      srcProp.ValueKind == JsonValueKind.String
                         ? srcProp.GetString()
                         : null;

            var connId = payload.TryGetProperty("connectionId", out var connProp) &&
                         connProp.ValueKind == JsonValueKind.String
                            ? connProp.GetString()
                            : null;

            if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(connId))
                return;

            // ----- OFFER / ANSWER -----
            if (type == "OFFER" || type == "ANSWER")
            {
                // payload.sdp must be an object with a string "sdp"; TryGetProperty on a
                // non-object or GetString on a non-string throws, which ends the receive loop.
                if (!payload.TryGetProperty("sdp", out var sdpObj))
                    return;

                var sdp = sdpObj.TryGetProperty("sdp", out var sdpStrProp)
                          ? sdpStrProp.GetString()
                          : null;

                if (string.IsNullOrWhiteSpace(sdp))
                    return;

                // The null-forgiving operators on src and connId rely on the IsNullOrWhiteSpace
                // check above.
                if (type == "OFFER")
                    OnOffer?.Invoke(src!, connId!, sdp);
                else
                    OnAnswer?.Invoke(src!, connId!, sdp);

                return;
            }

            // ----- CANDIDATE -----
            if (type == "CANDIDATE")
            {
                // The payload.candidate object looks like:
                // { candidate, sdpMid, sdpMLineIndex, usernameFragment }
                if (!payload.TryGetProperty("candidate", out var candObj))
                    return;

                // A missing or null "candidate" becomes "", sdpMLineIndex is read only when it is
                // a JSON number, and the other fields fall back to null when absent.
                var dto = new PeerCandidateDto(
                    Candidate: candObj.TryGetProperty("candidate", out var candStrProp)
                               ? candStrProp.GetString() ?? ""
                               : "",
                    SdpMid: candObj.TryGetProperty("sdpMid", out var midProp)
                               ? midProp.GetString()
                               : null,
                    SdpMLineIndex: candObj.TryGetProperty("sdpMLineIndex", out var mlProp) &&
                                   mlProp.ValueKind == JsonValueKind.Number
                               ? mlProp.GetInt32()
                               : null,
                    UsernameFragment: candObj.TryGetProperty("usernameFragment", out var ufProp)
                               ? ufProp.GetString()
                               : null
                );

                // A candidate whose string is empty or whitespace is not passed to OnCandidate.
                if (!string.IsNullOrWhiteSpace(dto.Candidate))
                    OnCandidate?.Invoke(src!, connId!, dto);

                return;
            }
        }
    }
}
