using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CALLAREL.Parsing.Json
{
    /// <summary>
    /// https://stackoverflow.com/questions/18223868/how-to-deserialize-abstract-classes-or-interfaces
    /// </summary>
    public class BaseSpecifiedConcreteClassConverter<T> : DefaultContractResolver
    {
        protected override JsonConverter ResolveContractConverter(Type objectType)
        {
            // Concrete types deriving from T resolve no converter, so T's converter is not applied
            // to them again.
            if (typeof(T).IsAssignableFrom(objectType) && !objectType.IsAbstract)
                return null; // pretend the converter is not specified (thus avoiding a stack overflow)
            return base.ResolveContractConverter(objectType);
        }
    }
}
