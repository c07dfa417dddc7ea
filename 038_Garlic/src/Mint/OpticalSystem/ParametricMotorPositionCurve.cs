using System;
using System.Runtime.Serialization;
using MxArgument = org.mariuszgromada.math.mxparser.Argument;
using MxExpression = org.mariuszgromada.math.mxparser.Expression;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// A motor curve whose points give a parameter: the motor position is Expression evaluated
    /// with x = the curve's output (offset included) and wl = the wavelength. A blank Expression
    /// gives x itself.
    /// </summary>
    [DataContract]
    public class ParametricMotorPositionCurve : MotorPositionCurve
    {
        [DataMember]
        public string Expression
        {
            get => _expression;
            set
            {
                if (string.Equals(_expression, value, StringComparison.Ordinal))
                {
                    return;
                }
                _expression = value;
                OnPropertyChanged(nameof(Expression));
            }
        }
        private string _expression = "";

        public override double CalculateOutputWithOffset(double wavelength)
        {
            double parameter = base.CalculateOutputWithOffset(wavelength);
            if (double.IsNaN(parameter) || string.IsNullOrWhiteSpace(Expression))
            {
                return parameter;
            }
            var expression = new MxExpression(Expression, new MxArgument("x", parameter), new MxArgument("wl", wavelength));
            return expression.calculate();
        }
    }
}
