using System.Runtime.CompilerServices;

// The template repository turns template models into their view models (EditableTemplateModel.ToViewModel).
[assembly: InternalsVisibleTo("CALLAREL.TemplateRepositories")]
