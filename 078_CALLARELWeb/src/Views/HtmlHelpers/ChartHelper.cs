/*
 * Builds the markup for a Kendo chart from a ChartControl description and acts as an IHtmlString,
 * so a view can write it out directly. The constructor stores the MVC HtmlHelper and the control.
 * ToHtmlString starts a Kendo chart builder with shared settings, then adds series and axes
 * according to the control's ChartType, applies common finishing options and renders the result. A
 * box chart gets a single box-plot series bound to named fields of its data items. A line chart
 * gets one scatter series per entry in the control's Series, with each marker's shape mapped to
 * Kendo's enum by GetChartMarkerShape.
 */
using System;
using System.Collections;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.UI;
using Kendo.Mvc.UI.Fluent;
using CALLAREL.TemplateManagerModel.ViewModels.Charts;

namespace CALLAREL.Web.Views.HtmlHelpers
{
    /**
     * Chart Helper is a facade that encapsulates the creation of Kendo Charts
     * TModel is the generic that specifies the viewmodel.
     */

    //http://docs.telerik.com/kendo-ui/aspnet-mvc/helpers/charts/api

    public class ChartHelper<TModel> : IHtmlString
    {
        /// <summary>
        /// Chart description whose ChartType, Series and UniqueId decide what ToHtmlString emits.
        /// </summary>
        private readonly ChartControl _control;

        /// <summary>
        /// Gives access to the Kendo builder factory through Kendo() when the chart is rendered.
        /// </summary>
        private readonly HtmlHelper<TModel> _helper;

        public ChartHelper(HtmlHelper<TModel> helper, ChartControl control)
        {
            _control = control;
            _helper = helper;
        }

        public ChartHelper<TModel> RangeSize(Expression<Func<TModel, ChartValueAxisFactory<ChartControl>>> property)
        {
            return this;
        }

        /// <summary>
        /// Maps the view model's marker shape to Kendo's shape. Circle, Square and Triangle map one
        /// to one, and any other value falls to None.
        /// </summary>
        private ChartMarkerShape GetChartMarkerShape(SeriesMarker seriesMarker)
        {
            switch (seriesMarker.ChartMarkerShape)
            {
                case MarkerShape.Circle: return ChartMarkerShape.Circle;
                case MarkerShape.Square: return ChartMarkerShape.Square;
                case MarkerShape.Triangle: return ChartMarkerShape.Triangle;

                default:
                    return ChartMarkerShape.None;
            }
        }

