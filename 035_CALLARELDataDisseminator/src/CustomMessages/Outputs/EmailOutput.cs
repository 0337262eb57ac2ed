/*
 * Sends each custom message by email, either as an ASCII attachment or placed ahead of a fixed
 * body text that names the template and the ship. Open and Close only toggle IsOpen, and Send does
 * nothing while it is false.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationModel;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.Collections.Generic;
using System.Text;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class EmailOutput : BaseOutput
    {
        #region Fields

        private readonly string EMAIL_BODY;
        private readonly string ATTACHMENT_NAME;

        #endregion Fields

        #region Properties

        public EmailCustomMessageOutput OutputRef { get; private set; }

        #endregion Properties

        #region Constructors

        public EmailOutput(Guid cmID, string templateName, PackagingFormats outputFormat, EmailCustomMessageOutput outputRef, IAppSettingsRepository appSettings) : base(cmID)
        {
            OutputRef = outputRef;
            var shipID = appSettings.GetCurrentShipID();
            // The ship name is looked up once, at construction, from the current ship ID. The body
            // text keeps that name for the life of this output.
            var shipName = CFEModel.Models.ReferenceModel.Instance.Ships[shipID].Name;
            EMAIL_BODY = $"This is an automated recurring message sent using the DALMELIA CALLAREL Data Dissemination Tool.  See attached for data file.{"\r\n"}{"\r\n"}   Template Name:{"\t"}{templateName}{"\r\n"}   Ship Name:{"\t"}{shipName}{"\r\n"}";

            string fileExt = "txt";
            // Only the comma, JSON and XML formats get their own extension. Exact, tab-delimited
            // and any other format fall back to txt, so a JSON template attaches data.json and a
            // tab-delimited one attaches data.txt.
            switch (outputFormat)
            {
                case PackagingFormats.Exact:
                    break;
                case PackagingFormats.CommaDelimited:
                    fileExt = "csv";
                    break;
                case PackagingFormats.TabDelimited:
                    break;
                case PackagingFormats.JSON:
                    fileExt = "json";
                    break;
                case PackagingFormats.XML:
                    fileExt = "xml";
                    break;
                default:
                    break;
            }

            ATTACHMENT_NAME = $"data.{fileExt}";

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
                var email = new CALLARELEmailModel
                {
                    To = OutputRef.To,
                    Subject = OutputRef.Subject,
                    Body = EMAIL_BODY,
                };

                // ASCII encoding turns each non-ASCII character into '?', so the attachment can
                // differ from msg. In the inline case the message comes first, followed by CRLF,
                // an extra LF and the standard body.
                if (OutputRef.AsAttachment)
                    email.Attachments.Add(new KeyValuePair<string, byte[]>(ATTACHMENT_NAME, ASCIIEncoding.ASCII.GetBytes(msg)));
                else
                    email.Body = $"{msg}\r\n\n{email.Body}";

                //Fire and forget
                Disseminator.DisseminationRepo.SendEmail(email, true);
                // This runs once SendEmail returns; the method does not wait on any delivery
                // result.
                base.Send(msg, isDirty);
            }
        }

        #endregion Methods
    }
}
