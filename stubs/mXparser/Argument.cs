// Stand-in for mXparser's org.mariuszgromada.math.mxparser.Argument (mXparser is not served):
// a named value that an Expression reads when it is calculated.
namespace org.mariuszgromada.math.mxparser
{
    public class Argument
    {
        public Argument(string argumentName, double argumentValue)
        {
            ArgumentName = argumentName;
            ArgumentValue = argumentValue;
        }

        internal string ArgumentName { get; }
        internal double ArgumentValue { get; private set; }

        public void setArgumentValue(double argumentValue)
        {
            ArgumentValue = argumentValue;
        }
    }
}
