using org.mariuszgromada.math.mxparser;

namespace Mint.Abstractions
{
    /// <summary>
    /// Evaluates an mXparser expression of the single argument x, the motor position in units.
    /// </summary>
    public class MxParserSuperUnitsParser : ISuperUnitsParser
    {
        private readonly Argument x = new Argument("x", 0.0);
        private Expression expression;

        public string CurrentExpression => expression?.getExpressionString();

        /// <summary>
        /// Replaces the current expression. Returns an empty string when its syntax is valid,
        /// otherwise mXparser's error text.
        /// </summary>
        public string CreateReturnError(string expression)
        {
            this.expression = new Expression(expression, x);
            if (this.expression.checkSyntax())
                return "";
            return this.expression.getErrorMessage();
        }

        /// <summary>
        /// NaN when no expression was set or the expression is not valid.
        /// </summary>
        public double CalculateValue(double positionInUnits)
        {
            if (expression == null)
                return double.NaN;
            x.setArgumentValue(positionInUnits);
            return expression.calculate();
        }
    }
}
