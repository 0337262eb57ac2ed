/*
 * Builds each SignalR hub by resolving its type from a Unity container, so container-registered
 * dependencies reach the hub.
 */
using Microsoft.AspNet.SignalR.Hubs;
using Unity;


namespace CALLAREL.SignalR
{
    public class UnityHubActivator : IHubActivator
    {
        private readonly IUnityContainer _container;

        public UnityHubActivator(IUnityContainer container)
        {
            _container = container;
        }

        public IHub Create(HubDescriptor descriptor)
        {
            // Resolves by the descriptor's runtime hub type; the cast throws if the resolved
            // object is not an IHub.
            return (IHub) _container.Resolve(descriptor.HubType);
        }
    }
}
