/*
 * Public entry point: builds static pages for one service under the root URL, then merges them
 * into one HTML string.
 */
namespace WCFRestHelpPageGenerator
{
    public class HelpGenerator
    {
        public string Generate(string ignorableRootUrl, string serviceName, Options options)
        {
            Generator generator = new Generator(ignorableRootUrl, options);
            var result = generator.Run(serviceName);
            MethodPagesCombiner combiner = new MethodPagesCombiner(options);
            return combiner.BuildSinglePageServicePage(result);

        }

    }
}
