using Unity;
using System;
using CALLAREL.ACQModel.DataSinks;
using NLog;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.AutoDetectModel.WCF;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.ConfigMonitoring.Client;
using CALLAREL.FileRepository;
using Unity.Injection;
using Unity.Lifetime;
using CALLAREL.AppSettingsRepositories;
using System.Configuration;


namespace CALLAREL.AutoDetect.Console
{

    /// <summary>
    /// Configuration (CALLAREL.DI) for the Unity Container.  This class
    /// sets up and creates objects that are injected into other objects
    /// when requested.  During a resolve of an object, when the container
    /// determines that an object needs a particular parameter in the constructor
    /// to be initialized, it calls back to this class and the declared 'Type'
    /// of the object to the Unity container.  This acts as a factory, creating new
    /// objects when needed.
    /// </summary>
    public class UnityConfig
    {
        /// <summary>
        /// Lazy defaults to thread-safe creation, so RegisterTypes runs once per process even with
        /// concurrent first callers.
        /// </summary>
        private static Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            IUnityContainer c = new UnityContainer();
            RegisterTypes(c);
            return c;
        });

        public static IUnityContainer GetConfiguredContainer()
        {
            // Every caller gets the same container, including after it has been disposed.
            return container.Value;
        }


        /// <summary>
        /// This method instructs the CALLAREL.DI container how to create dependency objects
        /// and what name to give the objects when registering the type.  Any change
        /// in the IoC or DI (sometimes referred to as IoDI) structure should be represented
        /// here.  This method should not be called more than once during the lifetime
        /// of the process.  For ASP.NET applications (REST) the method should be called
        /// only once during the life of the AppDomain that it is configured under.  For 
        /// WCF services, the method is likely to only be called during the life of the 
        /// ServiceHost instance.
        /// </summary>
        public static void RegisterTypes(IUnityContainer container)
        {
            // In other projects that implement this library, if you get compile error in this file,
            // comfirm that all required references to local framework components have been added.


            // Shared connection to Configuration Hub, in the ConfigMonitoring.Client project DLL
            container.RegisterType<ConfigMonitor, ConfigMonitor>(new ContainerControlledLifetimeManager(), 
                new InjectionConstructor(new ResolvedParameter<IHubConnection>("HubConnection_Config"),
                                         new CallarelFileRepository(new AppSettingsRepository())));


            // sensor detector types
            container.RegisterType<SerialPortSensorDetector, SerialPortSensorDetector>(new ContainerControlledLifetimeManager());
            // Container-controlled lifetime makes each resolve of SensorDetector return one shared
            // instance for the life of this container.
            container.RegisterType<SensorDetector, SerialPortSensorDetector>(new ContainerControlledLifetimeManager());

            // Repositories registered with container-controlled lifetime are created once and
            // shared by every object that depends on them.
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());

            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());

            // The name must match the ResolvedParameter used for ConfigMonitor above, or that
            // constructor argument cannot be resolved. The base URL is read from app settings
            // once, at registration, and is null if the key is missing.
            container.RegisterType<IHubConnection, ConfigHubConnection>("HubConnection_Config",
                                        new InjectionConstructor(ConfigurationManager.AppSettings["ConfigHubBaseUrl"], "AutoDetect"));

            // supports auto-detection
            container.RegisterType<IInterfaceDataSink<CALLAREL.IO.ByteBuffer>, BlockingInterfaceDataSink<CALLAREL.IO.ByteBuffer>>();
            // No lifetime manager is given here and below, so each resolve creates a new object.
            // The file repository handed to ConfigMonitor above is a separate single instance,
            // built at registration.
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();

            // receiver of commands from other applications (wrapped usually as WCF service)
            container.RegisterType<IAutoDetectCommand, AutoDetectCommand_WCF>();


            // These are also created per resolve, so state held in them is not shared between
            // consumers.
            container.RegisterType<IConfigurationStateManager, FileConfigurationStateManager>();
            container.RegisterType<IDetectedMessageRepository, DetectedMessageRepository>();
        }

    }
}
