// Stand-in for mXparser's org.mariuszgromada.math.mxparser.Expression (mXparser is not served):
// a small recursive-descent evaluator over numbers, the given arguments, + - * / ^, comparisons
// (< <= > >= = <> ~= !=), logical & and |, parentheses and a few common functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace org.mariuszgromada.math.mxparser
{
    /// <summary>
    /// Each expression is parsed once into a tree of closures. checkSyntax descends from ParseOr to
    /// ParsePrimary, one method per precedence level, and each level wraps the Func&lt;double&gt;
    /// of the level below; the finished tree is kept in compiled. calculate reuses that tree and
    /// reads argument values only when it runs. Any parse error is a FormatException carrying the
    /// position, which checkSyntax turns into the error message, and calculate then returns NaN.
    /// </summary>
    public class Expression
    {
        private readonly string expressionString;
        private readonly List<Argument> arguments;
        private Func<double> compiled;
        private string errorMessage = "";
        private int pos;

        public Expression(string expressionString, params Argument[] arguments)
        {
            this.expressionString = expressionString ?? "";
            this.arguments = arguments.ToList();
        }

        public string getExpressionString() => expressionString;

        public string getErrorMessage() => errorMessage;

        public bool checkSyntax()
        {
            try
            {
                pos = 0;
                Func<double> result = ParseOr();
                SkipSpaces();
                if (pos < expressionString.Length)
                    throw Error("unexpected '" + expressionString[pos] + "'");
                compiled = result;
                errorMessage = "[" + expressionString + "] no errors.\n";
                return true;
            }
            catch (FormatException e)
            {
                compiled = null;
                errorMessage = "[" + expressionString + "] " + e.Message + "\n";
                return false;
            }
        }

        public double calculate()
        {
            if (compiled == null && !checkSyntax())
                return double.NaN;
            return compiled();
        }

        private FormatException Error(string text) => new FormatException(text + " at position " + pos + ".");

        private void SkipSpaces()
        {
            while (pos < expressionString.Length && char.IsWhiteSpace(expressionString[pos]))
                pos++;
        }

        private bool Accept(string token)
        {
            SkipSpaces();
            if (string.CompareOrdinal(expressionString, pos, token, 0, token.Length) != 0)
                return false;
            pos += token.Length;
            return true;
        }

        private static double Truth(bool value) => value ? 1.0 : 0.0;

        private Func<double> ParseOr()
        {
            Func<double> left = ParseAnd();
            while (Accept("||") || Accept("|"))
            {
                Func<double> l = left, r = ParseAnd();
                left = () => Truth(l() != 0 | r() != 0);
            }
            return left;
        }

        private Func<double> ParseAnd()
        {
            Func<double> left = ParseComparison();
            while (Accept("&&") || Accept("&"))
            {
                Func<double> l = left, r = ParseComparison();
                left = () => Truth(l() != 0 & r() != 0);
            }
            return left;
        }

        private Func<double> ParseComparison()
        {
            Func<double> left = ParseSum();
            while (true)
            {
                Func<double> l = left;
                if (Accept("<=")) { Func<double> r = ParseSum(); left = () => Truth(l() <= r()); }
                else if (Accept(">=")) { Func<double> r = ParseSum(); left = () => Truth(l() >= r()); }
                else if (Accept("<>") || Accept("~=") || Accept("!=")) { Func<double> r = ParseSum(); left = () => Truth(l() != r()); }
                else if (Accept("<")) { Func<double> r = ParseSum(); left = () => Truth(l() < r()); }
                else if (Accept(">")) { Func<double> r = ParseSum(); left = () => Truth(l() > r()); }
                else if (Accept("=")) { Func<double> r = ParseSum(); left = () => Truth(l() == r()); }
                else return left;
            }
        }

        private Func<double> ParseSum()
        {
            Func<double> left = ParseProduct();
            while (true)
            {
                Func<double> l = left;
                if (Accept("+")) { Func<double> r = ParseProduct(); left = () => l() + r(); }
                else if (Accept("-")) { Func<double> r = ParseProduct(); left = () => l() - r(); }
                else return left;
            }
        }

        private Func<double> ParseProduct()
        {
            Func<double> left = ParseUnary();
            while (true)
            {
                Func<double> l = left;
                if (Accept("*")) { Func<double> r = ParseUnary(); left = () => l() * r(); }
                else if (Accept("/")) { Func<double> r = ParseUnary(); left = () => l() / r(); }
                else return left;
            }
        }

        private Func<double> ParseUnary()
        {
            if (Accept("-"))
            {
                Func<double> operand = ParseUnary();
                return () => -operand();
            }
            if (Accept("+"))
                return ParseUnary();
            Func<double> power = ParsePrimary();
            if (Accept("^"))
            {
                Func<double> exponent = ParseUnary();
                return () => Math.Pow(power(), exponent());
            }
            return power;
        }

        private Func<double> ParsePrimary()
        {
            SkipSpaces();
            if (Accept("("))
            {
                Func<double> inner = ParseOr();
                if (!Accept(")"))
                    throw Error("missing ')'");
                return inner;
            }
            int start = pos;
            if (pos < expressionString.Length && (char.IsDigit(expressionString[pos]) || expressionString[pos] == '.'))
            {
                while (pos < expressionString.Length && (char.IsDigit(expressionString[pos]) || expressionString[pos] == '.'))
                    pos++;
                if (pos < expressionString.Length && (expressionString[pos] == 'e' || expressionString[pos] == 'E'))
                {
                    int mark = pos++;
                    if (pos < expressionString.Length && (expressionString[pos] == '+' || expressionString[pos] == '-'))
                        pos++;
                    if (pos < expressionString.Length && char.IsDigit(expressionString[pos]))
                        while (pos < expressionString.Length && char.IsDigit(expressionString[pos]))
                            pos++;
                    else
                        pos = mark;
                }
                if (!double.TryParse(expressionString.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    throw Error("invalid number '" + expressionString.Substring(start, pos - start) + "'");
                return () => number;
            }
            while (pos < expressionString.Length && (char.IsLetterOrDigit(expressionString[pos]) || expressionString[pos] == '_'))
                pos++;
            if (pos == start)
                throw Error(pos < expressionString.Length ? "unexpected '" + expressionString[pos] + "'" : "unexpected end of expression");
            string name = expressionString.Substring(start, pos - start);
            if (Accept("("))
            {
                var args = new List<Func<double>>();
                if (!Accept(")"))
                {
                    do args.Add(ParseOr()); while (Accept(","));
                    if (!Accept(")"))
                        throw Error("missing ')' after arguments of '" + name + "'");
                }
                return Function(name, args.ToArray());
            }
            Argument argument = arguments.FirstOrDefault(a => a.ArgumentName == name);
            if (argument != null)
                return () => argument.ArgumentValue;
            if (name == "pi")
                return () => Math.PI;
            if (name == "e")
                return () => Math.E;
            throw Error("unknown token '" + name + "'");
        }

        private Func<double> Function(string name, Func<double>[] args)
        {
            Func<double, double> unary = null;
            switch (name)
            {
                case "abs": unary = Math.Abs; break;
                case "sqrt": unary = Math.Sqrt; break;
                case "sin": unary = Math.Sin; break;
                case "cos": unary = Math.Cos; break;
                case "tan": unary = Math.Tan; break;
                case "exp": unary = Math.Exp; break;
                case "ln": unary = Math.Log; break;
                case "log10": unary = Math.Log10; break;
                case "min":
                case "max":
                    if (args.Length == 0)
                        throw Error("'" + name + "' needs at least one argument");
                    return name == "min" ? (Func<double>)(() => args.Min(a => a())) : () => args.Max(a => a());
                // Any other function name fails the syntax check in this stub, whereas mXparser
                // also knows functions such as floor and ceil.
                default:
                    throw Error("unknown function '" + name + "'");
            }
            if (args.Length != 1)
                throw Error("'" + name + "' needs one argument");
            Func<double> arg = args[0];
            return () => unary(arg());
        }
    }
}
