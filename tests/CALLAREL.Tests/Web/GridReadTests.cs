/*
 * Binds a Kendo grid's posted paging, sorting and filtering fields into a DataSourceRequest, runs
 * the cleanup targets read action with it, and checks the total count and the one item on the
 * requested page.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using CALLAREL.Cleanup;
using CALLAREL.Web.Areas.DataDissemination.Controllers;
using CALLAREL.Web.Areas.DataDissemination.Models;
using Kendo.Mvc.UI;
using Xunit;

namespace CALLAREL.Tests.Web
{
    [Collection("SystemWeb")]
    public class GridReadTests
    {
        /// <summary>
        /// The fields a grid posts, bound by [DataSourceRequest], filter, sort and page what a
        /// *_Read action answers (the cleanup targets).
        /// </summary>
        [Fact]
        public void ReadActionFiltersSortsAndPagesWhatTheGridPosts()
        {
            // Asks for page 2 at one item per page, sorted by Name descending, of the names
            // starting with 'Data'.
            var posted = new NameValueCollection { { "page", "2" }, { "pageSize", "1" }, { "sort", "Name-desc" }, { "filter", "Name~startswith~'Data'" } };
            var request = (DataSourceRequest)new DataSourceRequestAttribute().GetBinder().BindModel(new ControllerContext(),
                new ModelBindingContext { ValueProvider = new NameValueCollectionValueProvider(posted, CultureInfo.InvariantCulture) });
            // The CleanupManager gets no dependencies; its list of targets is all the read action
            // needs.
            var controller = new DataCleanupController(new CleanupManager(null, null, null, null, null));

            var result = (DataSourceResult)controller.CleanupTargets_Read(request).Data;

            // Total counts the filtered items before paging: two names match, and page 2 holds the
            // second of them in descending order.
            Assert.Equal(2, result.Total);
            Assert.Equal(CleanupManager.DataExportTargetName, result.Data.Cast<CleanupTargetViewModel>().Single().Name);
        }
    }
}
