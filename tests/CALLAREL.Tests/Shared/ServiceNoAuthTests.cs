/*
 * Exercises ServiceNoAuth's retries against a local HttpListener. The listener fails the first
 * POST with 503, so the call only succeeds if it retries. After the listener has stopped, a GET
 * with retries turned off is expected to come back as a failed response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CALLAREL.ResilientServiceClient;
using Xunit;

namespace CALLAREL.Tests.Shared
{
    public class ServiceNoAuthTests
    {
        private class Factory : IHttpClientFactory
        {
            /// <summary>
            /// Each call gets a new HttpClient.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient();
        }

        [Fact]
        public async Task PostIsRetriedUntilTheEndpointSucceedsAndItsBodyIsReturned()
        {
            // Random.Next's upper bound is exclusive, so the port falls in 20000–29999.
            var port = new Random().Next(20000, 30000);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string posted = null;
            var server = Task.Run(async () =>
            {
                // Exactly two requests are answered: the first with 503 "busy", the second with
                // 200 and the value of the x-callarel-port header. posted keeps the body of the
                // last request.
                for (int i = 0; i < 2; i++)
                {
                    var ctx = await listener.GetContextAsync();
                    posted = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    ctx.Response.StatusCode = i == 0 ? 503 : 200;
                    using (var w = new StreamWriter(ctx.Response.OutputStream)) w.Write(i == 0 ? "busy" : "OK " + ctx.Request.Headers["x-callarel-port"]);
                }
            });

            // Retries = 2 leaves room for the one retry needed. RetryPause = 0 means the test does
            // not wait between attempts.
            var client = new ServiceNoAuth(new Factory()) { ImplementRetries = true, Retries = 2, RetryPause = 0 };
            var response = await client.CallPostServiceAsync($"http://127.0.0.1:{port}/svc/leg", "{\"leg\":1}",
                new System.Collections.Generic.Dictionary<string, string> { { "x-callarel-port", "7" } });
            await server;
            listener.Stop();

            Assert.True(response.IsSuccess);
            Assert.Equal("OK 7", response.Content);
            Assert.Equal("{\"leg\":1}", posted);

            client.ImplementRetries = false;
            // Nothing listens on the port any more, so this single attempt fails.
            var failed = await client.CallGetServiceAsync($"http://127.0.0.1:{port}/gone", null);
            Assert.False(failed.IsSuccess);
        }
    }
}
