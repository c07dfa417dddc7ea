using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utils
{
    /// <summary>
    /// A text box that takes numbers only, in the current culture's format. Up and Down add or
    /// subtract Step; stepped values and the value left on losing focus are kept within
    /// MinValue and MaxValue. Text set from code or bindings is not filtered.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        public bool AllowNoDecimalSeparator { get; set; }
        public bool AllowNoExponential { get; set; }

        public double Step { get; set; } = 1;
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;

        public NumericTextBox()
        {
            DataObject.AddPastingHandler(this, OnPaste);
        }

        /// <summary>
        /// Whether the text is a number, or the start of one, that this box accepts: an optional
        /// sign, digits, a decimal separator and an exponent, each of the last two only when
        /// allowed. An exponent needs a digit before it.
        /// </summary>
        private bool IsAcceptedText(string text)
        {
            var separator = Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            var fraction = AllowNoDecimalSeparator ? "" : "(" + separator + @"\d*)?";
            var pattern = @"^[+-]?(\d*" + fraction;
            if (!AllowNoExponential)
            {
                var fractionFirst = AllowNoDecimalSeparator ? "" : "|" + separator + @"\d+";
                pattern += @"|(\d+" + fraction + fractionFirst + @")[eE][+-]?\d*";
            }
            pattern += ")$";
            return Regex.IsMatch(text, pattern);
        }

        private string TextWithInput(string input)
        {
            return Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!IsAcceptedText(TextWithInput(e.Text)))
            {
                e.Handled = true;
            }
            base.OnPreviewTextInput(e);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            var pasted = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            if (pasted == null || !IsAcceptedText(TextWithInput(pasted)))
            {
                e.CancelCommand();
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // Space is no text input in WPF, so it has to be refused here.
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                double value;
                if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                {
                    value += e.Key == Key.Up ? Step : -Step;
                    Text = Clamp(value).ToString(CultureInfo.CurrentCulture);
                    CaretIndex = Text.Length;
                }
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            double value;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && Clamp(value) != value)
            {
                Text = Clamp(value).ToString(CultureInfo.CurrentCulture);
            }
            base.OnPreviewLostKeyboardFocus(e);
        }

        private double Clamp(double value)
        {
            if (value < MinValue)
            {
                return MinValue;
            }
            if (value > MaxValue)
            {
                return MaxValue;
            }
            return value;
        }
    }
}
