/*
 * Builds the QAQC service's one container on first request. It registers the engine, the
 * repositories, the parsers and the named outputs for quality observations. GetConfiguredContainer
 * always returns that same container, so every caller shares its singletons. RegisterTypes also
 * points SourceIdExtensions at the device configuration repository.
 */
using System;
using CALLAREL.ACQModel.Outputs;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.DataManagerModel;
using CALLAREL.DataManagerRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.FileRepository;
using CALLAREL.Parsing;
using CALLAREL.QAQCDefinitionRepositories;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;
using CALLAREL.QAQCManagerModel.Outputs;
using Unity;
using Unity.Injection;
using Unity.Lifetime;

namespace CALLAREL.QAQC.Service
{
    /// <summary>
    /// The QAQC service's Unity container.
    /// </summary>
    public static class UnityConfig
    {
        /// <summary>
        /// Lazy builds the container once, on the first GetConfiguredContainer call, and with its
        /// default mode concurrent first calls still build it only once.
        /// </summary>
        private static readonly Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var container = new UnityContainer();
            RegisterTypes(container);
            return container;
        });

        public static IUnityContainer GetConfiguredContainer()
        {
            return container.Value;
        }

        public static void RegisterTypes(IUnityContainer container)
        {
            // The engine, its input manager and the WCF handler over them; the engine disposes the
            // resource monitor it is given.
            container.RegisterType<QAQC>(new ContainerControlledLifetimeManager());
            container.RegisterType<InputManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<QAQCCommand_WCF>(new ContainerControlledLifetimeManager());

            // ContainerControlledLifetimeManager keeps one instance of each of these per
            // container. The file, source, observation and message repositories below are
            // registered without it, so each resolve builds a new one.
            container.RegisterType<IQAQCDefinitionRepository, QAQCDefinitionRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDeviceConfigurationRepository, DeviceConfigurationRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICallarelFileRepository, CallarelFileRepository>();

            // Both repositories are resolved from the container, and a fixed name string is passed
            // as the third argument. As a singleton it is built once and keeps the source
            // repository it got then.
            container.RegisterType<IReferenceDataSources, ReferenceDataSources>(
                new ContainerControlledLifetimeManager(),
                new InjectionConstructor(new ResolvedParameter<IDeviceConfigurationRepository>(), new ResolvedParameter<ISourceRepository>(), "CALLAREL.QAQC.Service"));
            container.RegisterType<ISourceRepository, SourceRepository>();
            container.RegisterType<IObservationRepository, ObservationRepository>();
            container.RegisterType<IMessageRepository, MessageRepository>();
            container.RegisterType<IObservationParser, ObservationParser>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDataManager, CALLAREL.DataManagerModel.DataManager>(new ContainerControlledLifetimeManager());

            // The outputs the QAQC output manager writes quality observations to.
            container.RegisterType<IOutput, QualitySQLOutput>("Output_QualitySQL");
            // Quality messages are parsed by their quality definitions, not by the device configuration.
            container.RegisterType<IOutput, QualitySignalROutput>("Output_QualitySignalR",
                new InjectionConstructor(new ResolvedParameter<IQAQCDefinitionRepository>(), new ResolvedParameter<QAQCObservationParser>()));
            // Each output has its own name, so the three IOutput registrations sit side by side
            // instead of the later ones replacing the first.
            container.RegisterType<IOutput, AlarmOutput>("Output_Alarm");

            // The callback resolves the repository when it is invoked, not now, and it captures
            // this method's container parameter rather than the lazy field.
            SourceIdExtensions.Init(() => container.Resolve<IDeviceConfigurationRepository>());
        }
    }
}
