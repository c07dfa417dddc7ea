// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: the trace of this run, kept in memory for the tracelog operation.
using System.Diagnostics;
using System.Text;

namespace DeviceServer
{
    public class TraceLog : TraceListener
    {
        private readonly StringBuilder text = new StringBuilder();

        public string Text
        {
            get
            {
                lock (text)
                    return text.ToString();
            }
        }

        public override void Write(string message)
        {
            lock (text)
                text.Append(message);
        }

        public override void WriteLine(string message)
        {
            lock (text)
                text.AppendLine(message);
        }
    }
}
