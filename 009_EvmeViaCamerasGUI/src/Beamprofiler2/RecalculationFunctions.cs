using System;

namespace EvmeVia.Cameras.GUI.Beamprofiler2
{
    /// <summary>
    /// Leaves intensities as they are
    /// </summary>
    public class NoneRacalculationFunction : RecalculationFunctionBase
    {
        public override byte Calculate(byte x)
        {
            return x;
        }
    }

    /// <summary>
    /// Logarithm of 1 + x scaled so that 0 stays 0 and 255 stays 255; dim pixels are lifted most,
    /// e.g. 15 becomes 128
    /// </summary>
    public class PseudologarithmRacalculationFunction : RecalculationFunctionBase
    {
        public override byte Calculate(byte x)
        {
            return (byte)Math.Round(255 * Math.Log(1 + x) / Math.Log(256));
        }
    }

    /// <summary>
    /// Intensity relative to 255 raised to <see cref="Order"/> and scaled back, so 0 and 255 stay put;
    /// with order 2, 128 becomes 64
    /// </summary>
    public class PowerRecalculationFunction : RecalculationFunctionBase
    {
        private double order = 2;

        /// <summary>
        /// Exponent of the function
        /// </summary>
        public double Order
        {
            get => this.order;
            set
            {
                if (this.order == value)
                    return;

                this.order = value;
                OnPropertyChanged(nameof(Order));
            }
        }

        public override byte Calculate(byte x)
        {
            return (byte)Math.Round(255 * Math.Pow(x / 255.0, Order));
        }
    }
}
