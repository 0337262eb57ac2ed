/*
 * Receives alarm messages from a SignalR hub and re-raises each one as an AlertReceived event.
 * Callers must await Connect before any event can fire.
 */
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using CALLAREL.AlarmModel;


namespace CALLAREL.DataManager.Client.Consumer
{
	public class AlarmConsumer : DataClient
	{

		private Logger _logger = LogManager.GetCurrentClassLogger();

		private IDisposable _onAlertHandler = null;

		public event EventHandler<CALLAREL.AlarmModel.AlarmMessage> AlertReceived;


		public AlarmConsumer(string baseUrl = @"https://localhost", string hubName = @"AlarmHub")
			: base(baseUrl, hubName)
		{

		}


		public new async Task<IHubProxy> Connect()
		{
			await base.Connect();

			if (Hub != null)
			{
				// Disposing the earlier subscription stops a repeated Connect from raising each
				// alert twice.
				_onAlertHandler?.Dispose();
				_onAlertHandler = Hub.On<AlarmMessage>("SendAlert", alert =>
				{
					AlertReceived?.Invoke(this, alert);
				});
			}

			return Hub;
		}




	}
}
