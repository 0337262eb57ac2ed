/*
 * Defines the read-only settings, category-reference and config-model listings, plus a call to
 * refresh the reference sources.
 */
using System.Collections.Generic;

namespace CALLAREL.SystemConfigModel
{
    public interface ISettingsManager
    {
        IEnumerable<ConfigModelInfo> ConfigModelNameMappings { get; }
        IEnumerable<CategoryInfo> CategoryReferences { get; }
        IEnumerable<Setting> Settings { get; }

        void UpdateReferenceSources();
    }
}
