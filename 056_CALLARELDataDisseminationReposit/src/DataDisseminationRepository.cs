/*
 * Gathers the ship's outbound data paths. It lists UDP relay messages and custom message templates
 * of the current configuration and sends mail through MailKit, keeping failed mails for a retry.
 * It builds and mails daily SAMOS and TSG packages from stored messages, and reads or updates NCEI
 * SDAT tracking over one shared HttpClient. Every mail path ends in SendEmailAsync, the only place
 * that writes failed mails to the email folder; ProcessUnsentEmailsAsync later drains that folder.
 * The SAMOS and TSG sends rely on configurationsForDay to split a day at configuration release
 * boundaries.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RENVARIA.Common.Encryption;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataDisseminationModel;
using CALLAREL.DataDisseminationRepositories.SAMOS;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.Exceptions;
using CALLAREL.Parsing;
using CALLAREL.TemplateManagerModel.TemplateModels;
using CALLAREL.TemplateRepositories;
using CALLAREL.VesselProfileModel;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace CALLAREL.DataDisseminationRepositories
{
    /// <summary>
    /// Mail goes out over SMTP from the SMTP.* application settings (user, password and app token
    /// stored encrypted); a mail that fails is kept as its XML in the email folder and sent again
    /// by ProcessUnsentEmailsAsync. SAMOS and TSG days are mailed as attachments to the
    /// SAMOS.DataEmailAddress / TSG.EmailAddress settings; SAMOS quality and NCEI tracking are read
    /// as JSON from the SAMOS.QualityUrl / NCEI.SDAT.Url settings.
    /// </summary>
    public class DataDisseminationRepository : IDataDisseminationRepository
    {
        public const string EMAIL_SUBFOLDER_NAME = "Email";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One client is shared by every instance and call, so connections are reused rather than
        /// opened per request. Requests run with HttpClient's default timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly IAppSettingsRepository _appSettings;
        private readonly IDeviceConfigurationRepository _deviceConfigRepo;
        private readonly IEditableTemplateRepository _templateRepo;
        private readonly IVesselProfileRepository _vesselRepo;
        private readonly IMessageRepository _messageRepo;
        private readonly ISAMOSDataPackager _samosPackager;
        private readonly ITSGDataPackager _tsgPackager;

        /// <summary>
        /// The path is recomputed on every read, so a changed DefaultCALLARELFolder setting applies
        /// at once. Path.Combine throws when the setting is null.
        /// </summary>
        private string EmailFolder => Path.Combine(_appSettings.GetApplicationSetting("DefaultCALLARELFolder"), EMAIL_SUBFOLDER_NAME);

        public DataDisseminationRepository(IAppSettingsRepository appSettings, IDeviceConfigurationRepository deviceConfigRepo,
            IEditableTemplateRepository templateRepo, IVesselProfileRepository vesselRepo, IMessageRepository messageRepo,
            ISAMOSDataPackager samosPackager, ITSGDataPackager tsgPackager)
        {
            _appSettings = appSettings;
            _deviceConfigRepo = deviceConfigRepo;
            _templateRepo = templateRepo;
            _vesselRepo = vesselRepo;
            _messageRepo = messageRepo;
            _samosPackager = samosPackager;
            _tsgPackager = tsgPackager;
        }

        #region Broadcasts and templates

        public IEnumerable<MessageDefinitionModel> GetUDPBroadcastMessages()
        {
            // With no current configuration the null-conditional yields null and an empty list is
            // returned. A message is listed only if it is flagged for relay and also has a port.
            return _deviceConfigRepo.CurrentDeviceConfiguration?.ConfigModels.Values.OfType<MessageDefinitionModel>()
                .Where(m => m.IsRelayViaUdpBroadcast && m.UdpBroadcastPortNo.HasValue).ToList() ?? new List<MessageDefinitionModel>();
        }

        /// <summary>
        /// Templates of the type whose model is CustomMessageTemplate; none before a configuration
        /// is published.
        /// </summary>
        public IEnumerable<CustomMessageTemplate> GetCustomMessageTemplates()
        {
            // The template type is found by the full name of its model class. When no type
            // matches, the result is empty.
            var type = _templateRepo.GetEditableTemplateTypes().FirstOrDefault(t => t.template_model_type == typeof(CustomMessageTemplate).FullName);
            try
            {
                return type == null ? new List<CustomMessageTemplate>() : _templateRepo.GetCurrentTemplatesOfType(type).OfType<CustomMessageTemplate>().ToList();
            }
            catch (NoPublishedConfigurationsException ex)
            {
                // Having no published configuration is logged as a warning and treated as having
                // no templates.
                _logger.Warn(ex.Message);
                return new List<CustomMessageTemplate>();
            }
        }

        public CustomMessageTemplate GetCustomMessageTemplate(Guid id)
        {
            // The 'as' cast gives null when the model stored under the id is of another type.
            return _templateRepo.GetTemplateModel(id, true) as CustomMessageTemplate;
        }

        #endregion

        #region Email

        public bool IsSMTPConnectionAvailable(string server, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // This proves only that a TCP connection opens; no SMTP handshake is made, and
                    // disposing the client closes the connection.
                    client.Connect(server, port);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"SMTP server {server}:{port} is not reachable.");
                return false;
            }
        }

        public bool SendEmail(CALLARELEmailModel email, bool saveOnFail = true)
        {
            // This is a blocking wrapper that waits on the async send on the calling thread.
            return SendEmailAsync(email, saveOnFail).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Addressed to the ship's primary contact and technicians from the vessel profile.
        /// </summary>
        public bool SendEmailToShip(CALLARELEmailModel email)
        {
            var contact = _vesselRepo.GetProfiles().Contact;
            // Missing or blank addresses are dropped before joining with ';'. With only the POC
            // and the second technician set, To becomes "poc;tech2".
            email.To = string.Join(";", new[] { contact?.PrimaryPOC?.EMail, contact?.Technician1?.EMail, contact?.Technician2?.EMail }
                .Where(a => !string.IsNullOrWhiteSpace(a)));
            return SendEmail(email);
        }

        public async Task<bool> SendEmailAsync(CALLARELEmailModel email, bool saveOnFail = true)
        {
            try
            {
                // The message is built inside the try, so a failure to build it is also caught,
                // logged and saved for a retry.
                var message = email.ToMimekitMessage(_vesselRepo.GetProfiles());
                using (var client = new SmtpClient())
                {
                    // Convert.ToInt32 turns a missing port setting into 0, and a non-numeric one
                    // throws into the catch. SecureSocketOptions.Auto lets MailKit pick implicit
                    // TLS for port 465 and STARTTLS, when offered, for other ports.
                    await client.ConnectAsync(_appSettings.GetApplicationSetting("SMTP.Host"), Convert.ToInt32(_appSettings.GetApplicationSetting("SMTP.Port")), SecureSocketOptions.Auto);
                    string user = decrypt("SMTP.Username"), appToken = decrypt("SMTP.AppToken");
                    // An app token takes precedence and authenticates through OAuth2. A user name
                    // alone uses the password, and with neither the mail is sent unauthenticated.
                    if (!string.IsNullOrEmpty(appToken))
                        await client.AuthenticateAsync(new SaslMechanismOAuth2(user, appToken));
                    else if (!string.IsNullOrEmpty(user))
                        await client.AuthenticateAsync(user, decrypt("SMTP.Password"));
                    await client.SendAsync(message);
                    // Passing true sends QUIT before closing the connection.
                    await client.DisconnectAsync(true);
                }
                _logger.Info($"Email '{email.Subject}' sent to {email.To}.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error sending email '{email.Subject}' to {email.To}.");
                // The retry loop passes saveOnFail false, so a mail that fails again stays as its
                // existing file and no duplicate is written.
                if (saveOnFail)
                    saveUnsentEmail(email);
                return false;
            }
        }

        /// <summary>
        /// Sends every saved email again, deleting those that go out; returns how many were sent.
        /// </summary>
        public async Task<int> ProcessUnsentEmailsAsync()
        {
            int sent = 0;
            if (!Directory.Exists(EmailFolder))
                return sent;
            foreach (var file in Directory.GetFiles(EmailFolder, "*.xml"))
            {
                var email = new CALLARELEmailModel();
                email.LoadXml(File.ReadAllText(file));
                // Only a successful send deletes the file; a failed one stays in the folder for
                // the next run.
                if (await SendEmailAsync(email, false))
                {
                    File.Delete(file);
                    sent++;
                }
            }
            return sent;
        }

        private void saveUnsentEmail(CALLARELEmailModel email)
        {
            try
            {
                Directory.CreateDirectory(EmailFolder);
                // Names are a UTC timestamp down to milliseconds plus a GUID. They sort in save
                // order, and the GUID keeps two saves in the same millisecond apart.
                email.GetXml().Save(Path.Combine(EmailFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.xml"));
            }
            catch (Exception ex)
            {
                // If saving fails, the error is only logged and the mail is not kept.
                _logger.Error(ex, $"Error saving unsent email '{email.Subject}'.");
            }
        }

        private string decrypt(string key)
        {
            string value = _appSettings.GetApplicationSetting(key);
            // A missing or empty setting becomes null, so the string.IsNullOrEmpty checks in
            // SendEmailAsync treat it as absent.
            return string.IsNullOrEmpty(value) ? null : EncryptionManager.DecryptString(value).ConvertToInsecureString();
        }

        /// <summary>
        /// Mails the given files to the address held by the setting; false when the setting is
        /// missing or the send fails (the mail is then kept for a retry).
        /// </summary>
        private async Task<bool> mailFiles(string addressSettingKey, string subject, params KeyValuePair<string, byte[]>[] files)
        {
            string to = _appSettings.GetApplicationSetting(addressSettingKey);
            if (string.IsNullOrWhiteSpace(to))
            {
                _logger.Error($"Cannot send '{subject}': app setting {addressSettingKey} is missing.");
                return false;
            }
            // With no current release, the mail carries Guid.Empty as its release id.
            var email = new CALLARELEmailModel(_deviceConfigRepo.CurrentConfigurationRelease?.XmlReleaseID ?? Guid.Empty, to, subject, subject, true, files);
            return await SendEmailAsync(email);
        }

        /// <summary>
        /// Encoding.ASCII replaces any non-ASCII character with '?', so attachments are plain 7-bit
        /// text.
        /// </summary>
        private static KeyValuePair<string, byte[]> file(string name, string text) => new KeyValuePair<string, byte[]>(name, Encoding.ASCII.GetBytes(text));

        #endregion

        #region SAMOS and TSG

        /// <summary>
        /// Each configuration in force during the day (oldest first) with the part of the day it
        /// covers.
        /// </summary>
        private List<(DeviceConfigurationModel Config, DateTime Start, DateTime End)> configurationsForDay(DateTime day)
        {
            // The day is the half-open window from day to dayEnd. A release running from the prior
            // day to 14:30, followed by one still open, gives two pieces: 00:00 to 14:30 and 14:30
            // to 24:00. A release ending exactly at midnight still passes the >= test and yields
            // an empty piece.
            DateTime dayEnd = day.AddDays(1);
            return ConfigurationUtils.GetConfigRanges(_deviceConfigRepo.ConfigurationReleases)
                .Where(r => r.StartDate < dayEnd && (r.EndDate == null || r.EndDate >= day))
                .OrderBy(r => r.StartDate)
                .Select(r => (_deviceConfigRepo.GetDeviceConfiguration(r.XmlReleaseId), r.StartDate < day ? day : r.StartDate,
                              r.EndDate == null || r.EndDate.Value >= dayEnd ? dayEnd : r.EndDate.Value))
                .ToList();
        }

        /// <summary>
        /// IsSamos is set only while CFE builds the averages (no release keeps it); a loaded
        /// configuration's SAMOS messages are those owned by a SAMOS derived interface.
        /// </summary>
        private static bool isSamos(DerivedMessageDefModel d) =>
            d.IsSamos || d.Relationships.Any(r => r.Type == RelationshipType.OwnedBy && r.RelatedConfigModel is SamosDerivedInterfaceModel);

        /// <summary>
        /// Null when the profile has no vessel info. Interpolation then writes nothing, so file
        /// names start with '_'.
        /// </summary>
        private string CallSign => _vesselRepo.GetProfiles().VInfo?.CallSign;

        public async Task<bool> SendDayToSAMOS(DateTime dayToSend)
        {
            try
            {
                var data = new StringBuilder();
                // Taking .Date drops the time of day, so any moment of the day selects the same
                // window.
                foreach (var (config, start, end) in configurationsForDay(dayToSend.Date))
                {
                    // Messages at or after the piece's end are dropped, so a message stamped
                    // exactly at a boundary is not counted in the earlier piece.
                    var messages = config.ConfigModels.Values.OfType<DerivedMessageDefModel>().Where(isSamos)
                        .SelectMany(d => _messageRepo.GetMessages(d.ID, start, end)).Where(m => m.timestamp < end)
                        .OrderBy(m => m.timestamp).ToList();
                    // Every piece appends to the same builder, so the text holds the day's pieces
                    // in configuration order.
                    _samosPackager.BuildSAMOSMessages(data, config, messages, start);
                }
                // When no piece produced data, no mail is sent and nothing is saved for a retry.
                if (data.Length == 0)
                {
                    _logger.Warn($"No SAMOS data for {dayToSend:yyyy-MM-dd}; nothing was sent.");
                    return false;
                }
                return await mailFiles("SAMOS.DataEmailAddress", $"SAMOS data {CallSign} {dayToSend:yyyy-MM-dd}",
                    file($"{CallSign}_{dayToSend:yyyyMMdd}.txt", data.ToString()));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error sending day {dayToSend:yyyy-MM-dd} to SAMOS.");
                return false;
            }
        }

        public async Task<bool> SendShipMetadataToSAMOS()
        {
            var writer = new StringWriter();
            // This method has no try/catch, so serialization or settings errors reach the caller
            // instead of returning false.
            new XmlSerializer(typeof(VesselModel)).Serialize(writer, _vesselRepo.GetProfiles());
            return await mailFiles("SAMOS.MetadataEmailAddress", $"SAMOS ship metadata {CallSign}", file($"{CallSign}_ship.xml", writer.ToString()));
        }

        /// <summary>
        /// One line per SAMOS field of the current configuration: designator, name and units.
        /// </summary>
        public async Task<bool> SendInstrumentMetadataToSAMOS()
        {
            var lines = new StringBuilder("designator,name,units" + Environment.NewLine);
            var config = _deviceConfigRepo.CurrentDeviceConfiguration;
            // Fields flagged IsExcludedFromSAMOS are skipped, and a field without units gets an
            // empty third column.
            foreach (var df in config.ConfigModels.Values.OfType<DerivedMessageDefModel>().Where(isSamos)
                         .SelectMany(d => d.DataFieldDefinitions).OfType<DerivedDataFieldDefModel>().Where(df => !df.IsExcludedFromSAMOS))
                lines.AppendLine($"{SAMOSDataPackagerV1.GetSamosDesignator(df)},{df.DisplayName},{df.Units?.SelectedRefModel?.Name}");
            return await mailFiles("SAMOS.MetadataEmailAddress", $"SAMOS instrument metadata {CallSign}", file($"{CallSign}_instruments.csv", lines.ToString()));
        }

        public Task<IOrderedEnumerable<SamosDataQualityRecord>> GetSamosDataQualityRecordsAsync(int numberOfDays = 7)
        {
            // The download and filter run on a thread-pool thread. A missing URL gives an empty
            // result without any request.
            return Task.Run(async () =>
            {
                string url = _appSettings.GetApplicationSetting("SAMOS.QualityUrl");
                var records = string.IsNullOrEmpty(url) ? new List<SamosDataQualityRecord>()
                    : JsonConvert.DeserializeObject<List<SamosDataQualityRecord>>(await _httpClient.GetStringAsync(url));
                // The cutoff is midnight UTC numberOfDays back. With 7, records from seven days
                // ago through today are kept, newest first.
                return records.Where(r => r.DateOfRecord >= DateTime.UtcNow.Date.AddDays(-numberOfDays)).OrderByDescending(r => r.DateOfRecord);
            });
        }

        /// <summary>
        /// Mails the AOML vessel record (VesselData.dat) and the day's TSG records.
        /// </summary>
        public async Task<bool> SendDayToTSG(DateTime dayToSend)
        {
            try
            {
                var vesselData = new StringBuilder();
                var sensorData = new StringBuilder();
                // The TSG packager gets the configurations in force that day but not their time
                // pieces; it receives the date itself.
                var configs = configurationsForDay(dayToSend.Date).Select(c => c.Config).ToList();
                // The || short-circuits, so if the vessel record cannot be built the sensor data
                // is never built.
                if (!_tsgPackager.BuildTSGVesselDataString(vesselData) || !_tsgPackager.BuildTSGSensorDataString(sensorData, configs, dayToSend.Date))
                {
                    _logger.Warn($"No TSG data for {dayToSend:yyyy-MM-dd}; nothing was sent.");
                    return false;
                }
                return await mailFiles("TSG.EmailAddress", $"TSG data {CallSign} {dayToSend:yyyy-MM-dd}",
                    file("VesselData.dat", vesselData.ToString()), file($"{CallSign}_{dayToSend:yyyyMMdd}.tsg", sensorData.ToString()));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error sending day {dayToSend:yyyy-MM-dd} to TSG.");
                return false;
            }
        }

        #endregion

        #region NCEI tracking (SDAT)

        public Task<NceiTrackingData> GetShipsSubmissionStatus()
        {
            return Task.Run(() =>
            {
                // This is a blocking HTTP read, kept off the caller's thread by Task.Run.
                var days = GetLoggedDaysFromSDAT();
                var published = days.Where(d => d.IsPublished).ToList();
                return new NceiTrackingData
                {
                    ID = CallSign,
                    Expected = days.Count(d => d.IsExpected),
                    Received = days.Count(d => d.IsReceived),
                    Published = published.Count,
                    Corrupted = days.Count(d => d.IsCorrupt),
                    Missing = days.Count(d => d.IsMissing),
                    MeanDaysToPublish = published.Any() ? (int?)published.Average(d => d.DaysTillPublished) : null
                };
            });
        }

        /// <summary>
        /// The LoggedDay entries of the ship's SDAT document (XML attributes as "@" properties).
        /// </summary>
        public IList<NceiLoggedDay> GetLoggedDaysFromSDAT()
        {
            string url = _appSettings.GetApplicationSetting("NCEI.SDAT.Url");
            if (string.IsNullOrEmpty(url))
                return new List<NceiLoggedDay>();
            // "$..LoggedDay" finds LoggedDay at any depth. An array there contributes each of its
            // elements and a single object contributes itself, so one day or many parse alike.
            return JToken.Parse(_httpClient.GetStringAsync(url).GetAwaiter().GetResult()).SelectTokens("$..LoggedDay")
                .SelectMany(t => t is JArray days ? (IEnumerable<JToken>)days.Children() : new[] { t }).Select(d => new NceiLoggedDay(d)).ToList();
        }

        /// <summary>
        /// Posts the day's status; a failed post is tried again up to three times, 5 s apart.
        /// </summary>
        public async Task<bool> UpdateLoggedDayStatusInSDAT(DateTime dayToUpdate, string status = "Submitted", int tryCount = 0)
        {
            try
            {
                // The property names use the same "@" attribute form as the SDAT document that is
                // read.
                var body = new JObject { ["@Date"] = dayToUpdate.ToString("yyyy-MM-dd"), ["@result"] = status };
                var response = await _httpClient.PostAsync(_appSettings.GetApplicationSetting("NCEI.SDAT.Url"), new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
                // A non-success status throws, so it takes the same retry path as a network error.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error updating SDAT status of {dayToUpdate:yyyy-MM-dd} to {status} (try {tryCount + 1}).");
                // Calls run with tryCount 0, 1, 2 and 3, so a day gets four attempts with three 5
                // s waits before false is returned.
                if (tryCount >= 3)
                    return false;
                await Task.Delay(TimeSpan.FromSeconds(5));
                return await UpdateLoggedDayStatusInSDAT(dayToUpdate, status, tryCount + 1);
            }
        }

        #endregion
    }
}
