/*
 * Holds the marker drawn on series points, with defaults for visibility, shape, size and
 * background.
 */
namespace CALLAREL.TemplateManagerModel.ViewModels.Charts
{
    public class SeriesMarker
    {
        /// <summary>
        /// A new marker is visible, a triangle, of size 1 and blue.
        /// </summary>
        public SeriesMarker()
        {
            this.Visible = true;
            this.ChartMarkerShape = MarkerShape.Triangle;
            this.Size = 1;
            this.Background = "blue";
        }
        public MarkerShape ChartMarkerShape { get; set; }

        public bool Visible { get; set; }
        public int Size { get; set; }
        public string Background { get; set; }
    }
}
