// Stand-in for PostSharp (not served): PostSharp.Extensibility build messages. With nothing woven
// there is no build to fail, so a message goes to the trace listeners.
using System.Diagnostics;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Unlike the PostSharp enum, this stub names only three severities.
    /// </summary>
    public enum SeverityType
    {
        Info,
        Warning,
        Error
    }

    public class MessageLocation
    {
        MessageLocation(object codeElement)
        {
            CodeElement = codeElement;
        }

        public object CodeElement { get; }

        public static MessageLocation Of(object codeElement)
        {
            return new MessageLocation(codeElement);
        }

        public override string ToString()
        {
            return CodeElement?.ToString() ?? "";
        }
    }

    public static class Message
    {
        public static void Write(MessageLocation location, SeverityType severity, string messageId, string text)
        {
            string line = location + ": " + messageId + ": " + text;
            switch (severity)
            {
                case SeverityType.Error:
                    Trace.TraceError(line);
                    break;
                case SeverityType.Warning:
                    Trace.TraceWarning(line);
                    break;
                // Info, and any value outside the three named, is written as information.
                default:
                    Trace.TraceInformation(line);
                    break;
            }
        }
    }
}
