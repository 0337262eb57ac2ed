/*
 * Seeds two detected sentences on COM port 47, ignores one and deletes the other through
 * AutoDetectController, and checks the lists the delete action returns.
 */
using System.Linq;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.AutoDetectModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEViewModels;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.Web.Areas.CFE.Controllers;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class AutoDetectPageTests
    {
        /// <summary>
        /// The auto-detection page's lists: of the two sentences detected on a port, the one ignored
        /// moves to the ignored list and the one deleted leaves the detected list.
        /// </summary>
        [Fact]
        public void AnIgnoredSentenceMovesToTheIgnoredListAndADeletedOneLeaves()
        {
            var settings = new AppSettingsRepository();
            var devices = new DeviceConfigurationRepository(new ReferenceRepository(settings), settings, new CallarelFileRepository(settings));
            var detected = new DetectedMessageRepository(devices);
            var reference = ReferenceModel.Instance;
            // Clears port 47 first so rows from an earlier run cannot change the lists.
            detected.DeleteAllMessages(new[] { 47 });
            // The two sentences get SentenceLabels[3] and [4] (3 + i). The 3 and 4 passed to
            // IgnoreMessage and DeleteNmeaMessages below match these.
            detected.AddDetectedMessages(new[] { "$GPGLL,4916.45,N,12311.12,W,225444,A*31", "$PGRME,15.0,M,45.0,M,25.0,M*1C" }.Select((m, i) => new DetectedMessage(m)
            {
                ComPort = 47, BaudRate = 4800, DataBits = 8, Parity = reference.Parities[3], StopBits = reference.StopBits[1],
                FlowControl = reference.FlowControls[1], SentenceLabel = reference.SentenceLabels[3 + i]
            }));
            var controller = new AutoDetectController(detected, devices, null);

            controller.IgnoreMessage(47, 3, 1);
            var lists = (AutoDetectProcessingViewModel)((PartialViewResult)controller.DeleteNmeaMessages(47, 4)).Model;

            // The rows are removed before asserting, so they are gone even if an assertion fails.
            detected.DeleteAllMessages(new[] { 47 });
            Assert.DoesNotContain(lists.Messages, m => m.ComPortNo == 47);
            // The ignored item is named after the port and the sentence, with two spaces after the
            // colon.
            Assert.Contains(lists.IgnoredItems, i => i.Name == "COM47:  $GPGLL" && i.CanStopIgnoring);
        }
    }
}
