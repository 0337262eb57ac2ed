using CALLAREL.CFEModel.Models;
using CALLAREL.Data;
using CALLAREL.GISTriggerModel;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.TriggerActionModel;
using CALLAREL.TriggerActionRepositories;
using Unity;

namespace CALLAREL.GISTriggerRepositories {
  /// <summary>
  /// The GIS trigger repository and the action repositories it is built from, for the web app and
  /// the GIS trigger engine's owner alike.
  /// </summary>
  public static class GISTriggerRepositoryRegistrations {
    public static void RegisterTypes(IUnityContainer container) {
      container.RegisterType<IRepository<GISTriggerDefinition, callarelEntities>, GISTriggerRepository>();
      container.RegisterType<IRepository<ServiceAction, callarelEntities>, ServiceActionRepository>();
      container.RegisterType<IRepository<EmailAction, callarelEntities>, EmailActionRepository>();
      container.RegisterType<IRepository<EventAction, callarelEntities>, EventActionRepository>();
      container.RegisterType<IRepository<CustomMessageAction, callarelEntities>, CustomMessageActionRepository>();
      container.RegisterType<IRepository<RestApiAction, callarelEntities>, RestApiActionRepository>();
      container.RegisterType<IRepository<LoggingControlAction, callarelEntities>, LoggingControlActionRepository>();
      // GISTriggerManager (061) casts this one to the concrete repository.
      container.RegisterType<IRepository<MarkCruiseLegAction, callarelEntities>, MarkCruiseLegActionRepository>();
    }
  }
}
