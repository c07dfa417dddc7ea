/*
 * Wraps a log-file checker as a bindable value display: the constructor copies label, unit,
 * scaling, digit count, break flag, font size, maximum value age and an mXparser test expression
 * from a settings object, then subscribes to its own PropertyChanged. Each setter returns early
 * when the value is unchanged, so bindings are notified only on real changes. Changes to
 * LastValue, Multiplier or NumberOfSignifacntDigits also announce FormattedValue, which scales the
 * latest value and renders it through doubleToNiceString.
 */
using Utils;

namespace SyviMex
{
    public class LogFileCheckerForIndicator : LogFileChecker, System.ComponentModel.INotifyPropertyChanged
    {
        public string Label
        {
            get => label;
            set
            {
                if (string.Equals(label, value, System.StringComparison.Ordinal))
                    return;
                label = value;
                OnPropertyChanged(nameof(Label));
            }
        }

        public string UnitName
        {
            get => unitName;
            set
            {
                if (string.Equals(unitName, value, System.StringComparison.Ordinal))
                    return;
                unitName = value;
                OnPropertyChanged(nameof(UnitName));
            }
        }

        public double Multiplier
        {
            get => multiplier;
            set
            {
                if (multiplier == value)
                    return;
                multiplier = value;
                // FormattedValue depends on the multiplier, so its change is announced as well.
                OnPropertyChanged(nameof(FormattedValue));
                OnPropertyChanged(nameof(Multiplier));
            }
        }

        public int NumberOfSignifacntDigits
        {
            get => numberOfSignifacntDigits;
            set
            {
                if (numberOfSignifacntDigits == value)
                    return;
                numberOfSignifacntDigits = value;
                // The digit count feeds FormattedValue, so that display text is re-announced too.
                OnPropertyChanged(nameof(FormattedValue));
                OnPropertyChanged(nameof(NumberOfSignifacntDigits));
            }
        }

        public bool InsertBreak
        {
            get => insertBreak;
            set
            {
                if (insertBreak == value)
                    return;
                insertBreak = value;
                OnPropertyChanged(nameof(InsertBreak));
            }
        }

        public double FontSize
        {
            get => fontSize;
            set
            {
                if (fontSize == value)
                    return;
                fontSize = value;
                OnPropertyChanged(nameof(FontSize));
            }
        }

        private string label         = "";
        private string unitName      = "";
        private double multiplier    = 1;
        private int    numberOfSignifacntDigits = 4;
        private bool insertBreak = false;
        private double fontSize = 20;

        public string FormattedValue
        {
            get
            {
                // LastValue is read once so the null check and the scaling use the same value even
                // if a new one arrives in between.
                var use_last_value = LastValue;
                if (!use_last_value.HasValue)
                    return "---";
                return doubleToNiceString.ToNiceString(use_last_value.Value * Multiplier, NumberOfSignifacntDigits,true);
            }
        }

        public LogFileCheckerForIndicator(LogFileCheckerForIndicatorSettings options,
            System.Threading.CancellationToken cancel) : 
            base(options.Device,options.Filename, "", options.PeriodInSeconds, false, cancel)
        {
            MaxValueAge                    = options.MaxValueAge;
            Label                          = options.Label;
            UnitName                       = options.UnitsName;
            Multiplier                     = options.Multiplier;
            NumberOfSignifacntDigits       = options.NumberOfSignificantDigits;
            TrySetDecideIfValueIsGoodWithMxParserExpression(options.Function);
            IgnoreLackOfData = true;
            InsertBreak = options.InsertBreak;
            FontSize                       = options.FontSize;
            // Subscribing last means the property assignments above raise no FormattedValue
            // forwarding through this handler.
            PropertyChanged += LogFileCheckerForIndicator_PropertyChanged;
        }

        private void LogFileCheckerForIndicator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new LastValue changes the displayed text, so FormattedValue is announced for the
            // binding.
            if (e.PropertyName == nameof(LastValue))
                OnPropertyChanged(nameof(FormattedValue));
        }
    }
}
