/*
 * Downloads one operation's help page and reduces it to cleaned HTML. Text-level edits come first:
 * the "Reference for" root prefix is stripped, JSON example anchors get class "example", and the
 * description and HTTP-method paragraphs are tagged by string insertion. The text is then
 * reparsed, and the base class drops matching paragraphs and the style element before every table
 * is removed. The "Description" and "HttpMethod" classes added here are what MethodPagesCombiner
 * later searches for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace WCFRestHelpPageGenerator
{
    internal class MethodPageGenerator : PageGeneratorBase
    {
        public MethodPageGenerator(Options options)
        {
            Options = options;
            // A paragraph whose inner HTML contains any of these strings is removed by
            // RemoveBadSections, so schema and XML example sections drop out; the "Url:" line goes
            // only when the option is off.
            BadPreTextSearches.AddRange(new List<string> { "request-schema", "request-xml", "response-schema", "response-xml" });
            if (!Options.IncludeFullUrlInMethodDescription)
            {
                BadPreTextSearches.Add("<b>Url: </b>");
            }
        }

        private Options Options { get;  }

        /// <summary>
        /// This takes an URL just to pull and reformat the html into a string that can work.
        /// </summary>
        /// <param name="url"></param>
        public string CreateStaticHTML(string url, string urlPartToReplace)
        {

            using (var wc = new TimedWebClient())
            {
                var text = wc.DownloadString(url);
               

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(text);

                // The string edits work on raw markup, so they must run before the reparse below;
                // the document returned comes from that second LoadHtml.
                text = ReplaceURLs(text, urlPartToReplace);


                text = AddStylesToElements(text);

                doc.LoadHtml(text);

                RemoveBadSections(doc);
                RemoveStyleInfo(doc);

                RemoveTable(doc);
                

                return doc.DocumentNode.OuterHtml;


            }
        }

        private string ReplaceURLs(string text, string rootToRemove)
        {
            // Only the exact phrase followed by the root text is removed; a page without that
            // phrase is returned unchanged.
            return text.Replace("Reference for  " + rootToRemove, "");
        }

        private string AddStyleToDescriptionString(string text)
        {
            // Finds the heading, then the first "<p>" after it, and inserts right after "<p"
            // (index + 2), so "<p>Text" becomes "<p class="Description" >Text".
            var informationHeader = text.IndexOf("<p class=\"heading1\">Reference for");
            var nextParagraphTag = text.IndexOf("<p>", informationHeader + 3);

            text = text.Insert(nextParagraphTag + 2, " class=\"Description\" ");

            return text;
        }

        private string AddStyleToHttpMethodString(string text)
        {
            var informationHeader = text.IndexOf("<p class=\"heading1\">Reference for");
            // The second IndexOf starts 3 past the first match so it finds the next xmlns
            // paragraph; that second one gets the class, e.g. "<p class="HttpMethod"  xmlns=...>".
            var nextParagraphTagOne = text.IndexOf("<p xmlns=\"http://www.w3.org/1999/xhtml\">", informationHeader + 3);
            var nextParagraphTagTwo = text.IndexOf("<p xmlns=\"http://www.w3.org/1999/xhtml\">", nextParagraphTagOne + 3);

            text = text.Insert(nextParagraphTagTwo + 2, " class=\"HttpMethod\" ");

            return text;
        }

        private void RemoveTable(HtmlDocument doc)
        {
            // ToList copies the matches so removing nodes does not disturb the loop.
            var tables = doc.DocumentNode.SelectNodes("//table").ToList();
            foreach (var table in tables)
            {
                table.Remove();
            }
        }

        private string AddStylesToElements(string text)
        {


            //give some parts of the page a class

            var result = text.Replace("<a name=\"response-json\"", "<a class=\"example\" name=\"response-json\"");
            // Only the JSON anchors are tagged; the XML and schema sections are removed later
            // through BadPreTextSearches.
            result = result.Replace("<a name=\"request-json\"", "<a class=\"example\" name=\"request-json\"");


            // Each helper runs IndexOf again on the updated string, so the first insertion cannot
            // shift the position the second one uses.
            result = AddStyleToDescriptionString(result);
            result = AddStyleToHttpMethodString(result);
         

            return result;    
        }
        
    }
}
