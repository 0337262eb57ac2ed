namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
	/// <summary>
	/// This Enum is to set the 
	/// format of the line chart to Line or Point model
	/// </summary>
	public enum SeriesFormat
    {
		/// <summary>
		/// The line value
		/// </summary>
		Line,
		/// <summary>
		/// The point value
		/// </summary>
		Point
    }
}
