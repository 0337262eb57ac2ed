/*
 * Runs one custom message: it reloads its template, opens an output, registers the message's
 * sensor sources with the data hub and then, on a timer, packages the message components and sends
 * the result to the output. Start and Stop bracket this cycle and share the timer, packager,
 * output and enabled flag. Start calls Stop first, so a restart always tears down the previous
 * timer, output and source registration before building new ones. Each timer tick is ignored
 * unless the item is enabled, and it carries the dirty flag to the output and the dissemination
 * hub.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminator.CustomMessages.Outputs;
using CALLAREL.DataDisseminator.CustomMessages.Packagers;
using CALLAREL.Parsing;
using CALLAREL.TemplateManagerModel.ViewModels;
using CALLAREL.TemplateRepositories;
using System;
using System.Linq;
using System.Timers;

namespace CALLAREL.DataDisseminator.CustomMessages
{
    /// <summary>
    /// Owns one running custom message; the manager keys these by template id and calls Start, Stop
    /// and Dispose on them.
    /// </summary>
    internal class CustomMessageItem : IDisposable
    {
        #region Private Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backs IsEnabled; read on timer threads to decide whether a tick sends anything.
        /// </summary>
        private bool _isEnabled;
        private readonly IEditableTemplateRepository _templateRepo;
        /// <summary>
        /// Set to the current UTC time when the item is enabled and cleared when it is disabled.
        /// </summary>
        private DateTime? _startTime;
		private ICustomMessagePackager _packager;
		private ICustomMessageOutput _output;
        private IAppSettingsRepository _appSettings;
		/// <summary>
		/// Replaced with a new timer by each successful Start and set to null by Stop.
		/// </summary>
		private Timer _updateTimer = new Timer();

		#endregion Private Fields

		#region Public Properties

		/// <summary>
		/// Replaced by a freshly loaded view model on each Start, so after a restart it may no
		/// longer be the object passed to the constructor.
		/// </summary>
		public CustomMessageViewModel CustomMessageRef { get; private set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            // Enabling stamps _startTime with the current UTC time; disabling clears it.
            private set
            {
                _isEnabled = value;
                _startTime = value ? (DateTime?)DateTime.UtcNow : null;
            }
        }

        /// <summary>
        /// Set by the manager when the template is updated or invalidated, and cleared again by
        /// Start after it reloads the template.
        /// </summary>
        public bool IsDirty { get; set; }

        public ICustomMessageOutput OutputData => _output;

		#endregion Public Properties

		#region Public Constructors

		public CustomMessageItem(CustomMessageViewModel vm, IAppSettingsRepository appSettings, IEditableTemplateRepository templateRepo)
        {
            CustomMessageRef = vm;
			_appSettings = appSettings;
			_templateRepo = templateRepo;

            // Auto-start runs inside the constructor, so the item may already be sending before
            // the manager has stored it.
            if (vm.IsAutoStart)
                Start();
        }

        #endregion Public Constructors

        #region Public Methods

        public void Start()
        {
            _logger.Info("Starting custom message '{0}' with ID: {1}", ((EditableTemplateViewModel)CustomMessageRef).TemplateName, ((EditableTemplateViewModel)CustomMessageRef).TemplateId);

			// A null timer means Stop has run or a previous Start failed, so only a timer that is
			// actually running blocks a restart.
			if (_updateTimer != null && _updateTimer.Enabled)
            {
                _logger.Warn("Unable to start custom message '" + ((EditableTemplateViewModel)CustomMessageRef).TemplateName + "' because it is already running!  Try stopping it first if you wish to restart it.");
                return;
            }

            try
            {
                // Stop runs against the old view model before it is replaced, so the sources it
                // deregisters are the ones the previous Start registered.
                Stop();

                CustomMessageRef = Disseminator.DisseminationRepo.GetCustomMessageTemplate(((EditableTemplateViewModel)CustomMessageRef).TemplateId).ViewModel;
                IsDirty = false;

                _packager = PackagerBase.GenMessagePackager(this.CustomMessageRef.OutputFormat);
                _output = BaseOutput.GenMessageOutput(((EditableTemplateViewModel)CustomMessageRef).TemplateId, ((EditableTemplateViewModel)CustomMessageRef).TemplateName, this.CustomMessageRef.OutputFormat, this.CustomMessageRef.OutputInfo, _appSettings);
                _output.Open();

                // If the output fails to open it is closed quietly and the exception goes to the
                // outer catch, leaving the item disabled with no timer.
                if (!_output.IsOpen)
                {
                    try { _output.Close(); } catch { }
                    throw new ApplicationException("Unable to open custom message output!");
                }

                // Only sensor components need live data, so only their source ids are registered
                // with the hub.
                var sourceIDs = GetSensorComponents().Select(curSC => SourceIdFactory.Unknown(curSC.SourceID));
                Disseminator.SensorDataHub.Register(sourceIDs.ToArray(), dt => _logger.Trace("Registered sources for '{0}' with data hub", ((EditableTemplateViewModel)CustomMessageRef).TemplateName));

                // The update rate is in seconds and the timer takes milliseconds, so a rate of 5
                // gives a 5000 ms interval.
                _updateTimer = new Timer(CustomMessageRef.OutputInfo.UpdateRate_seconds * 1000);
                _updateTimer.Elapsed += _updateTimer_Elapsed;
                _updateTimer.Start();

                _templateRepo.UpdateLastRunTime(((EditableTemplateViewModel)CustomMessageRef).TemplateId);

                // The timer was started a few lines earlier; ticks before this point return early
                // because the item is not yet enabled.
                IsEnabled = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error starting custom message!");
            }
        }

        /// <summary>
        /// Tears down in order: timer, then output, then hub registration; each inner failure is
        /// logged and the next step still runs.
        /// </summary>
        public void Stop()
        {
            _logger.Info("Stopping custom message '{0}' with ID: {1}", ((EditableTemplateViewModel)CustomMessageRef).TemplateName, ((EditableTemplateViewModel)CustomMessageRef).TemplateId);
			try
			{
				if (_updateTimer != null)
				{
					try
					{
						// The Elapsed handler is only detached when the timer was running; the
						// timer is disposed and cleared in both cases.
						if (_updateTimer.Enabled)
						{
							_updateTimer.Stop();
							_updateTimer.Elapsed -= _updateTimer_Elapsed;
						}

						_updateTimer.Dispose();
					}
					catch (Exception e)
					{
						_logger.Error(e, "Error stopping update timer!");
					}
					finally
					{
						_updateTimer = null;
					}
				}

				if (_output != null)
				{
					try
					{
						// _output is only cleared if both Close and Dispose succeed; otherwise it
						// is left set, and Dispose tries once more.
						_output.Close();
						_output.Dispose();
						_output = null;
					}
					catch (Exception e)
					{
						_logger.Error(e, "Error cleaning up an output!");
					}
				}

				var sourceIDs = GetSensorComponents().Select(curSC => SourceIdFactory.Unknown(curSC.SourceID));
				Disseminator.SensorDataHub.Deregister(sourceIDs.ToArray());

				IsEnabled = false;
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error stopping custom message!");
			}
		}

		/// <summary>
		/// Returns only the sensor components, in their stored order; the list is empty when the
		/// message has no sensors.
		/// </summary>
		public System.Collections.Generic.List<CustomMessageViewModel.SensorCustomMessageComponent> GetSensorComponents() => CustomMessageRef.MessageComponents.Where(curMC => curMC is CustomMessageViewModel.SensorCustomMessageComponent).Select(curMC => curMC as CustomMessageViewModel.SensorCustomMessageComponent).ToList();

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Runs for each timer interval; it packages the components with the current sensor values
        /// and sends them, and repeats the dirty notification on every tick until a restart clears
        /// the flag.
        /// </summary>
        private void _updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsEnabled)
                return;

            var newMsg = _packager.PackageMessage(CustomMessageRef.MessageComponents);
            _output.Send(newMsg, IsDirty);
            
            if (IsDirty)
                Disseminator.DisseminationHub.SendCustomMessageTemplateDirty(((EditableTemplateViewModel)CustomMessageRef).TemplateId);
        }

        /// <summary>
        /// Stop normally clears the output, so this extra disposal only runs when closing or
        /// disposing the output failed inside Stop.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (_output != null)
            {
                try
                {
                    _output.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error disposing of an output!");
                }
                finally
                {
                    _output = null;
                }
            }
        }

        #endregion Private Methods
    }
}
