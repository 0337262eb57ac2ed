using System.Linq;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using Xunit;

namespace CALLAREL.Tests.Infra
{
    public class DetectedMessageTests
    {
        /// <summary>
        /// ACQ hands a COM interface's unrecognized data on to auto-detection: the sentence the user
        /// ignores on the port is left out (here the last one) and the others are stored.
        /// </summary>
        [Fact]
        public void UnrecognizedDataFromAcqStoresItsSentencesButTheIgnoredOne()
        {
            var settings = new AppSettingsRepository();
            var detected = new DetectedMessageRepository(new DeviceConfigurationRepository(new ReferenceRepository(settings), settings, new CallarelFileRepository(settings)));
            var reference = ReferenceModel.Instance;
            var port = new ComInterfaceModel { ComPort = 48, BaudRate = 4800, DataBits = 8, Parity = reference.Parities[3], StopBits = reference.StopBits[1], FlowControl = reference.FlowControls[1] };
            detected.DeleteAllMessages(new[] { 48 });
            detected.AddFromACQ(port, "$GPGLL,4916.45,N,12311.12,W,225444,A*31\r\n");
            detected.SetMessageIgnored(48, 3, 1);

            var stored = detected.AddFromACQ(port, "$PGRME,15.0,M,45.0,M,25.0,M*1C\r\n$GPGLL,4916.45,N,12311.12,W,225444,A*31\r\n");

            var labels = detected.GetDetectedMessages(false).Where(m => m.ComPort == 48).Select(m => m.SentenceLabel.Name).OrderBy(n => n).ToList();
            detected.DeleteAllMessages(new[] { 48 });
            Assert.Equal(1, stored);
            Assert.Equal(new[] { "$GPGLL", "$P" }, labels);
        }
    }
}
