// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// the grid's data-source request, the [DataSourceRequest] binder that reads the fields the Kendo grid
// posts (page, pageSize, sort, filter), and the results the controllers return as JSON.
using System.Collections;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Kendo.Mvc.UI
{
    public class DataSourceRequest
    {
        public DataSourceRequest()
        {
            Page = 1;
            Sorts = new List<SortDescriptor>();
            Filters = new List<IFilterDescriptor>();
        }

        /// <summary>1-based page number.</summary>
        public int Page { get; set; }

        /// <summary>0 means no paging.</summary>
        public int PageSize { get; set; }

        public IList<SortDescriptor> Sorts { get; set; }

        public IList<IFilterDescriptor> Filters { get; set; }
    }

    /// <summary>Binds a DataSourceRequest parameter from the grid's request fields.</summary>
    public class DataSourceRequestAttribute : CustomModelBinderAttribute
    {
        public override IModelBinder GetBinder() => new DataSourceRequestModelBinder();
    }

    public class DataSourceRequestModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            string Field(string key) => bindingContext.ValueProvider.GetValue(key)?.AttemptedValue;

            var request = new DataSourceRequest
            {
                Sorts = DescriptorParser.ParseSorts(Field("sort")),
                Filters = DescriptorParser.ParseFilters(Field("filter"))
            };
            if (int.TryParse(Field("page"), out int page)) request.Page = page;
            if (int.TryParse(Field("pageSize"), out int pageSize)) request.PageSize = pageSize;
            return request;
        }
    }

    public class DataSourceResult
    {
        /// <summary>The rows of the requested page.</summary>
        public IEnumerable Data { get; set; }

        /// <summary>The number of rows that pass the filter, over all pages.</summary>
        public int Total { get; set; }

        /// <summary>Model-state errors in the grid's form { field: { errors: [..] } }; null when valid.</summary>
        public object Errors { get; set; }
    }

    public class TreeDataSourceResult
    {
        public IEnumerable Data { get; set; }

        public object Errors { get; set; }
    }
}
