/*
 * Downloads the service help page, strips the root URL text everywhere, drops the intro paragraph
 * and the style element, and labels each table cell with a class that MethodPagesCombiner reads.
 * In each row the first cell becomes "Uri", the last "Description", and any other cell whose text
 * is an HTTP verb "HttpMethod". Links in cells other than the last are rewritten from
 * "help/operations/X" to "X.html".
 */
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Linq;

namespace WCFRestHelpPageGenerator
{
    internal class ServicePageGenerator : PageGeneratorBase
    {
        public ServicePageGenerator()
        {
            BadPreTextSearches.Add(@"This page describes the service operations at this endpoint.");
     
        }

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

                text = ReplaceURLs(text, urlPartToReplace);

             
                doc.LoadHtml(text);

                RemoveBadSections(doc);
                RemoveStyleInfo(doc);

                AddStylesToTableElements(doc);

                return doc.DocumentNode.OuterHtml;


            }

        }

        private string ReplaceURLs(string text, string rootToRemove)
        {
            return text.Replace(rootToRemove, "");
        }

        /// <summary>
        /// A new list is built on each access; it is compared with trimmed upper-case cell text, so
        /// " get " matches "GET".
        /// </summary>
        private static List<string> HttpMethods => new List<string>{
            "GET",
            "POST",
            "PUT",
            "DELETE",
            "PATCH",
            "HEAD",
            "OPTIONS",
            "CONNECT"
        };
        private void AddStylesToTableElements(HtmlDocument doc)
        {
            var tableRows = doc.DocumentNode.SelectNodes("//table//tr");
            foreach (var row in tableRows)
            {
                var count = 0;
                var cells = row.SelectNodes("td");
                if(cells != null)
                {
                    foreach (var cell in cells)
                    {
                        //URL
                        var type = "invalid";
                        // A first cell that is not last still goes through the link and verb
                        // checks below, so a verb there is relabelled "HttpMethod".
                        if (count == 0)
                        {
                            type = "Uri";
                        }

                        // The last cell skips link rewriting and the verb test; a single-cell row
                        // therefore ends as "Description", not "Uri".
                        if(count != cells.Count -1)
                        {
                            var links = cell.SelectNodes("a");

                            if (links is object)
                            {
                                foreach (var link in links)
                                {
                                    var href = link.Attributes.FirstOrDefault(x => x.Name == "href");
                                    if(href is object)
                                    {
                                        // Example: "help/operations/GetOrder" becomes
                                        // "GetOrder.html", which the combiner later turns into
                                        // "#GetOrder".
                                        href.Value = href.Value.Replace("help/operations/", "") + ".html";
                                    }
                                
                                }
                            }



                            var cellText = cell.InnerText.ToUpperInvariant().Trim();
                            if (HttpMethods.Contains(cellText))
                            {
                                type = "HttpMethod";
                            }
                        }


                        //Description Text
                        if(count == cells.Count - 1)
                        {
                            type = "Description";
                        }

                        // Every cell gets a class; middle cells that are not verbs keep "invalid",
                        // which the combiner's switch ignores.
                        cell.Attributes.Add("class", type);
                        count++;

                    }

                }

            }
        }
    }
}
