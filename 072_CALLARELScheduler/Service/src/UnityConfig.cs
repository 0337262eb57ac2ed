/*
 * Builds the Scheduler service's container once, lazily. It registers the settings and reference
 * repositories, the task manager and the Scheduler as singletons, plus five scheduled tasks.
 */
using System;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.ElroDor.Repositories_EF;
using CALLAREL.Scheduler.Models.Tasks;
using Unity;
using Unity.Lifetime;

namespace CALLAREL.Scheduler.Service
{
    public class UnityConfig
    {
        private static Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var container = new UnityContainer();
            RegisterTypes(container);
            return container;
        });

        /// <summary>
        /// Every call returns the same container, which is created on first use.
        /// </summary>
        public static IUnityContainer GetConfiguredContainer() => container.Value;

        /// <summary>
        /// The tasks are named registrations, which is what the Scheduler's ResolveAll returns.
        /// </summary>
        public static void RegisterTypes(IUnityContainer container)
        {
            container.RegisterType<IAppSettingsRepository, AppSettingsRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IReferenceRepository, ReferenceRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ScheduledTaskManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<Scheduler>(new ContainerControlledLifetimeManager());
            // Each task is a named registration without a lifetime manager, so every resolve
            // builds a new task object. A new task needs its own line with a distinct name,
            // because reusing a name replaces the earlier registration.
            container.RegisterType<IScheduledTask, DbBackupTask>("Backup");
            container.RegisterType<IScheduledTask, DiskSpaceMonitorTask>("DiskSpaceMonitor");
            container.RegisterType<IScheduledTask, SslCertificateMonitorTask>("SslCertificateMonitor");
            container.RegisterType<IScheduledTask, MySqlLogMaintTask>("MySqlLogMaint");
            container.RegisterType<IScheduledTask, SystemLogMaintTask>("SystemLogMaint");
        }
    }
}
