/*
 * Lets MVC bind a request into the concrete view-model class named by the posted ModelType value
 * instead of the declared parameter type. CreateModel creates that class and rebinds metadata to
 * it, and gives custom message models their last posted modelAsJSON value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.TemplateManagerModel.ViewModels;

namespace CALLAREL.Web.Areas.Template.Controllers
{
    public class EditableTemplateViewModelBinder : DefaultModelBinder
    {
        protected override object CreateModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Type modelType)
        {
            var modelTypeValue = bindingContext.ValueProvider.GetValue("ModelType") ?? bindingContext.ValueProvider.GetValue("viewModel.ModelType");
            // Passing true makes an unresolvable type name throw instead of returning null.
            var configType = Type.GetType((string)modelTypeValue.ConvertTo(typeof(string)), true);


            if (!typeof(EditableTemplateViewModel).IsAssignableFrom(configType))
            {
                throw new InvalidOperationException("Bad Type: " + configType.Name);
            }

            var model = Activator.CreateInstance(configType);

            // With the created subtype's metadata, the default binder binds that subtype's
            // properties, not only the declared type's.
            bindingContext.ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(() => model, configType);

            var cmvm = model as CustomMessageViewModel;
            if(cmvm != null)
                cmvm.setModelJSON(GetLastValue<string>(bindingContext.ValueProvider.GetValue("modelAsJSON")) );

            return model;
        }

        private T GetLastValue<T>(ValueProviderResult obj)
        {
            try
            {
                // Uses the last value when a key is posted more than once; any conversion failure
                // yields default(T).
                return obj != null ? (T)Convert.ChangeType((obj.RawValue as IEnumerable<string>).Last(), typeof(T)) : default(T);
            }
            catch
            {
            }
            return default(T);
        }

    }
}
