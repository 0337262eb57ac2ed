using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using System;
using Microsoft.AspNet.SignalR.Hubs;

namespace CALLAREL.SignalR
{
	public abstract class CallarelHub<T> : Hub where T : IHub
	{
		/// <summary>
		/// Static in a generic class, so each closed hub type T caches its own context rather than
		/// sharing one.
		/// </summary>
		private static IHubContext _hubContext;

		public static IHubContext HubContext
		{
			get
			{
				// The null check is not locked, so concurrent first reads may each fetch a context
				// before one is stored.
				if (_hubContext == null)
					_hubContext = GlobalHost.ConnectionManager.GetHubContext<T>();
				return _hubContext;
			}
		}

		public virtual void Terminate()
		{
		}

		public virtual void RegisterClient()
		{
		}

		public override Task OnConnected()
		{
			return base.OnConnected();
		}

		public override Task OnDisconnected(bool stopCalled)
		{
			return base.OnDisconnected(stopCalled);
		}

		public override Task OnReconnected()
		{
			return base.OnReconnected();
		}

		protected string GetIpAddress()
		{
			// Get the remote network address if provided
			var remoteNetworkAddress = string.Empty;
			// Reads the OWIN remote address key; when it is absent, the result stays an empty
			// string.
			this.Context.Request.Environment.TryGetValue("server.RemoteIpAddress", out var remoteNetworkAddressValue);
			if (remoteNetworkAddressValue != null)
			{
				remoteNetworkAddress = (string)remoteNetworkAddressValue;
			}

			// Attempt to parse the remote network address as an IP address so that we can handle IPv4 mapped IPv6 addresses
			if (!string.IsNullOrWhiteSpace(remoteNetworkAddress) &&
			    IPAddress.TryParse(remoteNetworkAddress, out var remoteIpAddress))
			{
				// If the remote network address is an IPv4 mapped IPv6 address, then map it to IPv4 as a string
				if (remoteIpAddress.IsIPv4MappedToIPv6 &&
				    remoteIpAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
				{
					remoteNetworkAddress = remoteIpAddress.MapToIPv4().ToString();
				}
			}

			// Replace IPv6 loopback with IPv4 loopback to avoid confusion on localhost
			if (remoteNetworkAddress == "::1")
				remoteNetworkAddress = "127.0.0.1";

			return remoteNetworkAddress;
		}

		protected string GetLoggedInUser()
		{
			// Returns null when no user or identity is present.
			return Context.Request.User?.Identity?.Name;
		}
	}
}
