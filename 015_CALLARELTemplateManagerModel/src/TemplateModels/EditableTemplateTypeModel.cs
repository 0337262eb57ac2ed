namespace CALLAREL.TemplateManagerModel.TemplateModels
{
	/// <summary>
	/// Template types as their template_type_id rows number them.
	/// </summary>
	public class EditableTemplateTypeModel
	{
		public enum EnumType
		{
			CustomMessage = 22
		}
	}
}
