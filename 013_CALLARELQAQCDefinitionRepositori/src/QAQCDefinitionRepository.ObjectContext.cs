using System.Data.Entity.Core.Objects;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor;
using CALLAREL.QAQCModel.Definitions;
using CALLAREL.QAQCDefinitionRepositories.Interfaces;

namespace CALLAREL.QAQCDefinitionRepositories
{
    public partial class QAQCDefinitionRepository : IQAQCDefinitionRepository
    {
        /// <summary>
        /// The ObjectContext under Context.
        /// </summary>
        public ObjectContext ObjectContext => ((System.Data.Entity.Infrastructure.IObjectContextAdapter)Context).ObjectContext;
    }
}
