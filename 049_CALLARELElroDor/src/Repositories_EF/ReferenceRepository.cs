/*
 * Exposes the shared ReferenceModel singleton through IReferenceRepository. The constructor sets
 * the singleton's CurrentShip from the ship ID in app settings. Because the instance is shared,
 * building any ReferenceRepository changes CurrentShip for every user of ReferenceModel.Instance.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;

namespace CALLAREL.ElroDor.Repositories_EF
{
    public class ReferenceRepository : IReferenceRepository
    {
        #region Private Static Readonly Fields
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion Private Static Readonly Fields

        #region Private Read-only Fields
        private readonly ReferenceModel _reference;
        #endregion Private Read-only Fields

        #region Constructor
        public ReferenceRepository(IAppSettingsRepository appSettingsRepo)
        {
            _reference = ReferenceModel.Instance;

            using (var context = new callarelEntities())
            {
                var currentShipID = appSettingsRepo.GetCurrentShipID();
                // CurrentShip is taken from the Ships lookup using the configured ship ID.
                _reference.CurrentShip = _reference.Ships[currentShipID];
            }
        }
        #endregion Constructor

        #region IReferenceRepository Implementation
        public ReferenceModel Reference
        {
            get
            {
                return _reference;
            }
        }
        #endregion IReferenceRepository Implementation

    }
}
