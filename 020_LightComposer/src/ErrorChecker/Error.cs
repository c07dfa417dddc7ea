/*
 * Holds an error as a message string together with a string naming its reporter.
 */
namespace LightComposer.ErrorChecker
{
    public class Error
    {
        public string Message { get; set; }

        public string Reporter { get; set; }

        public Error()
        {
        }
    }
}
