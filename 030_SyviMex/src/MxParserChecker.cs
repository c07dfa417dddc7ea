/*
 * Compiles an mXparser expression in variable x and evaluates it as a yes/no test on a value.
 * CreateReturnError must run first, because CalculateValue uses the expression it stores.
 */
using mXparser = org.mariuszgromada.math.mxparser;

namespace SyviMex
{
    class MxParserChecker
    {
        mXparser.Expression Exp;
        private mXparser.Argument X     = new mXparser.Argument("x", 1.0);
        public string       CurrentExpression => Exp?.getExpressionString();

        public string CreateReturnError(string expression)
        {
            Exp = new mXparser.Expression(expression , X);
            Exp.checkSyntax();
            string rtn = Exp.getErrorMessage();
            
            // A successful syntax check reports "[expression] no errors.", mapped here to an empty
            // string; any other message is returned.
            if (rtn.Contains("[" + expression + "] no errors.\n"))
                return "";
            else
                return rtn;
        }

        public bool CalculateValue(double x)
        {
            X.setArgumentValue(x);
            // Any non-zero result counts as true, so "x>5" at x=7 gives 1 and returns true; NaN
            // also compares unequal to 0.
            return Exp.calculate() != 0;
        }
    }
}
