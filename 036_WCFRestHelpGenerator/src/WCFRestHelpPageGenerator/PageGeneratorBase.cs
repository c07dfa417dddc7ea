/*
 * Shared cleanup for the page generators: subclasses fill BadPreTextSearches in their
 * constructors, then call RemoveBadSections to drop each paragraph whose inner HTML contains any
 * listed string, and RemoveStyleInfo to drop the first style element.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace WCFRestHelpPageGenerator
{
    internal abstract class PageGeneratorBase
    {
        protected List<string> BadPreTextSearches { get; } = new List<string>();

        protected void RemoveStyleInfo(HtmlDocument doc)
        {
            doc.DocumentNode.SelectSingleNode("//style").Remove();
        }



        protected void RemoveBadSections(HtmlDocument doc)
        {
            var paragraphs = doc.DocumentNode.SelectNodes("//p");
            // Matches are collected first and removed after the loop, so the node list is not
            // changed while it is iterated.
            List<HtmlNode> itemsToRemove = new List<HtmlNode>();

            foreach (var paragraph in paragraphs)
            {
                foreach (var badSearch in BadPreTextSearches)
                {
                    if (paragraph.InnerHtml.Contains(badSearch))
                    {
                        itemsToRemove.Add(paragraph);
                    }
                }
            }

            foreach (var item in itemsToRemove)
            {
                item.Remove();
            }

        }

       
    }
}
