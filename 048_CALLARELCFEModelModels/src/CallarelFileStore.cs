namespace CALLAREL.CFEModel.Models 
{
	/// <summary>
	/// The type of file store that an <see cref="CallarelFileModel"/> can belong to.
	/// </summary>
	public enum CallarelFileStore 
	{
		/// <summary>
		/// A configuration file store
		/// </summary>
		Configuration = 0, 

		/// <summary>
		/// A file archive store
		/// </summary>
		Archive = 1
	}
}
