/*
 * Holds compile-time defaults for a gauge widget, grouped into nested structs for the scale, its
 * labels, ticks and ranges, and for the gauge margin, border and pointer. Every member is a const
 * and the structs carry no instance data, so callers read values such as
 * GaugeDefault.ScaleDefault.Max directly. Const values are copied into calling code when that code
 * is built, so a change here takes effect only after dependent code is rebuilt.
 */
using CALLAREL.CFEModel.Models;
using System.ComponentModel.DataAnnotations;
using System.Web.UI.WebControls;

namespace CALLAREL.TemplateManagerModel.TemplateModels {
	using CFEModel;
	using CFEModel.Models;

	using Validation;

	public struct GaugeDefault {


		public const int RangeDistance = 0;
		public const int RangeSize = 20;
		public const bool Reverse = false;
		public const bool UseThemeColor = true;
		public const string BorderColor = "transparent";
		public const int BorderDashType = 1;
		public const int BorderWidth = 1;
		public const bool BorderUseThemeColor = true;

		public struct ScaleDefault {
			/// <summary>
			/// Min 0 to Max 180 equals the StartAngle 0 to EndAngle 180 sweep; MajorUnit 60 splits
			/// that span into three steps and MinorUnit 10 splits it into eighteen.
			/// </summary>
			public const int Max = 180;
			public const int Min = 0;
			public const int StartAngle = 0;
			public const int EndAngle = 180;
			public const int MajorUnit = 60;
			public const int MinorUnit = 10;
			public struct BorderDefault {
				public const string Color = "grey";
				public const bool UseTheme = true; 
				/// <summary>
				/// Dash type is a ChartDashType value here and at the gauge border, while the label
				/// border and both tick structs store it as a plain int.
				/// </summary>
				public const ChartDashType DashType = ChartDashType.Solid;
				public const int Width = 0;
			}

			public struct LabelDefault
			{
				public const string Position = "outside";
				public const int Rotation = 0;
				public const bool Visible = true;
				public const string Color = "black";
				public const string Background = "white";
				public const bool UseTheme = true;
				public const int FontSize = 17;
				public const string Format = "";
				public struct BorderDefault
				{
					public const string Color = "grey";
					public const bool UseTheme = true;
					public const int DashType = 1;
					public const int Width = 0;
				}
				public struct FontDefault
				{
					public const int Id = 2;
					public const string FontFamily = "";
					public const string Name = "";

				}
				public struct MarginDefault
				{
					public const int Bottom = 0;
					public const int Top = 0;
					public const int Left = 0;
					public const int Right = 0;

				}
				public struct PaddingDefault
				{
					public const int Bottom = 0;
					public const int Top = 0;
					public const int Left = 0;
					public const int Right = 0;
				}
			}
			public struct MajorTicksDefault {
				public const int Width = 1;
				public const int DashType = 1;
				public const int Size = 15;
				public const string Color = "black";
				public const bool UseTheme = true;
				public const bool Visible = true;
			}
			public struct MinorTicksDefault {
				public const int Width = 1;
				public const int DashType = 1;
				public const int Size = 10;
				public const string Color = "black";
				public const bool UseTheme = true;
				public const bool Visible = true;
			}
			public struct RangeDefault {
				public const string Color = "#ff7a00";
				/// <summary>
				/// From 0 and To 100 fall inside the scale's 0 to 180 span, so the default range
				/// covers the first 100 units.
				/// </summary>
				public const int From = 0;
				public const int To = 100;
				public const int Opactiy = 1;
			}
		}
		public struct MarginDefault {
			public const int Bottom = 5;
			public const int Top = 5;
			public const int Left = 5;
			public const int Right = 5;
		}
		public struct BorderDefault {
			public const string Color = "grey";
			public const bool UseThemeColor = true;
			public const ChartDashType DashType = ChartDashType.Solid;
			public const int Width = 0;
		}
		public struct PointerDefault {
			/// <summary>
			/// CapSize is the only fractional default, a double of 0.1, while Size and the other
			/// numeric defaults are whole ints.
			/// </summary>
			public const double CapSize = 0.1;
		
			public const string CapColor = "black";
			public const string Color = "black";
			public const bool UseTheme = true;
			public const int Shape = 1;
			public const int Size = 10;
		}

	}
}
