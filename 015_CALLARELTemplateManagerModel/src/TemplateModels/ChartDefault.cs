/*
 * Shared defaults for chart templates, held as compile-time constants in nested structs for
 * border, margin and series settings. ChartDashType gives names to dash styles by integer value.
 * The integer dash settings use the same numbering.
 */
using CALLAREL.TemplateManagerModel.TemplateModels;


namespace CALLAREL.TemplateManagerModel.TemplateModels
{
    public enum ChartDashType
    {
        Solid = 0,
        Dot = 1,
        Dash = 2,
        LongDash = 3,
        DashDot = 4, 
        LongDashDot = 5,
        LongDashDotDot = 6
    }

    public struct ChartDefault
    {
        public const int RangeDistance = 0;
        public const int RangeSize = 20;
        public const bool Reverse = false;
        public const bool UseThemeColor = true;
        public const string BorderColor = "transparent";
        /// <summary>
        /// The value 1 matches ChartDashType.Dot. BorderDefault.DashType also uses 1, but its Width
        /// is 0, while BorderWidth here is 1.
        /// </summary>
        public const int BorderDashType = 1;
        public const int BorderWidth = 1;
        public const bool BorderUseThemeColor = true;


        public struct BorderDefault
        {
            public const string Color = "grey";
            public const bool UseThemeColor = true;
            public const int DashType = 1;
            public const int Width = 0;
        }

        public struct MarginDefault
        {
            public const int Bottom = 0;
            public const int Top = 0;
            public const int Left = 0;
            public const int Right = 0;
        }

        public struct SeriesDefault
        {
            public const int MarkerSize = 3;
            public const string XValueType = "DateTime";
            public const string YValueType = "Double";
            public const string PaletteCustomColors = "";
        }
    }
}
