// Stand-in for Microsoft.Owin.Host.SystemWeb (Katana), which is not served here: one request as
// an OWIN environment over System.Web's HttpContext. The user and the response status are read
// and written through to HttpContext; response headers set by middleware reach HttpResponse when
// the headers are sent, after the server.OnSendingHeaders callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    internal sealed class OwinCallContext
    {
        internal const string Key = "Microsoft.Owin.Host.SystemWeb.OwinCallContext";

        private readonly List<Tuple<Action<object>, object>> _onSendingHeaders = new List<Tuple<Action<object>, object>>();
        /// <summary>
        /// This dictionary holds only what middleware set, and headers that ASP.NET or MVC put on
        /// HttpResponse never appear in it. Katana's owin.ResponseHeaders is a live view of
        /// HttpResponse.Headers.
        /// </summary>
        private readonly Dictionary<string, string[]> _responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly TaskCompletionSource<object> _fallenThrough = new TaskCompletionSource<object>();
        private readonly TaskCompletionSource<object> _requestEnd = new TaskCompletionSource<object>();
        private readonly CancellationTokenSource _cancelled = new CancellationTokenSource();
        private bool _headersSent;

        public OwinCallContext(HttpContext context)
        {
            HttpContext = context;
            var request = context.Request;
            var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers)
                headers[name] = request.Headers.GetValues(name);
            Environment = new OwinEnvironment(context)
            {
                [Key] = this,
                ["owin.Version"] = "1.0",
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.IsSecureConnection ? "https" : "http",
                ["owin.RequestPathBase"] = request.ApplicationPath == "/" ? "" : request.ApplicationPath,
                ["owin.RequestPath"] = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo,
                ["owin.RequestQueryString"] = request.ServerVariables["QUERY_STRING"] ?? "",
                ["owin.RequestProtocol"] = request.ServerVariables["SERVER_PROTOCOL"],
                ["owin.RequestHeaders"] = headers,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = _responseHeaders,
                ["owin.ResponseBody"] = new OwinResponseStream(this),
                ["owin.CallCancelled"] = _cancelled.Token,
                ["server.RemoteIpAddress"] = request.UserHostAddress,
                ["server.RemotePort"] = request.ServerVariables["REMOTE_PORT"],
                ["server.LocalIpAddress"] = request.ServerVariables["LOCAL_ADDR"],
                ["server.LocalPort"] = request.ServerVariables["SERVER_PORT"],
                ["server.IsLocal"] = request.IsLocal,
                ["server.OnSendingHeaders"] = new Action<Action<object>, object>(OnSendingHeaders),
            };
        }

        public HttpContext HttpContext { get; }

        public IDictionary<string, object> Environment { get; }

        public Task Pipeline { get; set; }

        /// <summary>Completes when the request reaches the end of the pipeline unanswered.</summary>
        public Task FallenThrough => _fallenThrough.Task;

        public Task FallThrough()
        {
            _fallenThrough.TrySetResult(null);
            return _requestEnd.Task;
        }

        public void End()
        {
            // Only End cancels owin.CallCancelled, and OwinHttpModule calls End just for requests
            // that fell through. For a request that middleware answered, the token never fires.
            // Katana also cancels it when the client disconnects.
            _cancelled.Cancel();
            _requestEnd.TrySetResult(null);
        }

        private void OnSendingHeaders(Action<object> callback, object state)
        {
            lock (_onSendingHeaders)
                _onSendingHeaders.Add(Tuple.Create(callback, state));
        }

        /// <summary>Runs the callbacks (last registered first) and hands the headers to HttpResponse, once.</summary>
        public void SendingHeaders()
        {
            lock (_onSendingHeaders)
            {
                if (_headersSent) return;
                _headersSent = true;
            }
            for (int i = _onSendingHeaders.Count - 1; i >= 0; i--)
                _onSendingHeaders[i].Item1(_onSendingHeaders[i].Item2);
            var response = HttpContext.Response;
            foreach (var header in _responseHeaders)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    response.ContentType = header.Value.FirstOrDefault();
                else if (header.Key.Equals("Location", StringComparison.OrdinalIgnoreCase))
                    response.RedirectLocation = header.Value.FirstOrDefault();
                else
                    foreach (var value in header.Value)
                        response.AppendHeader(header.Key, value);
            }
        }
    }

    /// <summary>The environment dictionary; server.User and the response status live on HttpContext.</summary>
    internal sealed class OwinEnvironment : IDictionary<string, object>
    {
        private static readonly string[] LiveKeys = { "server.User", "owin.ResponseStatusCode", "owin.ResponseReasonPhrase" };
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly HttpContext _context;

        public OwinEnvironment(HttpContext context)
        {
            _context = context;
        }

        public object this[string key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key);
            set
            {
                switch (key)
                {
                    case "server.User":
                        _context.User = (IPrincipal)value;
                        Thread.CurrentPrincipal = (IPrincipal)value;
                        break;
                    case "owin.ResponseStatusCode":
                        _context.Response.StatusCode = (int)value;
                        break;
                    case "owin.ResponseReasonPhrase":
                        _context.Response.StatusDescription = (string)value;
                        break;
                    default:
                        _values[key] = value;
                        break;
                }
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            switch (key)
            {
                case "server.User":
                    value = _context.User;
                    return true;
                case "owin.ResponseStatusCode":
                    value = _context.Response.StatusCode;
                    return true;
                case "owin.ResponseReasonPhrase":
                    value = _context.Response.StatusDescription;
                    return true;
                default:
                    return _values.TryGetValue(key, out value);
            }
        }

        public bool ContainsKey(string key) => LiveKeys.Contains(key) || _values.ContainsKey(key);

        public void Add(string key, object value)
        {
            if (ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added: " + key);
            this[key] = value;
        }

        public bool Remove(string key) => _values.Remove(key);

        public ICollection<string> Keys => LiveKeys.Concat(_values.Keys).ToList();

        public ICollection<object> Values => Keys.Select(key => this[key]).ToList();

        public int Count => LiveKeys.Length + _values.Count;

        public bool IsReadOnly => false;

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public void Clear() => _values.Clear();

        public bool Contains(KeyValuePair<string, object> item) => TryGetValue(item.Key, out var value) && Equals(value, item.Value);

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);

        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && _values.Remove(item.Key);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() =>
            Keys.Select(key => new KeyValuePair<string, object>(key, this[key])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>owin.ResponseBody: sends the headers before the first byte, then writes to HttpResponse.</summary>
    internal sealed class OwinResponseStream : Stream
    {
        private readonly OwinCallContext _call;

        public OwinResponseStream(OwinCallContext call)
        {
            _call = call;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _call.SendingHeaders();
            _call.HttpContext.Response.OutputStream.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer, offset, count);
            return Task.FromResult(0);
        }

        public override void Flush()
        {
            _call.SendingHeaders();
            _call.HttpContext.Response.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Flush();
            return Task.FromResult(0);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
