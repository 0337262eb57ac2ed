/*
 * Provides a sensor interface whose message table is built from its configuration and whose Open
 * starts a background task. Both constructors fill that table at once. Open makes a new
 * cancellation source before starting the task with its token. The task runs processIncomingData,
 * which is empty, and Close does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CALLAREL.ACQModel.DataSinks;
using CALLAREL.ACQModel.Inputs;
using CALLAREL.ACQModel.Messages;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.IO;

namespace CALLAREL.QAQCManagerModel.Inputs.Database
{
    public class QAQCInterface : BaseSensorInterface
    {
        private Task _workerThread;
        public Guid MessageDefId { get; set; }

        public QAQCInterface(IInterfaceDataSink<ByteBuffer> dataSink) : base(dataSink)
        {
            loadMessages();
        }

        public QAQCInterface(IInterfaceDataSink<ByteBuffer> dataSink, IConfigModel cfgModel) : base(dataSink,
            cfgModel)
        {
            loadMessages();
        }

        public override void Open()
        {
            _cancelSource = new System.Threading.CancellationTokenSource();
            StartProcessingData();
        }

        public override void Close()
        {          
        }

        protected void StartProcessingData()
        {
            _workerThread = Task.Run(() =>
            {
                processIncomingData();
            }, _cancelSource.Token);
        }

        protected override void processIncomingData()
        {
        }
        /// <summary>
        /// Returns early when a table exists and no reset is asked, so later calls keep the first
        /// table. One definition is added, keyed by the configuration ID, only for an enabled
        /// MessageDefinitionModel with a display name; otherwise the table stays empty.
        /// </summary>
        protected override void loadMessages(bool reset = false)
        {
            if ((Messages != null) && !reset)
                return;
            Messages = new ConcurrentDictionary<Guid, IMessageDefinition>();
            var mcfg = DetailedConfiguration as MessageDefinitionModel;
            if ((mcfg != null) && mcfg.IsEnabled && (mcfg.DisplayName != null))
                Messages.TryAdd(mcfg.ID, MessageDefinitionFactory.GenerateMessageDefinition(mcfg, this));
        }
    }
}
