using CALLAREL.CFEModel.Interfaces;

namespace CALLAREL.Extensions
{
    /// <summary>
    /// The part of CALLAREL.Extensions that needs the configuration models (the rest is in
    /// CALLAREL.Extensions.dll, which this assembly uses).
    /// </summary>
    public static class ConfigModelExtensions
    {
        /// <summary>
        /// The name shown to users: the DisplayName of models that have one, otherwise Name.
        /// </summary>
        public static string GetDisplayName(this IConfigModel model)
        {
            return model is IDisplayNameObject ? (model as IDisplayNameObject).DisplayName : model.Name;
        }
    }
}
