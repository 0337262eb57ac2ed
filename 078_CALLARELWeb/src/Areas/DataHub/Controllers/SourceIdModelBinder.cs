using System;
using System.Web.Mvc;
using CALLAREL.Parsing;

namespace CALLAREL.Web.Areas.DataHub.Controllers
{
    /// <summary>
    /// Binds a SourceId, which is abstract, through SourceIdFactory from its posted SourceType and
    /// Id (such as the FieldIds of Api/RequestDataSet).
    /// </summary>
    public class SourceIdModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var type = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + ".SourceType");
            var id = bindingContext.ValueProvider.GetValue(bindingContext.ModelName + ".Id");
            if (type == null || id == null)
                return null;
            return SourceIdFactory.Create((SourceType)type.ConvertTo(typeof(SourceType)), (Guid)id.ConvertTo(typeof(Guid)));
        }
    }
}
