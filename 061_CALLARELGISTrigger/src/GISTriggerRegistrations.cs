using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataManagerModel;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.GISTriggerRepositories;
using Unity;
using Unity.Lifetime;

namespace CALLAREL.GISTrigger
{
    /// <summary>
    /// What the owner of the GIS trigger engine (the data disseminator, which the web app's
    /// DataDisseminationHub EnableGISTrigger/StartGISTrigger calls reach) registers before it
    /// resolves <see cref="GISTriggerManager"/> and calls <see cref="GISTriggerManager.StartMonitoring"/>.
    /// The owner's container must already hold ConfigMonitor, IReferenceDataSources,
    /// IObservationParser, IServiceNoAuth, IObservationRepository and ISourceRepository; the
    /// shared repositories below are added only where the owner has not registered its own.
    /// </summary>
    public static class GISTriggerRegistrations
    {
        public static void RegisterTypes(IUnityContainer container)
        {
            if (!container.IsRegistered<IAppSettingsRepository>())
                container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            if (!container.IsRegistered<ICallarelFileRepository>())
                container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();
            if (!container.IsRegistered<IDeviceConfigurationRepository>())
                container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            if (!container.IsRegistered<ITemplateFileRepository>())
                container.RegisterType<ITemplateFileRepository, TemplateFileRepository>();
            if (!container.IsRegistered<IDataManager>())
                container.RegisterType<IDataManager, DataManagerModel.DataManager>();

            GISTriggerRepositoryRegistrations.RegisterTypes(container);

            container.RegisterType<GISTriggerManager>(new ContainerControlledLifetimeManager());
        }
    }
}
