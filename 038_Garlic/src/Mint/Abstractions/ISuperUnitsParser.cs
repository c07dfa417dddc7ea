/*
 * Contract that turns a position in units into a value, and exposes the current expression and
 * error text.
 */
namespace Mint.Abstractions
{
    public interface ISuperUnitsParser
    {
        double CalculateValue(double positionInUnits);
        string CreateReturnError(string expression);
        string CurrentExpression { get; }
    }

}
