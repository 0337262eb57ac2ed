using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.QAQCModel.Definitions;

namespace CALLAREL.QAQCDefinitionRepositories.Interfaces
{
    /// <summary>
    /// IQAQCDefinitionRepository defines an instance of the class QAQCDefinitionRepository. QAQCDefinitionRepository is intended as the definition respository within the QAQC repositories package.
    /// </summary>
    public interface IQAQCDefinitionRepository
    {
        /// <summary>
        /// Both the Entity Framework context and its underlying ObjectContext are exposed, so
        /// callers can reach the same store through either API.
        /// </summary>
        callarelEntities Context { get; }
        ObjectContext ObjectContext { get; }

        List<QualityDefinition> QualityDefinitions { get; }
        List<QualityDefinition> RequestQualityDefinitions();

        #region QAQC Definitions
        /// <summary>
        /// Gets all the definitions of the current ship
        /// </summary>
        /// <returns>A list of current ship's quality Definitions</returns>
        List<QualityDefinition> GetAllQaqcDefinitions();

        /// <summary>
        /// Gets all the definitions of the current ship which include a specific message
        /// </summary>
        /// <returns>A list of current message's quality Definitions</returns>
        List<QualityDefinition> GetQAQCDefsForMessageDef(Guid messageDefId, List<QualityDefinition> allDefinitions);
        /// <summary>
        /// The caller supplies the definitions to search, so the answer depends only on the list
        /// passed in.
        /// </summary>
        bool IsMessageDefIdInQAQC(Guid messageDefId, List<QualityDefinition> existingModelsDiction);
        /// <summary>
        /// Removes the given quality definitions.
        /// </summary>
        /// <param name="definitions">The definitions to delete</param>
        void DeleteQualityDefinitions(IEnumerable<QualityDefinition> definitions);
        void CreateQualityDefinitions(IEnumerable<QualityDefinition> definitions);
        void UpdateOrCreateQualityDefinitions(IEnumerable<QualityDefinition> definitions);
        void UpdateQualityDefinitions(IEnumerable<QualityDefinition> definitions);
        #endregion
        /// <summary>
        /// Updates the database records to match the input list.
        /// </summary>
        /// <param name="savedModels">The list of items to save to the database</param>
        void SaveQualityDefinitions(List<QualityDefinition> savedModels, int page, int pageSize, bool isSystem);

        #region Checks
        /// <summary>
        /// Returns whether the definition's references match the ship configuration.
        /// </summary>
        bool ValidateConfigReferences(QualityDefinition definition);
        #endregion

        /// <summary>
        /// Generates the built-in default checks; it takes no input, so the result depends only on
        /// state held by the implementation.
        /// </summary>
        void GenerateSystemQualityDefinitions();

        /// <summary>
        /// Looks up the default value ranges and units for the data field identified by
        /// dataFieldId.
        /// </summary>
        ParameterUnitsBase GetParameterUnitsBase(Guid dataFieldId);
    }
}
