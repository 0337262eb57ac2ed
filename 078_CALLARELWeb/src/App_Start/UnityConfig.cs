/*
 * Builds one Unity container on first use and shares it for the rest of the application; MVC's
 * resolver and the SignalR hub activator both get it from GetConfiguredContainer. Types registered
 * with ContainerControlledLifetimeManager are built once and reused, and the others are built anew
 * on every resolve. The user and database-context factories read the current request's HttpContext
 * each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataDisseminationRepositories;
using CALLAREL.DataDisseminationRepositories.SAMOS;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.EventLogger.WCF;
using CALLAREL.EventLoggerRepositories;
using CALLAREL.FileRepository;
using CALLAREL.GISTriggerRepositories;
using CALLAREL.IdentityModels;
using CALLAREL.LogRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.NetCdf;
using CALLAREL.NetCdf.Repositories;
using CALLAREL.Parsing;
using CALLAREL.QAQCDataRepositories;
using CALLAREL.QAQCDataRepositories.Interfaces;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCManagerModel;
using CALLAREL.SystemConfigModel;
using CALLAREL.TemplateRepositories;
using CALLAREL.VesselProfileRepositories;
using CALLAREL.Web.Models.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.SignalR;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace CALLAREL.Web
{
    /// <summary>
    /// The container of the web app: the controllers' (MVC's dependency resolver) and the hubs'
    /// (Startup's hub activator).
    /// </summary>
    public class UnityConfig
    {
        /// <summary>
        /// Lazy's default mode lets only one thread run the factory, so RegisterTypes runs once and
        /// every caller gets the same container.
        /// </summary>
        static Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
            {
                var container = new UnityContainer();
                RegisterTypes(container);
                return container;
            });

        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        /// <summary>
        /// Points MVC's dependency resolver at the container. Controllers and their dependencies
        /// come from the container only after this has run.
        /// </summary>
        public static void RegisterComponents()
        {
            DependencyResolver.SetResolver(new UnityDependencyResolver(GetConfiguredContainer()));
        }

        public static void RegisterTypes(IUnityContainer container)
        {
            // Configuration and reference data: one instance for the application.
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            // Unlike its neighbours, this has no lifetime manager, so a new
            // FileConfigurationStateManager is built on each resolve.
            container.RegisterType<IConfigurationStateManager, FileConfigurationStateManager>();
            container.RegisterType<IDetectedMessageRepository, DetectedMessageRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IWorkingConfigurationRepository, WorkingConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());

            // Live data (DataHub, DataHub/Api).
            container.RegisterType<ISourceRepository, SourceRepository>();
            container.RegisterType<IObservationRepository, ObservationRepository>();
            container.RegisterType<IMessageRepository, MessageRepository>();
            container.RegisterType<IDataManager, DataManagerModel.DataManager>();
            // A singleton with an explicit constructor: the two repositories come from the
            // container, and the third argument is the fixed string given here. Because this
            // object lives for the whole application, it keeps the one ISourceRepository built
            // when it was first resolved, even though ISourceRepository itself is transient.
            container.RegisterType<IReferenceDataSources, ReferenceDataSources>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(new ResolvedParameter<IDeviceConfigurationRepository>(), new ResolvedParameter<ISourceRepository>(), "CALLAREL.Web"));

            // Pages.
            container.RegisterType<ITemplateFileRepository, TemplateFileRepository>();
            container.RegisterType<IEditableTemplateRepository, EditableTemplateRepository>();
            container.RegisterType<IVesselProfileRepository, VesselProfileRepository_MySQL>();
            container.RegisterType<INetCdfExportRepository, NetCdfExportRepository>();
            container.RegisterType<IQAQCDefinitionRepository, QAQCDefinitionRepository>();
            container.RegisterType<IQAQCMonitorRepository, QAQCMonitorRepository>();
            container.RegisterType<IPostTimeSeriesRepository, PostTimeSeriesRepository>();
            container.RegisterType<ILogRepository, LogRepository>();
            container.RegisterType<ISettingsManager, SettingsManager>();
            container.RegisterType<INetCdfMessageRepository, NetCdfMessageRepository>();
            container.RegisterType<ICommonServices, CommonServices>();
            container.RegisterType<IEventLoggerRepository, EventLoggerRepository_MySQL>();
            container.RegisterType<ISAMOSDataPackager, SAMOSDataPackagerV1>();
            container.RegisterType<ITSGDataPackager, TSGDataPackager>();
            container.RegisterType<IDataDisseminationRepository, DataDisseminationRepository>();
            GISTriggerRepositoryRegistrations.RegisterTypes(container);

            // Users: the request's signed-in user and database context (Startup makes one context per request).
            container.RegisterFactory<IPrincipal>(c => HttpContext.Current.User);
            // Resolved on each call from the current request's OWIN context, so it is the same
            // context Startup created for that request. This needs a current HTTP request, because
            // it reads HttpContext.Current.
            container.RegisterFactory<ApplicationDbContext>(c => new HttpContextWrapper(HttpContext.Current).GetOwinContext().Get<ApplicationDbContext>());
            // Here users are stored through CallarelUserStore_Slim, while the user manager built
            // by ApplicationUserManager.Create uses CallarelUserStore.
            container.RegisterType<ICallarelUserStore, CallarelUserStore_Slim>();
            container.RegisterType<ICallarelRoleStore, RoleStore>();

            // Hubs.
            container.RegisterFactory<IUserIdProvider>(c => GlobalHost.DependencyResolver.Resolve<IUserIdProvider>());
            // The empty InjectionConstructor selects the parameterless constructor, so the client
            // reads its endpoint from configuration. Because the registration is transient, each
            // resolve gets its own client.
            container.RegisterType<IEventLoggerCommand, EventLoggerCommandClient>(new InjectionConstructor());
            // One QAQCSignalRManager for the whole application, shared by everything that resolves
            // IQaqcDataManager.
            container.RegisterType<IQaqcDataManager, QAQCSignalRManager>(new ContainerControlledLifetimeManager());

            // Passes a factory rather than an instance. The repository is resolved when the
            // factory is invoked, and because it is registered as a singleton, each invocation
            // gets the same object.
            SourceIdExtensions.Init(() => container.Resolve<IDeviceConfigurationRepository>());
        }
    }

    /// <summary>MVC's dependency resolver over the container: controllers and filters' services.</summary>
    public class UnityDependencyResolver : System.Web.Mvc.IDependencyResolver
    {
        private readonly IUnityContainer _container;

        public UnityDependencyResolver(IUnityContainer container)
        {
            _container = container;
        }

        /// <summary>Classes are built by the container; an interface no one registered is null, as MVC expects.</summary>
        public object GetService(Type serviceType)
        {
            // Only interfaces and abstract types are checked here. A concrete class is still built
            // by the container even when it is not registered, since Unity can construct it
            // through its public constructor.
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !_container.IsRegistered(serviceType))
                return null;
            return _container.Resolve(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            // Unity's ResolveAll returns only named registrations and leaves out a type's default
            // unnamed mapping, so the result can be empty even for a type that is registered.
            return _container.ResolveAll(serviceType);
        }
    }
}
