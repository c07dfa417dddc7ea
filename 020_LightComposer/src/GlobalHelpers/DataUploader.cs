/*
 * Samples a set of named functions at a fixed period and writes each non-NaN result to an archive
 * log. It owns both the polling loop and the log handler, and releases both once.
 */
using System;
using System.Collections.Generic;
using SyviMex;
using Utils;

namespace LightComposer.GlobalHelpers
{
    /// <summary>
    /// Writes named values to an archive log at a fixed period; a NaN value is skipped.
    /// </summary>
    public sealed class DataUploader : IDisposable
    {
        private readonly SylosLogHandler _logHandler;
        private readonly IReadOnlyDictionary<string, Func<double>> _values;
        private readonly UpdateStateHelper _looper;
        private bool _disposedValue;

        public DataUploader(SylosLogHandler logHandler, TimeSpan period, IReadOnlyDictionary<string, Func<double>> values)
        {
            _logHandler = logHandler;
            _values = values;
            // Loop exceptions are ignored, so one failing pass does not stop later ones; Upload
            // can also be called directly.
            _looper = new UpdateStateHelper(period, Upload) { IgnoreExceptions = true };
        }

        public void Upload()
        {
            // One timestamp is taken per pass, so all values of a pass share it.
            var now = DateTime.Now;
            foreach (var value in _values)
            {
                var measured = value.Value();
                if (double.IsNaN(measured))
                {
                    continue;
                }

                _logHandler.LogMeasurementMaybeNewDataType(value.Key, now, measured);
            }
        }

        public void Dispose()
        {
            if (_disposedValue) return;
            // The loop stops before the handler is disposed, so no upload runs into a closed log.
            _looper.Dispose();
            _logHandler.Dispose();
            _disposedValue = true;
        }
    }
}
