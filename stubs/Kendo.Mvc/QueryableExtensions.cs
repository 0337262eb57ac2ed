// Stand-in for Kendo.Mvc (Telerik UI for ASP.NET MVC), which is commercial and not served here:
// ToDataSourceResult / ToTreeDataSourceResult, which filter, sort and page a sequence for a grid
// request by building Queryable calls (so over an Entity Framework query they run as SQL), and
// CollectionExtensions.AddRange.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using Kendo.Mvc.UI;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Filters, counts what passes (Total), sorts and takes the requested page (Data).
        /// </summary>
        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request)
        {
            IQueryable query = Filter(enumerable.AsQueryable(), request.Filters);
            int total = query.Provider.Execute<int>(Expression.Call(typeof(Queryable), "Count", new[] { query.ElementType }, query.Expression));
            query = Sort(query, request.Sorts, request.PageSize > 0);
            if (request.PageSize > 0)
            {
                int skip = Math.Max(request.Page - 1, 0) * request.PageSize;
                if (skip > 0) query = Call(query, "Skip", skip);
                query = Call(query, "Take", request.PageSize);
            }
            var data = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(query.ElementType));
            foreach (var item in query) data.Add(item);
            return new DataSourceResult { Data = data, Total = total };
        }

        /// <summary>As above, carrying the model state's errors for the grid to show.</summary>
        public static DataSourceResult ToDataSourceResult(this IEnumerable enumerable, DataSourceRequest request, ModelStateDictionary modelState)
        {
            var result = enumerable.ToDataSourceResult(request);
            result.Errors = Errors(modelState);
            return result;
        }

        /// <summary>A result with no rows, carrying only the model state's errors.</summary>
        public static DataSourceResult ToDataSourceResult(this ModelStateDictionary modelState)
        {
            return new DataSourceResult { Errors = Errors(modelState) };
        }

        /// <summary>
        /// All items of a tree level, no paging. With a filter, the items that pass keep their
        /// ancestors so the tree can reach them; then the request's sort applies.
        /// </summary>
        public static TreeDataSourceResult ToTreeDataSourceResult<TModel, T1, T2, TResult>(this IEnumerable<TModel> enumerable,
            DataSourceRequest request, Func<TModel, T1> idSelector, Func<TModel, T2> parentIDSelector, Func<TModel, TResult> selector)
        {
            var all = enumerable.ToList();
            var shown = ((IQueryable<TModel>)Filter(all.AsQueryable(), request.Filters)).ToList();
            if (request.Filters.Any())
            {
                var byId = new Dictionary<object, TModel>();
                foreach (var item in all) byId[idSelector(item)] = item;
                var kept = new HashSet<TModel>(shown);
                foreach (var item in shown)
                {
                    object parentId = parentIDSelector(item);
                    while (parentId != null && byId.TryGetValue(parentId, out var parent) && kept.Add(parent)) parentId = parentIDSelector(parent);
                }
                shown = all.Where(kept.Contains).ToList();
            }
            var sorted = (IQueryable<TModel>)Sort(shown.AsQueryable(), request.Sorts, false);
            return new TreeDataSourceResult { Data = sorted.Select(selector).ToList() };
        }

        private static IQueryable Filter(IQueryable query, IEnumerable<IFilterDescriptor> filters)
        {
            foreach (var filter in filters)
            {
                var item = Expression.Parameter(query.ElementType, "item");
                var test = Expression.Lambda(filter.CreateFilterExpression(item), item);
                query = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where", new[] { query.ElementType }, query.Expression, Expression.Quote(test)));
            }
            return query;
        }

        /// <summary>
        /// Entity Framework pages only sorted input, so a page of an unsorted database query is
        /// sorted by the first plain property.
        /// </summary>
        private static IQueryable Sort(IQueryable query, IList<SortDescriptor> sorts, bool paged)
        {
            if (sorts.Count == 0 && paged && !(query is EnumerableQuery) && !IsSorted(query.Expression))
            {
                var first = query.ElementType.GetProperties().FirstOrDefault(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string));
                if (first != null) sorts = new[] { new SortDescriptor { Member = first.Name } };
            }
            for (int i = 0; i < sorts.Count; i++)
            {
                var item = Expression.Parameter(query.ElementType, "item");
                Expression member = sorts[i].Member.Split('.').Aggregate((Expression)item, Expression.PropertyOrField);
                string method = (i == 0 ? "OrderBy" : "ThenBy") + (sorts[i].SortDirection == ListSortDirection.Descending ? "Descending" : "");
                query = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, new[] { query.ElementType, member.Type },
                    query.Expression, Expression.Quote(Expression.Lambda(member, item))));
            }
            return query;
        }

        private static bool IsSorted(Expression expression)
        {
            for (var call = expression as MethodCallExpression; call != null; call = call.Arguments.FirstOrDefault() as MethodCallExpression)
            {
                if (call.Method.Name.StartsWith("OrderBy") || call.Method.Name.StartsWith("ThenBy")) return true;
            }
            return false;
        }

        private static IQueryable Call(IQueryable query, string method, int count)
        {
            return query.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, new[] { query.ElementType }, query.Expression, Expression.Constant(count)));
        }

        private static object Errors(ModelStateDictionary modelState)
        {
            if (modelState.IsValid) return null;
            return modelState.Where(e => e.Value.Errors.Count > 0).ToDictionary(e => e.Key, e => (object)new Dictionary<string, object>
            {
                ["errors"] = e.Value.Errors.Select(error => string.IsNullOrEmpty(error.ErrorMessage) && error.Exception != null ? error.Exception.Message : error.ErrorMessage).ToArray()
            });
        }
    }

    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items) collection.Add(item);
        }
    }
}
