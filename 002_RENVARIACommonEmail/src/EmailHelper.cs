/*
 * Sends a MimeKit message through an HTTP mail service. The whole message is written to memory,
 * base64-encoded as the POST body, and the result is taken from the response status. Every call
 * shares one static HttpClient.
 */
using MimeKit;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace RENVARIA.Common.Email
{
    public static class EmailHelper
    {
        private static HttpClient _httpClient = new HttpClient();

        public static HttpClient HttpClient => _httpClient;

        public static async Task<bool> SendMessageAsync(MimeMessage message, string authToken, string sendingApplicationName, ILogger logger = null)
        {
            // Blank or whitespace-only values throw before any network work, outside the try, so
            // callers get these exceptions rather than false.
            if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(authToken))
                throw new ArgumentException("Authentication Token is required!", nameof(authToken));

            if (string.IsNullOrWhiteSpace(sendingApplicationName) || string.IsNullOrWhiteSpace(sendingApplicationName))
                throw new ArgumentException("Application Name is required and must match whitelist on server!", nameof(sendingApplicationName));

            try
            {
                string content = "";

                using (var ms = new MemoryStream())
                {
                    message.WriteTo(ms);
                    content = Convert.ToBase64String(ms.ToArray());
                }

                // The token travels as the code query parameter, and the application name goes in
                // a header below.
                string requestUri = $"https://sendmail-service.example/api/SendMail?code={authToken}";
                var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Content = new StringContent(content)
                };

                requestMessage.Headers.Add("applicationName", sendingApplicationName);

                // Serialization or network exceptions are caught below, logged when a logger is
                // given, and become false.
                var response = await HttpClient.SendAsync(requestMessage);

                logger?.LogInformation(response.IsSuccessStatusCode ? "Email sent successfully" : "Error sending email!");

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error sending email!");
            }

            return false;
        }
    }

}
