/*
 * Root model kinds, numbered explicitly from zero to six.
 */
namespace CALLAREL.CFEModel.Models 
{
	public enum RootModelType 
	{
		PhysicalDevice = 0,
		SensorInterface = 1,
		MessageDefinition = 2,
		DataFieldDefinition = 3,
		CalculatedInterface = 4,
		DeviceImage = 5,
        SamosCalculatedInterface = 6
	}
}
