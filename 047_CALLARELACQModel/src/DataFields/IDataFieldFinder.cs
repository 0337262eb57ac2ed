using CALLAREL.ACQModel.DataFields;
using System;

namespace CALLAREL.ACQModel.DataFields
{
    /// <summary>
    /// An DI interface that exposes a way of retrieving DataFields from a global repository
    /// </summary>
    public interface IDataFieldFinder
    {
        /// <summary>
        /// Retrieves a dataField by ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        IDataField FindDataField(Guid id);
    }
}
