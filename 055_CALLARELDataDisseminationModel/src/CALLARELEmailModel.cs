/*
 * Holds one email's addresses, subject, body and named byte-array attachments, and converts it to
 * three forms: a CALLARELEmail XML element that GetXml and LoadXml round-trip (attachment contents
 * as base64), a MimeKit MimeMessage, and a System.Net.Mail MailMessage. The parameterised
 * constructor can append an MD5 hex sidecar attachment for each attachment. Both message
 * conversions split the address strings on commas and semicolons and set fixed sender addresses.
 * They then append a callarel.info.xml attachment built from the vessel model, the assembly's
 * product version and the host name. Failures in XML building, XML loading and metadata building
 * are logged through NLog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.IO;
using MimeKit;
using CALLAREL.VesselProfileModel;
using System.Reflection;
using System.Diagnostics;
using MimeKit.Utils;
using NLog;

namespace CALLAREL.DataDisseminationModel
{
    /// <summary>
    /// Trivial class to encapsulate an email to be sent by Atlas and delivered to SIMS where appropriate.
    /// Can be converted to a System.Net MailMessage or a MimeKit message
    /// </summary>
    public class CALLARELEmailModel
    {
        /// <summary>
        /// Guid.Empty stands for "no release"; GetXml writes this as the xml-release-id attribute,
        /// and the metadata attachment writes it on DeviceConfiguration.
        /// </summary>
        public Guid XmlReleaseID { get; set; } = System.Guid.Empty;
        /// <summary>
        /// Comma- or semicolon-separated address list; both conversion methods call Split on it
        /// without a null check, so it must be set before ToMimekitMessage or ToMessage is called.
        /// </summary>
        public string To { get; set; }
        public string CC { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Pairs of file name and raw bytes; as a list it allows duplicate names, and each Key
        /// becomes both the attachment file name and the XML name attribute.
        /// </summary>
        public List<KeyValuePair<string, byte[]>> Attachments { get; set; }

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public CALLARELEmailModel() 
        {
            // Only Attachments is initialised here, so GetXml and the conversions can enumerate
            // it; the string properties stay null until set, and GetXml writes null ones as empty
            // text.
            Attachments = new();
            
        }
        /// <summary>
        /// A null subject or body becomes "", and CC and Bcc start as "" so the conversions skip
        /// them; passing null explicitly for attachments gives an empty list.
        /// </summary>
        public CALLARELEmailModel(Guid xmlReleaseID, string to, string subject, string body, bool hashAttachments = true, params KeyValuePair<string,byte[]>[]? attachments)
        {
            XmlReleaseID = xmlReleaseID;
            To = to;
            Subject = subject ?? "";
            Body = body ?? "";
            CC = ""; Bcc = "";
            // ToList copies the params array into a new list, so the AddRange below never touches
            // the caller's array.
            Attachments = attachments == null ? new List<KeyValuePair<string, byte[]>>() : attachments.ToList();
            
            // Example: an attachment "log.csv" gains a companion "log.csv.md5" whose bytes are the
            // UTF-8 form of the 32 lowercase hex characters of its MD5 hash.
            if (Attachments.Any() && hashAttachments)
            {
                List<KeyValuePair<string,byte[]>> hashes = new List<KeyValuePair<string, byte[]>>();
                foreach(var attach in Attachments)
                {
                    hashes.Add(new KeyValuePair<string,byte[]>(attach.Key + ".md5",Encoding.UTF8.GetBytes(getMd5Hash(attach.Value))));
                }
                // The hashes are gathered first and added after the loop, because adding to
                // Attachments while enumerating it would throw InvalidOperationException.
                Attachments.AddRange(hashes);
            }
        }

        /// <summary>
        /// Generate and return an XML element in the format of this schema:
        /// <CALLARELEmail>
        /// <To>[string of addresses where the email should be sent]</To>
        /// <CC>[string of addresses where the email should be carbon copied]</CC>
        /// <BCC>[string of addresses where the email should be blind carbon copied]</BCC>
        /// <Subject>[Email Subject]</Subject>
        /// <Body>[Email Body]</Body>
        /// <Attachments>
        ///     <Attachment name="[filename.ext]">
        ///         <Contents>[base64 encoded file contents]</Contents>
        ///     </Attachment>
        /// </Attachments>
        /// </CALLARELEmail>
        /// </summary>
        /// <returns></returns>
        public XElement GetXml()
        {
            try
            {
                // CDATA keeps the address, subject and body text from being entity-escaped; a null
                // Attachments list makes Select throw, which the catch below logs.
                return new XElement("CALLARELEmail",new XAttribute("xml-release-id",XmlReleaseID.ToString()), 
                              new XElement("To", new XCData(To ?? "")),
                              new XElement("CC", new XCData(CC ?? "")),
                              new XElement("BCC", new XCData(Bcc ?? "")),
                              new XElement("Subject", new XCData(Subject ?? "")),
                              new XElement("Body", new XCData(Body ?? "")),
                              new XElement("Attachments", Attachments.Select(curAttachment => new XElement("Attachment", new XAttribute("name",curAttachment.Key), new XElement("Contents", Convert.ToBase64String(curAttachment.Value)))).ToList()));
            }
            catch(Exception e)
            {
                _logger.Error(e, "Error generating XML from CALLAREL Email object!");
            }
            // Reached only after a logged failure, so callers must handle a null result.
            return null;
        }

        /// <summary>
        /// Set the object properties based on the provided XML. Attachments will be initialized if not populated.
        /// </summary>
        /// <param name="xml"></param>
        public void LoadXml(XElement xml)
        {
            try
            {
                // Fields are assigned in order, so a failure partway through leaves earlier
                // properties updated and later ones unchanged, and it is only logged.
                if (xml.Name.LocalName != "CALLARELEmail")
                    throw new ArgumentException("Invalid XML element, unable to parse!");
                // A missing attribute gives Guid.Empty, while a malformed one makes Guid.Parse
                // throw.
                XmlReleaseID = xml.Attribute("xml-release-id") != null ? Guid.Parse(xml.Attribute("xml-release-id").Value) : System.Guid.Empty;
                // Descendants matches at any depth, and First throws InvalidOperationException
                // when no such element exists, so To, CC, BCC, Subject and Body must all be
                // present.
                To = xml.Descendants("To").First().Value;
                CC = xml.Descendants("CC").First().Value; // may be emtpy
                Bcc = xml.Descendants("BCC").First().Value; // may be empty
                Subject = xml.Descendants("Subject").First().Value;
                Body = xml.Descendants("Body").First().Value;
                // Attachments is replaced even when the XML has no Attachments element; every
                // child element is read regardless of its name, and each needs a name attribute
                // and a Contents element holding valid base64.
                Attachments = new List<KeyValuePair<string, byte[]>>();
                if(xml.Element("Attachments") != null)
                {
                    foreach(var curAttachment in xml.Element("Attachments").Elements())
                    {
                        Attachments.Add(new KeyValuePair<string, byte[]>(curAttachment.Attribute("name").Value, Convert.FromBase64String(curAttachment.Descendants("Contents").First().Value)));
                    }
                }
            }
            catch(Exception e)
            {
                _logger.Error(e, "Error loading XML into CALLAREL Email object!");
            }
            
        }
        /// <summary>
        /// Errors raised by XDocument.Parse, such as malformed text, are caught and logged here.
        /// </summary>
        public void LoadXml(string xml)
        {

            try
            {
                // A root other than CALLARELEmail makes Element return null, which fails in the
                // overload above and is logged there.
                LoadXml(XDocument.Parse(xml).Element("CALLARELEmail"));
            }
            catch(Exception e)
            {
                _logger.Error(e, "Error loading XML into CALLAREL Email object!");
            }
        }

        /// <summary>
        /// A null vModel only fails inside the metadata try block, so the mail is still built,
        /// without the metadata attachment.
        /// </summary>
        public MimeKit.MimeMessage ToMimekitMessage(VesselModel vModel)
        {
            MimeKit.MimeMessage msg = new MimeKit.MimeMessage();
            // From ends up with two mailboxes, this one and the one added after the Bcc loop;
            // Sender names the second.
            msg.From.Add(new MailboxAddress("DoNotReply.Mailer","DoNotReply.Mailer@mail.example"));
            // Entries are passed on exactly as split, with no trimming or removal of empty
            // entries, and a parse failure here is not caught, so it reaches the caller.
            foreach (string address in To.Split(new char[] { ',', ';' }))
            {
                msg.To.Add(MailboxAddress.Parse(address));
            }
            // CC and Bcc are optional; null, empty or whitespace-only values add no recipients.
            if (!string.IsNullOrWhiteSpace(CC))
            {
                foreach (string cc in CC.Split(new char[] { ',', ';' }))
                {
                    msg.Cc.Add(MailboxAddress.Parse(cc));
                }
            }
            if (!string.IsNullOrWhiteSpace(Bcc))
            {
                foreach (string bcc in Bcc.Split(new char[] { ',', ';' }))
                {
                    msg.Bcc.Add(MailboxAddress.Parse(bcc));
                }
            }
            msg.From.Add(new MailboxAddress("DoNotReply", "DoNoReply@CALLAREL.DDT"));
            msg.Sender = MailboxAddress.Parse("DoNoReply@CALLAREL.DDT");
            msg.Subject = Subject;
            var body = new BodyBuilder();
            body.TextBody = Body;
            foreach(var attachment in Attachments)
            {
                body.Attachments.Add(attachment.Key, attachment.Value);
            }
            // Metadata failure is logged and the mail still goes out without callarel.info.xml.
            try
            {

                // Every vessel and contact value falls back to "" when its parent object or the
                // value itself is null, so a sparse VesselModel still yields a complete document.
                XDocument callarelMetadataDoc = new(new XElement("Sender", new XElement("CALLAREL", new XAttribute("software-version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion),
                    new XAttribute("hostname", Environment.MachineName),
                    new XAttribute("support","support@mail.example")),
                    new XElement("Vessel", new XAttribute("name", vModel.VInfo == null ? "" : vModel.VInfo.Name ?? ""),
                    new XAttribute("callsign", vModel.VInfo == null ? "" : vModel.VInfo.CallSign ?? ""),
                    new XAttribute("poc", vModel.Contact == null || vModel.Contact.PrimaryPOC == null ? "" : vModel.Contact.PrimaryPOC.Name ?? ""),
                    new XAttribute("poc-email", vModel.Contact == null || vModel.Contact.PrimaryPOC == null ? "" : vModel.Contact.PrimaryPOC.EMail ?? "")),
                    new XElement("DeviceConfiguration",
                    new XAttribute("xml-release-id", XmlReleaseID)),
                    new XElement("Technician",
                    new XAttribute("name", vModel.Contact == null || vModel.Contact.Technician1 == null ? "" : vModel.Contact.Technician1.Name ?? ""),
                    new XAttribute("email", vModel.Contact == null || vModel.Contact.Technician1 == null ? "" : vModel.Contact.Technician1.EMail ?? ""))));
                // ASCII encoding turns any non-ASCII character in names or host data into '?'.
                body.Attachments.Add("callarel.info.xml", Encoding.ASCII.GetBytes(callarelMetadataDoc.ToString()));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error adding CALLAREL Metadata to email!");
            }

            // The body is built only after the metadata attempt, so callarel.info.xml is included
            // whenever it was created.
            msg.Body = body.ToMessageBody();
            return msg;

        }
        /// <summary>
        /// Mirrors ToMimekitMessage for System.Net.Mail; MailAddressCollection.Add throws on an
        /// empty or malformed entry, and nothing here catches it.
        /// </summary>
        public System.Net.Mail.MailMessage ToMessage(VesselModel vModel) {

            MailMessage message = new MailMessage();

            foreach(string address in To.Split(new char[] { ',', ';' }))
            {
                message.To.Add(address);
            }
            if (!string.IsNullOrWhiteSpace(CC))
            {
                foreach (string cc in CC.Split(new char[] { ',', ';' }))
                {
                    message.CC.Add(cc);
                }
            }
            if (!string.IsNullOrWhiteSpace(Bcc)) {
                foreach (string bcc in Bcc.Split(new char[] { ',', ';' }))
                {
                    message.Bcc.Add(bcc);
                }
            }

            // Unlike the MimeKit path, From holds a single address here.
            message.From = new MailAddress("DoNoReply@CALLAREL.DDT", "DoNotReply");
            message.Subject = Subject;
            message.Body = Body;
            message.IsBodyHtml = false;
            message.Sender = new MailAddress("DoNoReply@CALLAREL.DDT");

            foreach(var attachment in Attachments)
            {
                // These streams are not disposed here; they stay open until the returned
                // MailMessage and its attachments are disposed, so the caller owns that disposal.
                MemoryStream ms = new MemoryStream(attachment.Value);
                message.Attachments.Add(new Attachment(ms, attachment.Key));
            }

            try
            {

                XDocument callarelMetadataDoc = new(new XElement("Sender", new XElement("CALLAREL", new XAttribute("software-version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion),
                    new XAttribute("hostname", Environment.MachineName),
                    new XAttribute("support", "support@mail.example")),
                    new XElement("Vessel", new XAttribute("name", vModel.VInfo == null ? "" : vModel.VInfo.Name ?? ""),
                    new XAttribute("callsign", vModel.VInfo == null ? "" : vModel.VInfo.CallSign ?? ""),
                    new XAttribute("poc", vModel.Contact == null || vModel.Contact.PrimaryPOC == null ? "" : vModel.Contact.PrimaryPOC.Name ?? ""),
                    new XAttribute("poc-email", vModel.Contact == null || vModel.Contact.PrimaryPOC == null ? "" : vModel.Contact.PrimaryPOC.EMail ?? "")),
                    new XElement("DeviceConfiguration",
                    new XAttribute("xml-release-id", XmlReleaseID)),
                    new XElement("Technician",
                    new XAttribute("name", vModel.Contact == null || vModel.Contact.Technician1 == null ? "" : vModel.Contact.Technician1.Name ?? ""),
                    new XAttribute("email", vModel.Contact == null || vModel.Contact.Technician1 == null ? "" : vModel.Contact.Technician1.EMail ?? ""))));
                message.Attachments.Add(new Attachment(new MemoryStream(Encoding.ASCII.GetBytes(callarelMetadataDoc.ToString())), "callarel.info.xml"));
            }
            catch(Exception e)
            {
                _logger.Error(e, "Error adding CALLAREL Metadata to email!");
            }

            return message;
        }

        /// <summary>
        /// Produces lowercase hex of the 16-byte MD5 digest, always 32 characters, for the .md5
        /// sidecar attachments.
        /// </summary>
        private static String getMd5Hash(byte[] input)
        {
            // Create a new instance of the MD5 hasher.
            using MD5 md5Hasher = MD5.Create();

            // Compute the hash of the input bytes.
            byte[] data = md5Hasher.ComputeHash(input);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" pads each byte to two digits; for example, 0x0A becomes "0a" rather than
                // "a", which keeps the length fixed.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
