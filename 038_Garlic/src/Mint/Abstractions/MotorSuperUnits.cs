/*
 * Maps a motor position in units to super units through a parsed expression, and back.
 * CalculatePositionInSuperUnits checks ValidUnitsRange and then asks a lazily built parser for the
 * value. CalculatePositionInUnits inverts that numerically: it samples the overlap of
 * ValidUnitsRange with a given range and bisects the first sign change it finds. The parser and
 * its error text are cached in fields and dropped whenever Expression or ParserType changes, so
 * the next calculation rebuilds and revalidates them. Every property setter raises PropertyChanged
 * only on a real change.
 */
using Mint.Abstractions.Generic;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Abstractions
{
    /// <summary>
    /// A motor's third scale: the super units are Expression evaluated on the position in units,
    /// defined only inside ValidUnitsRange.
    /// </summary>
    [DataContract]
    public class MotorSuperUnits : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of equal intervals the inverse search splits the overlap into.
        /// </summary>
        private const int InverseSearchSamples = 1000;
        /// <summary>
        /// Upper bound on halvings in Bisect; the loop stops earlier once the midpoint can no
        /// longer differ from an end in double precision.
        /// </summary>
        private const int InverseBisectionSteps = 100;

        private string expression = "";
        private MotorSuperUnitsParserEnum parserType = MotorSuperUnitsParserEnum.mXParser;
        private string unitName = "";
        private DoubleRange validUnitsRange = new DoubleRange(-1e100, 1e100);
        /// <summary>
        /// Built on first use by GetParser; null means not built yet, or discarded after Expression
        /// or ParserType changed.
        /// </summary>
        private ISuperUnitsParser parser;
        /// <summary>
        /// Result of CreateReturnError for the cached parser; a non-empty value makes GetParser
        /// report no parser, so calculations give NaN.
        /// </summary>
        private string expressionError;

        [DataMember]
        public string Expression
        {
            get { return expression; }
            set
            {
                if (string.Equals(expression, value, StringComparison.Ordinal))
                    return;
                expression = value;
                // Dropping the parser makes GetParser reparse the new text and refresh
                // expressionError on the next calculation.
                parser = null;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public MotorSuperUnitsParserEnum ParserType
        {
            get { return parserType; }
            set
            {
                if (parserType == value)
                    return;
                parserType = value;
                // Same reset as for Expression, so the next calculation builds a parser of the new
                // type; an unsupported type throws only then, from CreateParser.
                parser = null;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public string UnitName
        {
            get { return unitName; }
            set
            {
                if (string.Equals(unitName, value, StringComparison.Ordinal))
                    return;
                unitName = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public DoubleRange ValidUnitsRange
        {
            get { return validUnitsRange; }
            set
            {
                // Compared by reference, so a different instance with the same bounds still
                // replaces the field and notifies. The cached parser is kept, because the range is
                // checked outside it.
                if (ReferenceEquals(validUnitsRange, value))
                    return;
                validUnitsRange = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Copies the parameters of source into this instance. The range keeps its identity, so
        /// handlers attached to ValidUnitsRange stay attached.
        /// </summary>
        public void TransferParameters(MotorSuperUnits source)
        {
            // A null source leaves this instance unchanged.
            if (source == null)
                return;
            Expression = source.Expression;
            ParserType = source.ParserType;
            UnitName = source.UnitName;
            // Writing From and To in place raises no PropertyChanged from this class for
            // ValidUnitsRange; only replacing the instance does.
            ValidUnitsRange.From = source.ValidUnitsRange.From;
            ValidUnitsRange.To = source.ValidUnitsRange.To;
        }

        /// <summary>
        /// NaN outside ValidUnitsRange or when the expression is not valid.
        /// </summary>
        public double CalculatePositionInSuperUnits(double positionInUnits)
        {
            // The range check comes first, so the expression is never parsed for positions outside
            // the range.
            if (!ValidUnitsRange.IsValueInRange(positionInUnits))
                return double.NaN;
            var currentParser = GetParser();
            if (currentParser == null)
                return double.NaN;
            return currentParser.CalculateValue(positionInUnits);
        }

        /// <summary>
        /// Solves Expression(x) = positionInSuperUnits for x inside ValidUnitsRange and
        /// unitsRange. The overlap is sampled and the first sign change is refined by bisection,
        /// so the lowest solution is returned; NaN when there is none.
        /// </summary>
        public double CalculatePositionInUnits(double positionInSuperUnits, DoubleRange unitsRange)
        {
            var range = ValidUnitsRange.FindIntersection(unitsRange);
            if (double.IsNaN(positionInSuperUnits) || range.IsEmpty || range.IsInfinite)
                return double.NaN;
            // Zero where the super units match the target. NaN wherever
            // CalculatePositionInSuperUnits is NaN, so invalid or out-of-range points never count
            // as a sign change.
            Func<double, double> difference = x => CalculatePositionInSuperUnits(x) - positionInSuperUnits;
            var previousX = range.From;
            var previousY = difference(previousX);
            if (previousY == 0)
                return previousX;
            // Example: if the overlap runs from 0 to 10 and Diff is 10, samples fall every 0.01.
            var step = range.Diff / InverseSearchSamples;
            for (int i = 1; i <= InverseSearchSamples; i++)
            {
                // The last sample is taken at To itself, so rounding in From plus step times i
                // cannot miss the upper end.
                var x = i == InverseSearchSamples ? range.To : range.From + step * i;
                var y = difference(x);
                if (y == 0)
                    return x;
                // Both values are checked for NaN first, since Math.Sign throws
                // ArithmeticException on NaN. Example: Expression x*x over -2 to 2 with target 1
                // gives 3 at -2 and a sign change near -1, so about -1 is returned, not 1.
                if (!double.IsNaN(previousY) && !double.IsNaN(y) && Math.Sign(previousY) != Math.Sign(y))
                    return Bisect(difference, previousX, x, previousY);
                // A NaN sample is carried forward too, so the next pair is skipped; a crossing is
                // searched only between two defined samples.
                previousX = x;
                previousY = y;
            }
            return double.NaN;
        }

        /// <summary>
        /// Expects difference(low) to equal lowValue and a sign change between low and high. Each
        /// step keeps that by moving low when the midpoint shares lowValue's sign and high
        /// otherwise, so the crossing stays inside low..high.
        /// </summary>
        private static double Bisect(Func<double, double> difference, double low, double high, double lowValue)
        {
            for (int i = 0; i < InverseBisectionSteps; i++)
            {
                var middle = (low + high) / 2;
                // The midpoint has collapsed onto an end, so double precision cannot narrow the
                // interval further.
                if (middle == low || middle == high)
                    break;
                var middleValue = difference(middle);
                if (middleValue == 0)
                    return middle;
                if (Math.Sign(middleValue) == Math.Sign(lowValue))
                {
                    low = middle;
                    lowValue = middleValue;
                }
                else
                {
                    high = middle;
                }
            }
            return (low + high) / 2;
        }

        private ISuperUnitsParser GetParser()
        {
            if (parser == null)
            {
                // If CreateParser throws, parser stays null and the next call tries again.
                parser = CreateParser(ParserType);
                expressionError = parser.CreateReturnError(Expression);
            }
            // A parser with a non-empty error stays cached but is hidden, so calculations return
            // NaN until Expression or ParserType changes.
            return string.IsNullOrEmpty(expressionError) ? parser : null;
        }

        private static ISuperUnitsParser CreateParser(MotorSuperUnitsParserEnum type)
        {
            // Only mXParser is mapped; any other enum value is rejected.
            switch (type)
            {
                case MotorSuperUnitsParserEnum.mXParser:
                    return new MxParserSuperUnitsParser();
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown super units parser.");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
