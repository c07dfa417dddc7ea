/*
 * Blanks out chosen wavelength bands of a spectrum and saves or restores those band settings as
 * strings. Each nested range turns its wavelength bounds into an inclusive index span over the
 * wavelength array shared with its owner. The owner runs every range over a copy of the spectrum.
 * Settings round-trip as a string collection: the first entry is the overall enabled flag, and
 * each later entry is one tab-separated range.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;

namespace EvmeVia.SpectrumAlgorithms
{
    public class blindSpectrumRange : INotifyPropertyChanged
    {
        public class oneBlindRange : INotifyPropertyChanged
        {
            /// <summary>
            /// Same array reference the owner was built with; indexes are only recomputed when a
            /// bound changes, not when this array's contents change.
            /// </summary>
            double[] wavelengths;

            double _minWavelength;
            public double minWavelength
            {
                get { return _minWavelength; }
                set
                {
                    if (_minWavelength == value) return;
                    _minWavelength = value;
                    RaisePropertyChanged(new PropertyChangedEventArgs(nameof(minWavelength)));
                    recalculateIndexes();
                }
            }
            double _maxWavelength;
            public double maxWavelength
            {
                get { return _maxWavelength; }
                set
                {
                    if (_maxWavelength == value) return;
                    _maxWavelength = value;
                    RaisePropertyChanged(new PropertyChangedEventArgs(nameof(maxWavelength)));
                    recalculateIndexes();
                }
            }
            /// <summary>
            /// Inclusive index span cleared by applyBlindRange, derived by recalculateIndexes.
            /// </summary>
            int minIndex;
            int maxIndex;

            bool _isEnabled;
            public bool isEnabled
            {
                get { return _isEnabled; }
                set
                {
                    if (_isEnabled == value) return;
                    _isEnabled = value;
                    RaisePropertyChanged(new PropertyChangedEventArgs(nameof(isEnabled)));
                }
            }

            /// <summary>
            /// Chooses NaN over 0 for cleared points; the constructor sets it to false, so cleared
            /// points become 0.
            /// </summary>
            bool removeElements;

            #region Automatic code
            public event PropertyChangedEventHandler PropertyChanged;

            protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, eventArgs);
            }
            #endregion

            /// <summary>
            /// Writes into the given array in place for indexes minIndex through maxIndex, both
            /// included.
            /// </summary>
            public void applyBlindRange(ref double[] spectrum)
            {
                if (!isEnabled) return;
                for (int i = minIndex; i < maxIndex + 1; i++)
                    spectrum[i] = removeElements ? double.NaN : 0;
            }
            public oneBlindRange(double minWavelength, double maxWavelength, bool isEnabled, double[] wavelengths)
            {
                // These setters run recalculateIndexes while wavelengths is still null, so it
                // returns early; the explicit call at the end computes the real span.
                this.minWavelength = minWavelength;
                this.maxWavelength = maxWavelength;
                this.wavelengths = wavelengths;
                this.isEnabled = isEnabled;

                removeElements = false;

                recalculateIndexes();
            }
            void recalculateIndexes()
            {
                if (wavelengths == null) return;
                // The span starts at the first wavelength strictly above the lower bound and ends
                // just before the first wavelength above the upper bound. This gives a contiguous
                // band only if wavelengths ascend. For example, with [400,500,600,700] and bounds
                // 450..650, min is 1 and FindIndex finds 3, so max is 2 and indexes 1..2 are
                // cleared.
                int min = Array.FindIndex(wavelengths, 0, (x) => x > minWavelength);
                int max = Array.FindIndex(wavelengths, 0, (x) => x > maxWavelength) - 1;
                // A lower bound at or beyond the last wavelength puts the start at the last index.
                if (min == -1) min = wavelengths.Length - 1; // all of the area specified by the border is not visible
                // -1 here means FindIndex returned 0, so the first wavelength already exceeds the
                // upper bound.
                if (max == -1) max = 0;
                // -2 means no wavelength exceeds the upper bound, so the span runs to the last
                // index.
                if (max == -2) max = wavelengths.Length - 1;
                minIndex = min;
                maxIndex = max;
            }
            public override string ToString()
            {
                // Produces the tab-separated form that addBlindRange(string) parses, with bounds
                // in invariant-culture scientific notation.
                return minWavelength.ToString("E6",CultureInfo.InvariantCulture.NumberFormat) + "\t" + maxWavelength.ToString("E6", CultureInfo.InvariantCulture.NumberFormat) + "\t" + isEnabled;
            }
        }

        List<oneBlindRange> _blinders;
        public List<oneBlindRange> blinders
        {
            get { return _blinders; }
            set
            {
                // The list is compared by reference, so a different list with the same contents
                // still raises the event.
                if (object.Equals(blinders, value)) return;
                _blinders = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(blinders)));
            }
        }
        bool _isEnabled;
        public bool isEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                RaisePropertyChanged(new PropertyChangedEventArgs(nameof(isEnabled)));
            }
        }

        #region Automatic code
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, eventArgs);
        }
        #endregion

        double[] wavelengths;

        public blindSpectrumRange(double[] wavelengths)
        {
            blinders = new List<oneBlindRange>();
            this.wavelengths = wavelengths;
        }

        public double[] applyBlinders(double[] spectrum)
        {
            // When disabled, the caller's own array is returned; when enabled, only a copy is
            // modified, so the input is left unchanged.
            if (!isEnabled) return spectrum;

            double[] spectrumCopy = new double[spectrum.Length];
            Array.Copy(spectrum, spectrumCopy, spectrum.Length);

            // Ranges are applied in list order, and overlapping ranges simply clear the same
            // points again.
            foreach (oneBlindRange blindRange in blinders)
                blindRange.applyBlindRange(ref spectrumCopy);

            return spectrumCopy;
        }

        public void addBlindRange(double minWavelength, double maxWavelength, bool isEnabled)
        {
            blinders.Add(new oneBlindRange(minWavelength, maxWavelength, isEnabled, wavelengths));
        }

        void addBlindRange(string tabDelimitedSettingsString)
        {
            // Expects at least three fields, minimum, maximum and enabled flag; missing or
            // malformed fields make the parse calls throw.
            string[] settings = tabDelimitedSettingsString.Split('\t');
            double minWavelength = double.Parse(settings[0], NumberFormatInfo.InvariantInfo);
            double maxWavelength = double.Parse(settings[1], NumberFormatInfo.InvariantInfo);
            bool _isEnabled = bool.Parse(settings[2]);
            blinders.Add(new oneBlindRange(minWavelength, maxWavelength, _isEnabled, wavelengths));
        }
        public void addBlindRanges(StringCollection tabDelimitedSettingsStrings)
        {
            // Entry 0 is the overall flag, matching getSettingsStringCollection. Ranges are
            // appended to any already in the list, not substituted for them.
            isEnabled = bool.Parse(tabDelimitedSettingsStrings[0]);
            for (int i = 1; i < tabDelimitedSettingsStrings.Count; i++)
                addBlindRange(tabDelimitedSettingsStrings[i]);
        }
        public StringCollection getSettingsStringCollection()
        {
            StringCollection settings = new StringCollection();
            settings.Add(isEnabled.ToString());
            foreach (oneBlindRange blindRange in blinders)
                settings.Add(blindRange.ToString());

            return settings;
        }
    }
}
