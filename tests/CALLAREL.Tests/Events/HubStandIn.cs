/*
 * Answers SignalR long-polling requests with an HttpListener and routes each request by its last
 * URL segment. negotiate creates a connection token and its outbox, start records the hubs named
 * in connectionData, and connect and poll drain the outbox. send records the invocation and
 * answers with R=true. Push queues hub-to-client messages for the connections whose connectionData
 * names the hub. DropConnections moves tokens into the dropped set, so their later requests get
 * 503. Requests are handled concurrently, and the state they share is kept in concurrent
 * dictionaries and an interlocked counter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALLAREL.Tests.Events
{
    /// <summary>
    /// Stands in for the web app's SignalR hubs (EventHub, DataHub, ConfigHub) on 127.0.0.1: it takes
    /// the .NET client's long-polling connections, records every hub call and answers it with true,
    /// pushes hub-to-client calls to the connections of a hub, and drops them as a host that goes away.
    /// </summary>
    public sealed class HubStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Outbox per connection token, created at negotiate, so a token that never reaches start
        /// still has one.
        /// </summary>
        private readonly ConcurrentDictionary<string, BlockingCollection<JToken>> _outboxes = new ConcurrentDictionary<string, BlockingCollection<JToken>>();
        /// <summary>
        /// Maps each token to its raw connectionData text, which holds the hub names and is
        /// searched by case-insensitive substring.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _hubsOf = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Tokens are added here and never removed, so a dropped connection is refused for as long
        /// as the instance lives.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _dropped = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// The message cursor, shared by every connection.
        /// </summary>
        private int _messageId;

        public ConcurrentQueue<JObject> Calls { get; } = new ConcurrentQueue<JObject>();

        public HubStandIn(string baseUrl)
        {
            _listener.Prefixes.Add(baseUrl);
            _listener.Start();
            // The accept loop runs on the thread pool and handles each request on its own task. A
            // poll that blocks for up to 1 s therefore never holds up other requests.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => answer(ctx));
                }
            });
        }

        public bool WasCalled(string method) => Calls.Any(c => (string)c["M"] == method);

        /// <summary>
        /// The match is by substring, so a short name can match a longer hub name.
        /// </summary>
        public bool HasConnectionTo(string hub) => _hubsOf.Values.Any(h => h.IndexOf(hub, StringComparison.OrdinalIgnoreCase) >= 0);

        public void Push(string hub, string method, params JToken[] args)
        {
            // If no connection has started on the hub, nothing is queued. Each started token has
            // an outbox because negotiate ran before start.
            foreach (var conn in _hubsOf.Where(h => h.Value.IndexOf(hub, StringComparison.OrdinalIgnoreCase) >= 0))
                _outboxes[conn.Key].Add(JObject.FromObject(new { H = hub, M = method, A = args }));
        }

        /// <summary>Seconds a client tries to reconnect before it closes its connection.</summary>
        public double DisconnectTimeout { get; set; } = 30.0;

        /// <summary>Drops every connection as a host does that goes away: each later request of one fails.</summary>
        public void DropConnections()
        {
            // TryRemove stops two concurrent calls from both handling a token. The outbox is left
            // in place, but no request for that token gets past the 503 check.
            foreach (var token in _hubsOf.Keys)
                if (_hubsOf.TryRemove(token, out _)) _dropped[token] = true;
        }

        private void answer(HttpListenerContext ctx)
        {
            var query = ctx.Request.QueryString;
            // Requests without a token, such as negotiate, use the empty string.
            var token = query["connectionToken"] ?? "";
            string reply = "";
            // The dropped check runs before routing, so every endpoint answers 503 with an empty
            // body for a dropped token.
            if (_dropped.ContainsKey(token)) ctx.Response.StatusCode = 503;
            else switch (ctx.Request.Url.Segments.Last())
            {
                case "negotiate":
                    token = Guid.NewGuid().ToString("N");
                    _outboxes[token] = new BlockingCollection<JToken>();
                    // TryWebSockets is false and LongPollDelay is 0, so the client long-polls and
                    // starts its next poll at once. DisconnectTimeout is read here and takes
                    // effect only for connections negotiated after it is set.
                    reply = JsonConvert.SerializeObject(new { Url = "/signalr", ConnectionToken = token, ConnectionId = token, KeepAliveTimeout = (double?)null,
                        DisconnectTimeout, ConnectionTimeout = 110.0, TryWebSockets = false, ProtocolVersion = query["clientProtocol"], TransportConnectTimeout = 5.0, LongPollDelay = 0.0 });
                    break;
                case "connect":
                    // Only long polling is served. Any other transport gets 400 and an empty body.
                    if (query["transport"] != "longPolling") { ctx.Response.StatusCode = 400; break; }
                    // connect does not wait for messages and sets the S initialize flag in its
                    // reply.
                    reply = messages(token, 0, true);
                    break;
                case "start":
                    // A connection counts from its start, when the client takes it as established.
                    _hubsOf[token] = query["connectionData"] ?? "";
                    reply = "{\"Response\":\"started\"}";
                    break;
                case "poll":
                    // poll waits up to 1 s for a message, then returns an empty batch so that the
                    // client polls again.
                    reply = messages(token, 1000, false);
                    break;
                case "send":
                    // The body is form-encoded as data=<escaped JSON>. The prefix is cut off and
                    // the rest is unescaped before it is parsed.
                    var call = JObject.Parse(Uri.UnescapeDataString(new StreamReader(ctx.Request.InputStream).ReadToEnd().Substring("data=".Length).Replace('+', ' ')));
                    Calls.Enqueue(call);
                    // The reply echoes the invocation id I, which the client uses to match this
                    // result to its call.
                    reply = new JObject { ["I"] = call["I"], ["R"] = true }.ToString(Formatting.None);
                    break;
            }
            // Disposing the writer closes the output stream, and that completes the response.
            using (var writer = new StreamWriter(ctx.Response.OutputStream))
                writer.Write(reply);
        }

        /// <summary>
        /// Waits up to waitMs for the first queued item, then takes the rest without waiting, so
        /// one reply carries everything queued at that moment. For example, three Push calls made
        /// before a poll arrive as an M array of three. An unknown token gets an empty M array.
        /// </summary>
        private string messages(string token, int waitMs, bool initialize)
        {
            var sent = new JArray();
            if (_outboxes.TryGetValue(token, out var outbox) && outbox.TryTake(out var first, waitMs))
            {
                sent.Add(first);
                while (outbox.TryTake(out var next)) sent.Add(next);
            }
            // C increases with every reply across all connections, so no two replies carry the
            // same cursor.
            var reply = new JObject { ["C"] = Interlocked.Increment(ref _messageId).ToString(), ["M"] = sent };
            if (initialize) reply["S"] = 1;
            return reply.ToString(Formatting.None);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the accept
            // loop.
            _listener.Close();
        }
    }
}
