/*
 * Parser choices for super units; mXParser is the only member, with value 0.
 */
namespace Mint.Abstractions
{
    public enum MotorSuperUnitsParserEnum
    {
        mXParser
    }
}
