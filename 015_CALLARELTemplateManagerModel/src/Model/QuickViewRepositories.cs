namespace CALLAREL.TemplateManagerModel.Model
{
    /// <summary>
    /// The platform configurations the quick view works on (Template/QuickView's constructor takes
    /// one; nothing calls a member of it).
    /// </summary>
    public interface IPlatformConfigurationRepository
    {
    }

    /// <summary>The sensor configurations the quick view works on.</summary>
    public interface ISensorConfigurationRepository
    {
    }

    /// <summary>The data sets the quick view works on.</summary>
    public interface IDataSetRepository
    {
    }
}
