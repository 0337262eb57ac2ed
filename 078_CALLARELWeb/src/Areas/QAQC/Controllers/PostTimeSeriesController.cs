/*
 * Serves the QAQC post time series page and the partial views it loads. The plot action walks each
 * Y axis in the posted model and fills that axis's series data from the repository for the
 * requested date range and decimation. It then renders the same, now filled, model as the plot
 * partial, while a separate action returns blank axis editors.
 */
using NLog;
using CALLAREL.QAQCDataRepositories.Interfaces;
using CALLAREL.QAQCModel;
using CALLAREL.Web.Areas.QAQC.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace CALLAREL.Web.Areas.QAQC.Controllers
{
    [AuthorizeAdminOnly(Roles = "Scientist")]
    public class PostTimeSeriesController : Controller
    {

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IPostTimeSeriesRepository _postTimeSeriesRepository;

        /// <summary>
        /// Creates the controller with the repository that supplies post time series data.
        /// </summary>
        /// <param name="postTimeSeriesRepository"></param>
        public PostTimeSeriesController(IPostTimeSeriesRepository postTimeSeriesRepository)
        {
            _postTimeSeriesRepository = postTimeSeriesRepository;
        }

        public ViewResult Index()
        {
            return View();
        }

        public async Task<PartialViewResult> GeneratePTSPlot(PTSPViewModel vm)
        {
            foreach (var curAxis in vm.YAxis)
            {
                foreach ( var curSeries in curAxis.SeriesCfg.Select( sc => sc.ID))
                {
                    // Calls run one after another, one per configured series ID, and each result
                    // is stored under that ID.
                    curAxis.SeriesData[ curSeries ] = await _postTimeSeriesRepository.GetSubSampledDataForDataFieldAsync( vm.StartDate, vm.EndDate, curSeries, vm.DecimationInSeconds );
                }
            }

            return PartialView( "~/Areas/QAQC/Views/PostTimeSeries/DailyPlot.cshtml", vm );
        }

        /// <summary>
        /// Each call binds a new, empty axis model, so the editor comes back blank.
        /// </summary>
        public PartialViewResult GeneratePTSPYAxisEditor()
        {
            return PartialView("~/Areas/QAQC/Views/Shared/EditorTemplates/PTSPAxisViewModel.cshtml", new PTSPAxisViewModel());
        }

    }
}
