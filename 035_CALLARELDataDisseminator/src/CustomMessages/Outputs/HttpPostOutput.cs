/*
 * Sends each custom message as the body of an HTTP POST to the configured URL, using one
 * HttpClient shared by every instance. Open and Close only toggle IsOpen, which gates Send.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.Extensions;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using NLog;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class HttpPostOutput : BaseOutput
    {
        #region Properties

        public HttpPostCustomMessageOutput OutputRef { get; private set; }

        #endregion Properties

        #region Fields

        private static readonly HttpClient _client = new HttpClient();

        #endregion Fields

        #region Constructors

        public HttpPostOutput(Guid cmID, string templateName, PackagingFormats outputFormat, HttpPostCustomMessageOutput outputRef, IAppSettingsRepository appSettings) : base(cmID)
        {
            OutputRef = outputRef;

            // This runs on the shared static client each time an instance is built, so its headers
            // apply to posts from every HttpPostOutput.
            _client.AddCALLARELHeaders();
        }

        #endregion Constructors

        #region Methods
        public override void Open()
        {
            IsOpen = true;
        }

        public override void Close()
        {
            IsOpen = false;
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            if (IsOpen)
            {
                //Fire and forget
                HttpContent body;
                try
                {
                    // Used only as a test. Text that parses as a JSON array is sent as
                    // application/json; anything else, a JSON object included, goes as plain UTF-8
                    // text.
                    JArray.Parse(msg);
                    body = new StringContent(msg, Encoding.UTF8, "application/json");
                }
                catch
                {
                    body = new StringContent(msg, Encoding.UTF8);
                }

                // The post is not awaited, so base.Send records the message whether or not the
                // request succeeds.
                var task = _client.PostAsync(OutputRef.Url, body);
                base.Send(msg, isDirty);
            }
        }

        #endregion Methods
    }
}
