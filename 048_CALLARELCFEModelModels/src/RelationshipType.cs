namespace CALLAREL.CFEModel.Models 
{
	public enum RelationshipType 
	{
		/// <summary>
		/// Model is defining the other model
		/// </summary>
		Owner = 0, 

		/// <summary>
		/// There is a relation between 2 models because something else owns the same other model
		/// </summary>
		OwnedBy = 1, 

		/// <summary>
		/// A model is part of a calculation done by another
		/// </summary>
		CalculationDependency = 2,

		/// <summary>
		/// This model is expected to be under the DeviceInstallations property of a PhysicalDeviceRootModel if its state is not deleted
		/// </summary>
		CurrentInstallation = 3
	}
}
