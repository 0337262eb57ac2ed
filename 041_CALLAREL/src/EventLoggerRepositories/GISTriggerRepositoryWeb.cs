using System.Data.Entity.Infrastructure;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Data;
using CALLAREL.GISTriggerModel;
using NLog;

namespace CALLAREL.EventLoggerRepositories {
  public class GISTriggerRepositoryWeb : IGISTriggerRepositoryWeb {

    private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// A reference instance to data that doesn't change for a given ship and CFE configuration.
    /// </summary>
    private readonly ReferenceModel _reference = ReferenceModel.Instance;

    /// <summary>
    /// Current ship configured in the settings.
    /// </summary>
    private readonly int _shipID = -1;

    private readonly IAppSettingsRepository _appSettingsRepo;

    private readonly IRepository<GISTriggerDefinition, callarelEntities> _gisRepo;

    public GISTriggerRepositoryWeb(IAppSettingsRepository appSettingsRepo, IRepository<GISTriggerDefinition, callarelEntities> gisRepo) {
      _appSettingsRepo = appSettingsRepo;
      _gisRepo = gisRepo;
      // The ship ID is captured once. If the setting changes after construction, this instance
      // does not see it.
      _shipID = appSettingsRepo.GetCurrentShipID();
    }
  }
}
