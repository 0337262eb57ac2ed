/*
 * Sends alarm messages to a SignalR hub by invoking its SendAlert method, so Connect must be
 * awaited first for Hub to be set.
 */
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using CALLAREL.AlarmModel;


namespace CALLAREL.DataManager.Client.Provider
{
	public class AlarmProvider : DataClient
	{

		private Logger _logger = LogManager.GetCurrentClassLogger();



		public AlarmProvider(string baseUrl = @"https://localhost", string hubName = @"AlarmHub")
			: base(baseUrl, hubName)
		{
		}

		public new async Task<IHubProxy> Connect()
		{
			await base.Connect();
			return Hub;
		}

		public async void SendAlert(AlarmMessage newalert)
		{
			try
			{
				await Hub.Invoke<AlarmMessage>("SendAlert", newalert)
					.ContinueWith(task =>
					{
						// Faults from the hub call are logged inside this continuation, which then
						// completes normally, so the outer await does not throw for them.
						if (task.IsFaulted)
							_logger.Error(task.Exception.GetBaseException(), "There was an error calling SendAlert.");
					});
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "There was an error calling SendAlert.");
			}
		}





	}
}
