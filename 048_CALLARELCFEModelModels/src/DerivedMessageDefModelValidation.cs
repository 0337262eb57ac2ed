/*
 * Checks an equation by generating C# source and compiling it in memory. The generated class holds
 * uppercase math helpers and a method that takes one double per calculation parameter and returns
 * the equation. IsEquationValid builds the lines, WriteLine indents them, AddMathFunctions appends
 * the helpers, GetCodeAsString joins them, and AssemblyErrorsAny compiles them. An equation is
 * accepted only when it forms a compilable expression over the parameter names, helpers and
 * constants that converts to double.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.IO;
using Microsoft.CSharp;

namespace CALLAREL.CFEModel.Models
{
    public class DerivedMessageDefModelValidation
    {
        /// <summary>
        /// Verifies whether the dataFields can provide enough parameters to solve the equation
        /// </summary>
        public bool IsEquationValid(string name, List<CalculationParameterModel> dataFields, string equation)
        {
            // The namespace and class names are fixed, so the generated type is always
            // DrameLio.ValidateEquation. The lines are joined into one string only at the end.
            var code = new List<string>();

            code.Add("using System;");
            code.Add("");
            code.Add("namespace DrameLio");
            code.Add("{");
            code.Add(WriteLine("public class ValidateEquation", 2 ));
            code.Add(WriteLine("{", 2 ));

            // Add the SAMOS math library functions
            code = AddMathFunctions(code);

            // The helpers are added before the method, so the equation can call ABS, SQRT and the
            // rest, or use PI, E, TRUE and FALSE, without a class prefix. For example, parameters
            // a and b give "public double TestValidation(double a, double b) {".
            var methodDefinition = "public double TestValidation(";

            // Add the Data Field names as the parameters
            for (int i = 0; i < dataFields.Count; i++)
            {
                var np = dataFields[i];
                // ParameterName is inserted unchanged. A name that is not a valid C# identifier,
                // or one that repeats another parameter, makes compilation fail, and the equation
                // is then reported invalid. With an empty list the method has no parameters, so
                // only constant expressions compile.
                methodDefinition += "double " + np.ParameterName;

                // The separator is skipped after the last parameter so that no trailing comma is
                // produced.
                if (i < dataFields.Count - 1)
                    methodDefinition += ", ";
            }

            methodDefinition += ") {";

            code.Add(WriteLine(methodDefinition, 3 ));
            code.Add(WriteLine(string.Empty, 0 ));

            // The equation is spliced in as raw source text and must be a single expression
            // convertible to double; statement and block delimiters are not accepted.
            if (equation != null && equation.IndexOfAny(new[] { ';', '{', '}' }) >= 0)
                return false;
            // The equation becomes the return expression. For example, "a * 2 + SQRT(b)" yields
            // "return a * 2 + SQRT(b);". A null or empty equation yields "return ;", which does
            // not compile in a double method, so the result is false.
            code.Add(WriteLine("return " + equation + ";", 4 ));
            code.Add(WriteLine(string.Empty, 0 ));
            // These three closing lines balance the method, class and namespace braces opened
            // above.
            code.Add(WriteLine("}", 2 ));
            code.Add(WriteLine("}", 1 ));
            code.Add("}");
            // Only the compile outcome is used. The generated method is never invoked, so the
            // equation is not evaluated with any values.
            var result = AssemblyErrorsAny(GetCodeAsString(code));
            return result;
        }

        // Indent is the number of indentations to make the line.  The code will start at 1
        private string WriteLine(string code, int indent = 0)
        {
            // Each indent level adds three spaces, so indent 3 prefixes nine spaces. Indentation
            // only shapes the generated text and has no effect on whether it compiles.
            string indentString = string.Empty;

            for (int i = 0; i < indent; i++)
                indentString += "   ";

            indentString += code;
            return indentString;
        }

        /// <summary>
        /// Appends the helper members to the list it receives and returns that same list. Each
        /// helper wraps System.Math or combines Math calls. The names are uppercase, and because C#
        /// is case-sensitive, equations must use that exact spelling.
        /// </summary>
        private List<string> AddMathFunctions(List<string> code)
        {
            code.Add(WriteLine("public static double ABS(double value) { return Math.Abs(value); }", 3));
            code.Add(WriteLine("public static double ACOS(double value) { return Math.Acos(value); }", 3));
            code.Add(WriteLine("public static double ACOSH(double value) { return Math.Log(value + Math.Sqrt(value * value - 1)); }", 3));
            code.Add(WriteLine("public static double ACOT(double value) { return 2 * Math.Atan(1) - Math.Atan(value); }", 3));
            code.Add(WriteLine("public static double ACSC(double value) { return Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3));
            code.Add(WriteLine("public static double ACOTH(double value) { return Math.Log((value + 1) / (value - 1)) / 2; }", 3));
            code.Add(WriteLine("public static double ASEC(double value) { return 2 * Math.Atan(1) - Math.Atan(Math.Sign(value) / Math.Sqrt(value * value - 1)); }", 3));
            code.Add(WriteLine("public static double ACSCH(double value) { return Math.Log((Math.Sign(value) * Math.Sqrt(value * value + 1) + 1) / value); }", 3));
            code.Add(WriteLine("public static double ASECH(double value) { return Math.Log((Math.Sqrt(-value * value + 1) + 1) / value); }", 3));
            code.Add(WriteLine("public static double ASIN(double value) { return Math.Asin(value); }", 3));
            code.Add(WriteLine("public static double ASINH(double value) { return Math.Log(value + Math.Sqrt(value * value + 1)); }", 3));
            code.Add(WriteLine("public static double ATAN(double value) { return Math.Atan(value); }", 3));
            code.Add(WriteLine("public static double ATAN2(double y, double x) { return Math.Atan2(y, x); }", 3));
            code.Add(WriteLine("public static double ATANH(double value) { return Math.Log((1 + value) / (1 - value)) / 2; }", 3));
            code.Add(WriteLine("public static double CEILING(double value) { return Math.Ceiling(value); }", 3));
            code.Add(WriteLine("public static double COS(double value) { return Math.Cos(value); }", 3));
            code.Add(WriteLine("public static double COSH(double value) { return Math.Cosh(value); }", 3));
            code.Add(WriteLine("public static double COT(double value) { return 1 / Math.Tan(value); }", 3));
            code.Add(WriteLine("public static double COTH(double value) { return (Math.Exp(value) + Math.Exp(-value)) / (Math.Exp(value) - Math.Exp(-value)); }", 3));
            code.Add(WriteLine("public static double CSC(double value) { return 1 / Math.Sin(value); }", 3));
            code.Add(WriteLine("public static double CSCH(double value) { return 2 / (Math.Exp(value) - Math.Exp(-value)); }", 3));
            code.Add(WriteLine("public static double E = Math.E;", 3));
            code.Add(WriteLine("public static bool TRUE = true;", 3));
            code.Add(WriteLine("public static bool FALSE = false;", 3));
            code.Add(WriteLine("public static double EXP(double value) { return Math.Exp(value); }", 3));
            code.Add(WriteLine("public static double FLOOR(double value) { return Math.Floor(value); }", 3));
            code.Add(WriteLine("public static double LOG(double value) { return Math.Log(value); }", 3));
            code.Add(WriteLine("public static double LOG10(double value) { return Math.Log10(value); }", 3));
            code.Add(WriteLine("public static double MAX(double val1, double val2) { return Math.Max(val1, val2); }", 3));
            code.Add(WriteLine("public static double MIN(double val1, double val2) { return Math.Min(val1, val2); }", 3));
            code.Add(WriteLine("public static double PI =  Math.PI;", 3));
            code.Add(WriteLine("public static double POW(double x, double y) { return Math.Pow(x, y); }", 3));
            code.Add(WriteLine("public static double ROUND(double value) { return Math.Round(value); }", 3));
            code.Add(WriteLine("public static double SEC(double value) { return 1 / Math.Cos(value); }", 3));
            code.Add(WriteLine("public static double SECH(double value) { return 2 / (Math.Exp(value) + Math.Exp(-value)); }", 3));
            code.Add(WriteLine("public static double SIGN(double value) { return Math.Sign(value); }", 3));
            code.Add(WriteLine("public static double SIN(double value) { return Math.Sin(value); }", 3));
            code.Add(WriteLine("public static double SQRT(double value) { return Math.Sqrt(value); }", 3));
            code.Add(WriteLine("public static double TAN(double value) { return Math.Tan(value); }", 3));
            code.Add(WriteLine("public static double TANH(double value) { return Math.Tanh(value); }", 3));
            code.Add(WriteLine("public static double TRUNCATE(double value) { return Math.Truncate(value); }", 3));
            return code;
        }

        /// <summary>
        /// Converts the C# code lines to a string
        /// </summary>
        string GetCodeAsString(List<String> code)
        {
            // Insert a carriage return after each line of code
            var carriageReturn = '\r'.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Every line, including the last, is followed by a single carriage return, which the
            // C# compiler accepts as a line break.
            var result = code.Aggregate(string.Empty, (current, line) => current + line + carriageReturn);

            return result;
        }

        /// <summary>
        /// Returns true if the code compiles without errors
        /// </summary>
        public static bool AssemblyErrorsAny(string code)
        {
            // Uses the CodeDOM C# compiler and produces no executable file. The method returns
            // true when there are no compile errors and false otherwise.
            var provider = new CSharpCodeProvider();
            var parms = new CompilerParameters
            {
                GenerateExecutable = false,
                GenerateInMemory = true,
            };

            // The executing assembly is referenced by its file location, alongside System.dll, so
            // the generated code compiles against those references.
            var currentAssemblyFullName = Assembly.GetExecutingAssembly().Location;
            var currentAssemblyPath = Path.GetDirectoryName(currentAssemblyFullName);

            // Add a reference to the current DLL and a basic ref to the system dll
            parms.ReferencedAssemblies.Add(currentAssemblyFullName);
            parms.ReferencedAssemblies.Add("System.dll");

            var results = provider.CompileAssemblyFromSource(parms, code);

            // HasErrors ignores warnings, so code that compiles with only warnings still counts as
            // valid.
            if (results.Errors.HasErrors)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes each entry of the unjoined line list as its own line in the file, creating the
        /// target directory first when it does not exist.
        /// </summary>
        public void PrintSourceCode(string filename, List<string> code)
        {
            // Make sure the path exists
            if (!Directory.Exists(Path.GetDirectoryName(filename)))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));

            File.WriteAllLines(filename, code);
        }
    }
}
