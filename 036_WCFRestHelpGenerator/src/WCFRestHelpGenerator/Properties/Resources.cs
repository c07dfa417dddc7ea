/*
 * Holds one style sheet as a verbatim string, styling by class name the body text, headings,
 * method, URI and example blocks, menu items, badges, scrollable panes and warning alerts. Doubled
 * quotes inside the verbatim string become single quotes in the CSS.
 */
namespace WCFRestHelpGenerator.Properties
{
    internal static class Resources
    {
        internal static string BoostrapCSS => @"body{font-family:""Helvetica Neue"",Helvetica,Arial,sans-serif;font-size:14px;line-height:1.42857143;color:#333}
.heading1{font-size:24px;margin:20px 0 10px}
.HttpMethod,.Description,.Uri,.ExampleUri,.FullUri{margin:0 0 10px}
.MainMethodsMenuItem{display:block;padding:2px 0}
.MainMethodsMenuInnerItem{display:inline-block}
.Badge{display:inline-block;min-width:10px;padding:3px 7px;font-size:12px;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;vertical-align:middle;background-color:#777;border-radius:10px}
.RequestJsonExample,.ResponseJsonExample{display:block;padding:9.5px;margin:0 0 10px;font-size:13px;word-break:break-all;word-wrap:break-word;background-color:#f5f5f5;border:1px solid #ccc;border-radius:4px}
.pre-scrollable{max-height:340px;overflow-y:scroll}
.alert{padding:15px;margin-bottom:20px;border:1px solid transparent;border-radius:4px}
.alert-warning{color:#8a6d3b;background-color:#fcf8e3;border-color:#faebcc}";
    }
}
