/*
 * Binds a posted form to one concrete model type chosen at request time. The attribute supplies
 * the binder with an enum-to-type map and the name of the posted value that selects the type. The
 * binder then hands the real binding to the default binder. For message definitions, it rebuilds
 * the Delimiters list from a comma-separated "Delimiters" form field of ASCII character ids. It
 * also turns request validation failures into a ConfigModelRequestValidationException that carries
 * the offending property name and value.
 */
using CALLAREL.CFEModel;
using CALLAREL.CFEModel.Models;
using CALLAREL.Exceptions;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.CFE.Infrastructure
{
    /// <summary>
    /// The model binder class for the ConfigModel.  We use this to bind posted content to a ConfigModel type for display
    /// specific fields in the Create/Edit form.  Extends the Default model binder to allow for the request validation enabled.
    /// The request validation wasn't properly returning the users nicely formatted error, not sure why this is the case,
    /// we need to end up here for this to be thrown in the first place.
    /// </summary>
    public class ConfigModelBinder<TEnum> : DefaultModelBinder where TEnum : struct
    {
        /// <summary>
        /// Name of the value-provider entry whose text selects the concrete type, such as
        /// "ConfigModelType" by default.
        /// </summary>
        private readonly string _key;
        private readonly Dictionary<TEnum, Type> _typeMapper;

        public ConfigModelBinder(string key, Dictionary<TEnum, Type> typeMapper)
        {
            _key = key;
            _typeMapper = typeMapper;
        }

        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var modelTypeValue = bindingContext.ValueProvider.GetValue(_key);
            // With no selector value posted, binding yields a null model rather than an error.
            if (modelTypeValue == null) return null;
            TEnum modelType;

            // Parsing ignores case, so "timeservermodel" matches TimeServerModel. An enum name
            // that parses but has no entry in the map is rejected the same way as unparseable
            // text.
            if (!Enum.TryParse(modelTypeValue.AttemptedValue, true, out modelType) || !_typeMapper.ContainsKey(modelType))
            {
                throw new InvalidOperationException("Unrecognized Type");
            }

            // Replacing the metadata makes the default binder create and fill the mapped concrete
            // type instead of the declared parameter type.
            bindingContext.ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, _typeMapper[modelType]);

            try
            {
                var result = base.BindModel(controllerContext, bindingContext);
                var tempMesDelims = controllerContext.HttpContext.Request.Form.Get("Delimiters");
                // An empty or absent field leaves whatever Delimiters the default binder produced.
                // Only message definitions are touched.
                if (!String.IsNullOrEmpty(tempMesDelims) && result is MessageDefinitionModel)
                {
                    var tempDelims = new List<AsciiCharacterModel>();
                    foreach (var delim in tempMesDelims.Split(','))
                    {
                        int id;
                        // Entries that are not integers are skipped, so "9,x,44" yields the
                        // characters with ids 9 and 44, in that order.
                        if (Int32.TryParse(delim, out id))
                            tempDelims.Add(ReferenceModel.Instance.AsciiCharacters[id]);
                    }
                    (result as MessageDefinitionModel).Delimiters = tempDelims;
                }

                return result;
            }
            catch (HttpRequestValidationException requestValidationException)
            {
                var errorMsg = "Illegal text was found in a field.  This means that HTML or other potentially dangerous characters are included in the field.";
                string possibleMessage = requestValidationException.Message;
                string possiblePropertyName = "";
                // Given a message such as `... (Name="<b>").`, the steps cut after "(", drop the
                // trailing `").`, take "Name" before "=", and skip `="` to leave "<b>". If a step
                // throws, whatever was parsed so far is kept.
                try
                {
                    possibleMessage = possibleMessage.Substring(possibleMessage.IndexOf("(") + 1);
                    possibleMessage = possibleMessage.Substring(0, possibleMessage.Length - 3);
                    possiblePropertyName = possibleMessage.Substring(0, possibleMessage.IndexOf("="));
                    possibleMessage = possibleMessage.Substring(possibleMessage.IndexOf("=") + 2);
                }
                catch
                {
                }
                // The original exception stays as the inner exception, so its full text is still
                // available.
                throw new ConfigModelRequestValidationException(errorMsg, requestValidationException) {PropertyName = possiblePropertyName, InvalidValue = possibleMessage };
            }

        }

    }

    public class ConfigModelBinderAttribute : CustomModelBinderAttribute
    {
        private readonly string _key;

        public ConfigModelBinderAttribute(string key = "ConfigModelType")
        {
            _key = key;
        }

        public override System.Web.Mvc.IModelBinder GetBinder()
        {
            // Every call builds a new binder and map. A posted selector must name one of these
            // sixteen ConcreteType members.
            return new ConfigModelBinder<ConcreteType>(
                _key,
                new Dictionary<ConcreteType, Type>
                {
                    {ConcreteType.ComInterfaceModel, typeof (ComInterfaceModel)},
                    {ConcreteType.PolledComInterfaceModel, typeof (PolledComInterfaceModel)},
                    {ConcreteType.NetworkInterfaceModel, typeof (NetworkInterfaceModel)},
                    {ConcreteType.DerivedInterfaceModel, typeof (DerivedInterfaceModel)},
                    {ConcreteType.SamosDerivedInterfaceModel, typeof (SamosDerivedInterfaceModel)},
                    {ConcreteType.ManualInterfaceModel, typeof (ManualInterfaceModel)},
                    {ConcreteType.DelimitedMessageDefModel, typeof (DelimitedMessageDefModel)},
                    {ConcreteType.FixedMessageDefModel, typeof (FixedMessageDefModel)},
                    {ConcreteType.NmeaMessageDefModel, typeof (NmeaMessageDefModel)},
                    {ConcreteType.DerivedMessageDefModel, typeof (DerivedMessageDefModel)},
                    {ConcreteType.DelimitedDataFieldDefModel, typeof (DelimitedDataFieldDefModel)},
                    {ConcreteType.DerivedDataFieldDefModel, typeof (DerivedDataFieldDefModel)},
                    {ConcreteType.FixedDataFieldDefModel, typeof (FixedDataFieldDefModel)},
                    {ConcreteType.DeviceImageModel, typeof (DeviceImageModel)},
                    {ConcreteType.StandardPhysicalDeviceModel, typeof (StandardPhysicalDeviceModel)},
                    {ConcreteType.TimeServerModel, typeof (TimeServerModel)},
                });
        }
    }
}
