/*
 * Checks whether a user-entered equation compiles by generating a small C# class around it,
 * compiling that source in memory with CSharpCodeProvider and reporting whether the compiler
 * raised any errors. IsEquationValid assembles the source line by line: fixed usings and a
 * namespace, the upper-case math and severity helpers from AddMathFunctions, then a TestValidation
 * method with one double parameter per data field whose body returns the equation. GetCodeAsString
 * joins the lines and AssemblyErrorsAny compiles them, and the compiled code is never run.
 * PrintSourceCode separately writes a line list to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CS = Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Globalization;

namespace CALLAREL.QAQCModel.Definitions
{
    public class QualityDefinitionValidation
    {
        /// <summary>
        /// Returns true only when the generated source compiles. TestValidation is declared to
        /// return QualitySeverities, so the equation must evaluate to that type, for example a
        /// conditional that picks ERROR, WARNING or NORMAL; a bare arithmetic expression such as "A
        /// + B" yields a double and fails. Trace: fields A and B with "A &gt; B ? ERROR : NORMAL"
        /// produce "public QualitySeverities TestValidation(double A, double B) {" and "return A
        /// &gt; B ? ERROR : NORMAL;", which compiles. Parameter names are inserted verbatim, so
        /// duplicate names or names that are not C# identifiers also make it return false.
        /// </summary>
        public bool IsEquationValid(string name, List<QualityParameter> dataFields, string equation)
        {
            var code = new List<string>();
            code.Add("using System;");
            code.Add("using CALLAREL.QAQCModel.Definitions;");
            code.Add("");
            code.Add("namespace DrameLio");
            code.Add("{");
            code.Add(WriteLine("public class ValidateEquation", 2));
            code.Add(WriteLine("{", 2));
            code = AddMathFunctions(code);
            string declaration = "public QualitySeverities TestValidation(";
            // Builds the comma-separated parameter list. With no data fields the method takes no
            // arguments, giving "TestValidation() {".
            for (int i = 0; i < dataFields.Count; i++)
            {
                var field = dataFields[i];
                declaration += ("double " + field.ParameterName);
                if (i < dataFields.Count - 1)
                    declaration += ", ";
            }
            declaration += ") {";
            code.Add(WriteLine(declaration, 3));
            code.Add(WriteLine(string.Empty, 0));
            // Statement and block delimiters are not accepted in the spliced expression.
            if (equation != null && equation.IndexOfAny(new[] { ';', '{', '}' }) >= 0)
                return false;
            // Any other text is left to the compiler to accept or reject, including a null
            // equation, which becomes "return ;".
            code.Add(WriteLine("return " + equation + ";", 4));
            code.Add(WriteLine(string.Empty, 0));
            code.Add(WriteLine("}", 2));
            code.Add(WriteLine("}", 1));
            code.Add("}");
            bool valid = AssemblyErrorsAny(GetCodeAsString(code));
            return valid;
        }

        /// <summary>
        /// Prefixes three spaces per indent level, so indent 2 gives six spaces before the text and
        /// indent 0 returns the text unchanged. The indentation only shapes the generated source,
        /// not whether it compiles.
        /// </summary>
        private string WriteLine(string code, int indent = 0)
        {
            string spacer = string.Empty;
            for (int i = 0; i < indent; i++)
                spacer += "   ";
            spacer += code;
            return spacer;
        }

        /// <summary>
        /// Appends to the same list it returns the vocabulary an equation may use: static
        /// upper-case wrappers over System.Math, several inverse and hyperbolic functions built
        /// from Log, Atan, Sqrt and Exp identities, the constants E, PI, TRUE and FALSE, and ERROR,
        /// WARNING and NORMAL bound to QualitySeverities values. Because these are static members
        /// of the generated class, the equation can use them unqualified, for example SQRT(A) or
        /// MAX(A, B).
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
            code.Add(WriteLine("public static QualitySeverities ERROR =  QualitySeverities.Error;", 3));
            code.Add(WriteLine("public static QualitySeverities WARNING =  QualitySeverities.Warning;", 3));
            code.Add(WriteLine("public static QualitySeverities NORMAL =  QualitySeverities.Normal;", 3));

            return code;
        }

        /// <summary>
        /// Concatenates the lines and ends each one, the last included, with a carriage return,
        /// which the C# compiler accepts as a line break.
        /// </summary>
        private string GetCodeAsString(List<string> code)
        {
            var cr = ((char)13).ToString(CultureInfo.InvariantCulture);
            return code.Aggregate(string.Empty, (current, line) => current + line + cr);
        }

        /// <summary>
        /// Returns true when compilation produced no errors and false otherwise; warnings do not
        /// change the result. Referencing the executing assembly lets the generated "using
        /// CALLAREL.QAQCModel.Definitions;" and QualitySeverities resolve, alongside System.dll.
        /// Compiler errors come back in the results collection rather than as exceptions.
        /// </summary>
        public static bool AssemblyErrorsAny(string code)
        {
            //  Init CSharp Code Provider
            var cs = new CS.CSharpCodeProvider();

            //  Setup our options
            var options = new CompilerParameters();
            options.GenerateExecutable = false;
            options.GenerateInMemory = true;

            // Get the current assembly's directory
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            var outputDirectory = Path.GetDirectoryName(assemblyLocation);

            options.ReferencedAssemblies.Add(assemblyLocation);
            options.ReferencedAssemblies.Add("System.dll");
            //  Compile our code
            CompilerResults result;

            result = cs.CompileAssemblyFromSource(options, code);


            //  Return True or False if it compiled
            if (result.Errors.HasErrors)
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Creates the target file's directory when it is missing, then writes each list entry as
        /// one line and replaces any existing file.
        /// </summary>
        public void PrintSourceCode(string filename, List<string> code)
        {
            // Check if the target directory exists, if not then create it.
            if (!Directory.Exists(Path.GetDirectoryName(filename)))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));

            // Writes the code an array of lines to a file.
            File.WriteAllLines(filename, code);
        }
    }
}
