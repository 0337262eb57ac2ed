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
		Archive = 1,

		/// <summary>
		/// The file is held in memory only (from a zip, the state folder or a release being
		/// inflated), not read from either store
		/// </summary>
		None = 2,

		// Other names used for the same stores: the repositories' own, the web's working (saved
		// in the configuration store) and template files (also kept in the configuration store).
		ConfigurationStore = Configuration,
		ArchiveStore = Archive,
		WorkingConfiguration = Configuration,
		Local = Configuration,
		CFE_Template = Configuration
	}
}
