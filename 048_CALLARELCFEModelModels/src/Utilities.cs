/*
 * Calls the callback once with the given model when it matches one of the listed types. The
 * if/else chain takes the first type test that succeeds. A null model or an unlisted type gets no
 * call.
 */
using System;
using System.Web;
using CALLAREL.CFEModel.Models;
using CALLAREL.CFEModel.Infrastructure;

namespace CALLAREL.CFEModel.Models
{
  public static class Utilities
  {
    public static void ExecuteForConfigModelType(ConfigModel configModel, Action<ConfigModel> callback)
    {
      // An is test also matches subclasses, so order matters. SamosDerivedInterfaceModel derives
      // from DerivedInterfaceModel, so it is tested first; if the order were swapped, its branch
      // would never run.
      if (configModel is PolledComInterfaceModel)
      {
        // Every branch passes the same object reference to an Action<ConfigModel>, so the cast
        // changes only the static type at the call.
        callback(configModel as PolledComInterfaceModel);
      }
      else if (configModel is ComInterfaceModel)
      {
        callback(configModel as ComInterfaceModel);
      }
      else if (configModel is NetworkInterfaceModel)
      {
        callback(configModel as NetworkInterfaceModel);
      }
      else if (configModel is ManualInterfaceModel)
      {
        callback(configModel as ManualInterfaceModel);
      }
      else if (configModel is SamosDerivedInterfaceModel)
      {
        callback(configModel as SamosDerivedInterfaceModel);
      }
      else if (configModel is DerivedInterfaceModel)
      {
        callback(configModel as DerivedInterfaceModel);
      }
      else if (configModel is NmeaMessageDefModel)
      {
        callback(configModel as NmeaMessageDefModel);
      }
      else if (configModel is DelimitedMessageDefModel)
      {
        callback(configModel as DelimitedMessageDefModel);
      }
      else if (configModel is FixedMessageDefModel)
      {
        callback(configModel as FixedMessageDefModel);
      }
      else if (configModel is DerivedMessageDefModel)
      {
        callback(configModel as DerivedMessageDefModel);
      }
      else if (configModel is DelimitedDataFieldDefModel)
      {
        callback(configModel as DelimitedDataFieldDefModel);
      }
      else if (configModel is FixedDataFieldDefModel)
      {
        callback(configModel as FixedDataFieldDefModel);
      }
      else if (configModel is DerivedDataFieldDefModel)
      {
        callback(configModel as DerivedDataFieldDefModel);
      }
      else if (configModel is StandardPhysicalDeviceModel)
      {
        callback(configModel as StandardPhysicalDeviceModel);
      }
      else if (configModel is TimeServerModel)
      {
        // The object is passed typed as PhysicalDeviceModel; the callback still receives the same
        // TimeServerModel instance.
        callback(configModel as PhysicalDeviceModel);
      }
      else if (configModel is DeviceImageModel)
      {
        callback(configModel as DeviceImageModel);
      }
    }
  }
}
