using System.Web.Mvc;

namespace CALLAREL.Web.Areas.QAQC
{
	/// <summary>
	/// This defines the QAQC area that is dynamically loaded at runtime.
	/// </summary>
	public class QAQCAreaRegistration : AreaRegistration
	{
		/// <summary>
		/// Gets the area name.
		/// </summary>
		/// <value>The area name.</value>
		public override string AreaName
		{
			get
			{
				return "QAQC";
			}
		}

		/// <summary>
		/// Registers the area.
		/// </summary>
		/// <param name="context">The context.</param>
		public override void RegisterArea(AreaRegistrationContext context)
		{
			// Only action and id have defaults, so every URL in this area must name a controller;
			// the action falls back to Index.
			context.MapRoute(
					"QAQC_default",
					"QAQC/{controller}/{action}/{id}",
					 new { action = "Index", id = UrlParameter.Optional }
				);
		}
	}
}
