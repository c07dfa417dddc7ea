// Stand-in for SciChart's SciChart.Charting.Numerics.CoordinateCalculators (SciChart is not served):
// the conversion between an axis' data values and pixel coordinates.
namespace SciChart.Charting.Numerics.CoordinateCalculators
{
    public interface ICoordinateCalculator<T>
    {
        double GetCoordinate(T dataValue);
        T GetDataValue(double pixelCoordinate);
    }

    /// <summary>
    /// Min..Max onto 0..length pixels, or, flipped, Max at pixel 0 (a Y axis, whose pixels grow
    /// downwards). An empty range or length maps every value to pixel 0 and every pixel to Min.
    /// </summary>
    public class LinearCoordinateCalculator : ICoordinateCalculator<double>
    {
        private readonly double _min;
        private readonly double _max;
        private readonly double _length;
        private readonly bool _flipped;

        public LinearCoordinateCalculator(double min, double max, double length, bool flipped)
        {
            _min = min;
            _max = max;
            _length = length;
            _flipped = flipped;
        }

        public double GetCoordinate(double dataValue)
        {
            if (_max == _min || _length <= 0)
                return 0;
            var fraction = (dataValue - _min) / (_max - _min);
            return (_flipped ? 1 - fraction : fraction) * _length;
        }

        public double GetDataValue(double pixelCoordinate)
        {
            if (_max == _min || _length <= 0)
                return _min;
            var fraction = pixelCoordinate / _length;
            return _min + (_flipped ? 1 - fraction : fraction) * (_max - _min);
        }
    }
}