        public string ToHtmlString()
        {
            // Settings applied to every chart type before the type-specific series and axes are
            // added.
            var chart = _helper.Kendo().Chart()
                .Pannable(true)
                .Legend(l => l
                    .Visible(true)
                    .Position(ChartLegendPosition.Bottom))
                .Transitions(false)
                .SeriesColors("#1682c2", "green");            


            // For a ChartType other than Box or Line, no series or axes are added, and only the
            // shared settings are rendered.
            switch (_control.ChartType)
            {
                case ChartType.Box:
                    chart.Series(seriesFactory =>
                    {
                        // No data collection is passed here, so the series only names the fields
                        // it reads. The name comes from the first series' ItemId with hyphens
                        // turned into underscores, so "ab-12" becomes "ab_12". An empty Series
                        // fails at this index.
                        seriesFactory.BoxPlot((IEnumerable)null)
                                         .LowerField("Min")
                                         .Q1Field("Q1")
                                         .MedianField("Median")
                                         .OutliersField("Outliers")
                                         .UpperField("Max")
                                         .CategoryField("DateTime")
                                         .Border(4, "#1682c2", ChartDashType.Solid)
                                         .Notes(n => n.Position(ChartNotePosition.Bottom).Label(ll => ll.Position(ChartNoteLabelPosition.Inside)))
                                         .Name(_control.Series[0].ItemId.ToString().Replace('-','_'))
                            ;
                    });
                
                    // Date category axis in one-day units. Grid lines, major ticks and labels
                    // appear every 60 categories, and labels are shown as time of day.
                    chart.CategoryAxis(c => c
                        .Type(ChartCategoryAxisType.Date)
                        .Date()
                        .Name("DateTime")
                        .BaseUnit(ChartAxisBaseUnit.Days)
                        .BaseUnitStep(1)
                        .MajorGridLines(maj => maj.Step(60).Visible(true))
                        .MajorTicks(majTicks => majTicks.Visible(true).Size(2).Step(60))
                        .MinorTicks(minorTicks => minorTicks.Visible(false))
                        .Labels(l => l.Visible(true).Step(60).Rotation(-90).Template(@"#= kendo.toString( new Date(value), 'h:mm:ss')#"))
                        .Crosshair(cc => cc.Visible(true).Tooltip(t => t.Format("{0}"))));
                    
                    chart.ValueAxis(c => c.Numeric()
                            .Title("title")                        
                            .Labels(l => l.Visible(true))
                            .Crosshair(cc => cc.Visible(true).Tooltip(t => t.Format("0.00")))
                        );
                    
                   
                        // The template reads Max, Q3, Median, Q1, Min and DateTime from each data
                        // item. It also calls createLineChartSegment, a client-side function the
                        // page must define.
                        chart.Tooltip(t => { t.Template("Max: #=dataItem.Max #<br/>Q3: #=dataItem.Q3 #<br/>Median: #=dataItem.Median#<br/>Q1: #=dataItem.Q1 #<br/>Min: #=dataItem.Min#<br/>Date: #= kendo.format('{0:M/d/yyyy h:mm}', dataItem.DateTime  ) # #=createLineChartSegment(dataItem) #"); });

                    
                    break;
                case ChartType.Line:
                    // Line series default to markers of size 1.
                    chart.SeriesDefaults(s => s.Line().Markers(m => m.Size(1)));

                    chart.Series(seriesFactory =>
                    {
                        foreach (Series series in _control.Series)
                        {
                             // Each series plots DateTime against Value and takes its note text
                             // from the named field. Its markers take colour, size, visibility and
                             // shape from that series' SeriesMarker.
                             seriesFactory.Scatter("DateTime", "Value", "noteTextExpression")

                                    .Markers(marker => marker
                                        .Background(series.SeriesMarker.Background)
                                        .Size(series.SeriesMarker.Size)
                                        .Visible(series.SeriesMarker.Visible)
                                        .Type(GetChartMarkerShape(series.SeriesMarker))
                                    )
                                                
                                    .CategoryAxis("DateTime")
                                    .Axis("Value")
                                    .Name(series.ItemId.ToString().Replace('-','_'))
                                    .Notes(n => n.Label(l => l.Position(ChartNoteLabelPosition.Outside)).Position(ChartNotePosition.Bottom));
                        }

                        // Date x axis in seconds, with labels, grid lines and major ticks every 10
                        // units. It crosses the y axis at the UTC time when the markup is
                        // rendered.
                        chart.XAxis(x => x
                            .Date()
                            .BaseUnit(ChartAxisBaseUnit.Seconds)
                            .Labels(l => l.Rotation(-90).Step(10).Visible(true))
                            .Crosshair(crosshair => crosshair.Visible(true).Tooltip(tooltip =>
                            { tooltip.Visible(true).Format("{0}"); }))
                            .MajorGridLines(maj => maj.Step(10).Visible(true))
                            .MajorTicks(majt => majt.Size(2).Step(10).Visible(true))
                            .MinorTicks(mint => mint.Visible(false))
                            .AxisCrossingValue(DateTime.UtcNow)
                        );

                        // The numeric axis is named "Value" to match the Axis("Value") that each
                        // scatter series binds to.
                        chart.YAxis(y => y.Numeric("Value")
                            .MajorTicks(majt => majt.Size(2).Visible(true))
                            .Title(title => title.Text("Relative Wind Speed (kts)"))
                            .Crosshair(crosshair => crosshair.Visible(true).Tooltip(tooltip =>
                                {
                                    tooltip.Visible(true).Format("{0:00}");
                                }
                            ))
                        );
                    });
                    break;
            }


            chart.Theme("moonlight");
            chart.Title("gauge1");
            chart.Tooltip(t => { t.Visible(true).Shared(true).Format("0.00"); });
            chart.Zoomable(true);
            // The widget name comes from UniqueId, so several charts on one page get distinct
            // names.
            chart.Name(_control.UniqueId.ToString());
            chart.Pannable(true);
            
            // Renders the configured chart to its HTML and script markup.
            return chart.ToHtmlString();
        }
    }
}
