/*
 * Runs an OWIN pipeline, built once from the caller's configure delegate, behind an HttpListener.
 * The constructor starts the listener and a background loop that hands each accepted request to
 * Serve without awaiting it. Serve maps the HttpListener request into an OWIN environment and
 * wraps the real response in ResponseBody. ResponseBody is a write-only stream that copies the
 * pipeline's status and headers onto the response on its first write, flush or close. Dispose
 * closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Owin;

namespace CALLAREL.Tests.Infra
{
    /// <summary>
    /// Stands in for the web app's host in tests: an OWIN pipeline served over HttpListener on
    /// 127.0.0.1. Each response's status and headers go out before its first body byte, so SignalR's
    /// streamed responses reach the client as they are written.
    /// </summary>
    internal sealed class OwinListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public OwinListener(string prefix, Action<IAppBuilder> configure)
        {
            var builder = new AppBuilder();
            configure(builder);
            // Build turns what configure registered into a single OWIN application delegate, which
            // Serve calls once per request.
            var app = (Func<IDictionary<string, object>, Task>)builder.Build(typeof(Func<IDictionary<string, object>, Task>));
            // Prefixes must be added before Start.
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The task is discarded so the loop can accept the next request at once. A
                    // streamed response may stay open as long as its client stays connected.
                    var _ = Serve(app, context);
                }
            });
        }

        private static async Task Serve(Func<IDictionary<string, object>, Task> app, HttpListenerContext context)
        {
            var request = context.Request;
            var response = new ResponseBody(context.Response);
            // The environment holds response.Headers and the ResponseBody itself, so whatever the
            // pipeline writes to them is what Started later reads. No owin.ResponseStatusCode key
            // is set here, so the status stays 200 unless the pipeline adds one.
            response.Environment = new Dictionary<string, object>
            {
                ["owin.Version"] = "1.0", ["owin.RequestMethod"] = request.HttpMethod, ["owin.RequestScheme"] = "http",
                ["owin.RequestProtocol"] = "HTTP/1.1", ["owin.RequestPathBase"] = "", ["owin.RequestPath"] = request.Url.AbsolutePath,
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'), ["owin.RequestBody"] = request.InputStream,
                ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                ["owin.ResponseHeaders"] = response.Headers, ["owin.ResponseBody"] = response, ["owin.CallCancelled"] = CancellationToken.None,
            };
            // A request the pipeline fails (a hub the default resolver cannot make) still ends.
            try { await app(response.Environment); }
            finally { response.Close(); }
        }

        public void Dispose() => _listener.Close();

        private sealed class ResponseBody : Stream
        {
            private readonly HttpListenerResponse _response;
            /// <summary>
            /// Becomes true once status and headers have been copied; after that, changes to
            /// Headers or to owin.ResponseStatusCode have no effect.
            /// </summary>
            private bool _started;

            public ResponseBody(HttpListenerResponse response) { _response = response; }

            public IDictionary<string, object> Environment { get; set; }
            public Dictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            private Stream Started()
            {
                if (!_started)
                {
                    _started = true;
                    _response.StatusCode = Environment.TryGetValue("owin.ResponseStatusCode", out object code) ? (int)code : 200;
                    // Content-Length is skipped, so no fixed length is declared for a body written
                    // in pieces. Content-Type goes through the ContentType property and uses only
                    // its first value. Any other header joins its values with commas, so {"a","b"}
                    // becomes "a,b".
                    foreach (var header in Headers.Where(h => !h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) _response.ContentType = header.Value[0];
                        else _response.Headers[header.Key] = string.Join(",", header.Value);
                }
                return _response.OutputStream;
            }

            public override void Write(byte[] buffer, int offset, int count) { Started().Write(buffer, offset, count); Flush(); }
            public override void Flush() => Started().Flush();
            /// <summary>
            /// Started runs first so that a response with no body still sends its status and
            /// headers. An ObjectDisposedException from a response that was already disposed is
            /// ignored, so Serve's finally block does not throw.
            /// </summary>
            public override void Close() { Started(); try { _response.Close(); } catch (ObjectDisposedException) { } }
            /// <summary>
            /// Only writing is supported; the length, position, read and seek members throw
            /// NotSupportedException.
            /// </summary>
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
