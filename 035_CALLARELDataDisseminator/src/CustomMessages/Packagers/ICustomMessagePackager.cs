/*
 * Contract for turning a list of message components into one string for sending.
 */
using System.Collections.Generic;
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;

namespace CALLAREL.DataDisseminator.CustomMessages.Packagers
{
    public interface ICustomMessagePackager
    {
        string PackageMessage(List<BaseCustomMessageComponent> components);
    }
}
