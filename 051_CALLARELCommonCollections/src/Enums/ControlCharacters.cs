/*
 * Maps each control character's abbreviation to its code, its full name and its caret form. The
 * enum value is the character code itself, so a cast gives the character:
 * (char)ControlCharacters.CR is '\r'. The names are read through DisplayAttribute and
 * DescriptionAttribute.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace CALLAREL.Common.Enums
{
    /// <summary>
    /// The ASCII control characters 0-31 by their standard abbreviations (the names users type in
    /// prompts and custom messages, e.g. &lt;CR&gt;), with the full name as display name and the
    /// caret notation as description.
    /// </summary>
    public enum ControlCharacters
    {
        /// <summary>
        /// The caret form is '^' followed by the character whose code is 64 above the control code.
        /// NUL 0 gives '@' (64), and US 31 gives '_' (95).
        /// </summary>
        [Display(Name = "Null")] [Description("^@")] NUL = 0,
        [Display(Name = "Start of Heading")] [Description("^A")] SOH = 1,
        [Display(Name = "Start of Text")] [Description("^B")] STX = 2,
        [Display(Name = "End of Text")] [Description("^C")] ETX = 3,
        [Display(Name = "End of Transmission")] [Description("^D")] EOT = 4,
        [Display(Name = "Enquiry")] [Description("^E")] ENQ = 5,
        [Display(Name = "Acknowledge")] [Description("^F")] ACK = 6,
        [Display(Name = "Bell")] [Description("^G")] BEL = 7,
        [Display(Name = "Backspace")] [Description("^H")] BS = 8,
        [Display(Name = "Horizontal Tab")] [Description("^I")] HT = 9,
        /// <summary>
        /// LF 10 and CR 13 are the usual line-ending bytes, so a line end typed as
        /// &lt;CR&gt;&lt;LF&gt; resolves to 13 then 10.
        /// </summary>
        [Display(Name = "Line Feed")] [Description("^J")] LF = 10,
        [Display(Name = "Vertical Tab")] [Description("^K")] VT = 11,
        [Display(Name = "Form Feed")] [Description("^L")] FF = 12,
        [Display(Name = "Carriage Return")] [Description("^M")] CR = 13,
        [Display(Name = "Shift Out")] [Description("^N")] SO = 14,
        [Display(Name = "Shift In")] [Description("^O")] SI = 15,
        [Display(Name = "Data Link Escape")] [Description("^P")] DLE = 16,
        /// <summary>
        /// DC1 and DC3 double as the XON and XOFF bytes of software flow control, as in
        /// FlowControl.XOnXOff.
        /// </summary>
        [Display(Name = "Device Control 1 (XON)")] [Description("^Q")] DC1 = 17,
        [Display(Name = "Device Control 2")] [Description("^R")] DC2 = 18,
        [Display(Name = "Device Control 3 (XOFF)")] [Description("^S")] DC3 = 19,
        [Display(Name = "Device Control 4")] [Description("^T")] DC4 = 20,
        [Display(Name = "Negative Acknowledge")] [Description("^U")] NAK = 21,
        [Display(Name = "Synchronous Idle")] [Description("^V")] SYN = 22,
        [Display(Name = "End of Transmission Block")] [Description("^W")] ETB = 23,
        [Display(Name = "Cancel")] [Description("^X")] CAN = 24,
        [Display(Name = "End of Medium")] [Description("^Y")] EM = 25,
        [Display(Name = "Substitute")] [Description("^Z")] SUB = 26,
        [Display(Name = "Escape")] [Description("^[")] ESC = 27,
        /// <summary>
        /// In C# source "^\\" is the two-character string ^\, since the backslash is escaped. 28 +
        /// 64 = 92 is the code of '\'.
        /// </summary>
        [Display(Name = "File Separator")] [Description("^\\")] FS = 28,
        [Display(Name = "Group Separator")] [Description("^]")] GS = 29,
        [Display(Name = "Record Separator")] [Description("^^")] RS = 30,
        /// <summary>
        /// Only codes 0 to 31 have members, so DEL (127) or any printable code is not defined here
        /// and Enum.IsDefined returns false for it.
        /// </summary>
        [Display(Name = "Unit Separator")] [Description("^_")] US = 31,
    }
}
