/*
 * Merges a GeneratorResult into one page built from TemplateHTMl. The service page's table is read
 * back through the "Uri" and "HttpMethod" cell classes set by ServicePageGenerator, giving one
 * menu item per method with a badge and an in-page link "#name". Each method page is cut down to
 * its "content" div, given an anchor whose id is its method name, and has its description rendered
 * from Markdown; all of them go into the MethodsSubPage div. CSS from Options is added to head
 * last. A menu link reaches its method only when the name taken from the href ("GetOrder.html" to
 * "#GetOrder") equals the name Generator cut from the URL ("GetOrder").
 */
using HtmlAgilityPack;
using Markdig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace WCFRestHelpPageGenerator
{
    internal class MethodPagesCombiner
    {
        public Options Options { get;  }
        /// <summary>
        /// The MainMethodsMenu and MethodsSubPage divs are found by id and filled, and CSS goes
        /// under /html/head, so a replacement template must keep all three.
        /// </summary>
        public string TemplateHTMl { get; set; } = @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
<head>
    <title></title>
</head>
<body>
    <div id=""content"">

        <div id=""container"" style=""width:100%;"">

            <div  id=""MainMethodsMenu"" class=""MainMethodsMenu""/>

            <div id=""MethodsSubPage"" class=""MethodsSubPage""/> 

        </div>  

    </div>
</body>
</html>";

        public MethodPagesCombiner(Options options)
        {
            Options = options;
        }

        public string BuildSinglePageServicePage(GeneratorResult input)
        {
            return BuildServiceHTML(input);
        }
        private string BuildServiceHTML(GeneratorResult input)
        {
            // Menu data is parsed from the service page before the template is loaded; methods are
            // added after the menu, and CSS after both.
            var info = ExtractNeededServicePart(input.ServicePageHTML);
            var newHTML = TemplateHTMl;

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(newHTML);

            BuildHtmlForMenu(doc, info);

            BuildHTMLForMethods(doc, input);

            AddCSSInfo(doc);


            return doc.DocumentNode.OuterHtml;
        }

        private void AddCSSInfo(HtmlDocument doc)
        {
            var headNode = doc.DocumentNode.SelectSingleNode("/html/head");
            // Embedded CSS becomes a style element and the external sheet a link element appended
            // after it, so with both set the linked rules come later in head.
            if (!string.IsNullOrWhiteSpace(Options.CSSToEmbed))
            {
                var styleNode = doc.CreateElement("style");
                styleNode.InnerHtml = Options.CSSToEmbed;
                headNode.AppendChild(styleNode);
            }
            if (!string.IsNullOrWhiteSpace(Options.ExternalCSSLink))
            {
                var linkNode = doc.CreateElement("link");
                headNode.AppendChild(linkNode);

                linkNode.SetAttributeValue("rel", "stylesheet");
                linkNode.SetAttributeValue("type", "text/css");
                linkNode.SetAttributeValue("href", Options.ExternalCSSLink);
            }
        }


        private void BuildHTMLForMethods(HtmlDocument doc, GeneratorResult input)
        {
            var allString = CombineMethodPages(input);

            var methodContainer = doc.DocumentNode.SelectNodes("//div").First(x => x.Id == "MethodsSubPage");
            methodContainer.InnerHtml = allString;
        }

        private void BuildHtmlForMenu(HtmlDocument doc, List<ServicePageSingleLine> info)
        {
            var mainCOntainer = doc.DocumentNode.SelectNodes("//div").First(x => x.Id == "MainMethodsMenu");

            var newLine = HtmlNode.CreateNode("\r\n");

            foreach (var servicePageSingleLine in info)
            {
                // One menu item per method of each row, so a URI served by GET and POST yields two
                // items with the same path text.
                foreach (var method in servicePageSingleLine.Methods)
                {
                    var collumnItem = doc.CreateElement("div");
                    collumnItem.SetAttributeValue("class", "MainMethodsMenuItem");
                    mainCOntainer.AppendChild(collumnItem);

                    var anchor = doc.CreateElement("a");
                    // Item2 is the "#name" built in ExtractNeededServicePart and targets the
                    // anchor id created in ExtractNeededMethodPart.
                    anchor.SetAttributeValue("href", method.Item2);
                    var span = doc.CreateElement("span");
                    // Example: link text "Get" gives class "Badge Badge_get" and label "GET"; the
                    // method heading uses the same Badge_ suffix.
                    var methodName = method.Item1.ToLowerInvariant();
                    span.SetAttributeValue("class", "Badge Badge_" + methodName);
                    span.InnerHtml = methodName.ToUpperInvariant();
                    anchor.AppendChild(span);
                    collumnItem.AppendChild(anchor);

                    var divInner = doc.CreateElement("div");
                    divInner.SetAttributeValue("class", "MainMethodsMenuInnerItem");
                    // Substring(1) drops the first character of the Uri cell text, e.g.
                    // "/orders/{id}" shows as "orders/{id}".
                    divInner.InnerHtml = servicePageSingleLine.Name.Substring(1);
                    collumnItem.AppendChild(divInner);
                }

                mainCOntainer.AppendChild(newLine);
            }
        }

        private List<ServicePageSingleLine> ExtractNeededServicePart(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);

            var result = new List<ServicePageSingleLine>();

            // Header rows have no td cells and are skipped by the null check below.
            var rows = doc.DocumentNode.SelectNodes("//table//tr");
            foreach (var row in rows)
            {
                var cells = row.SelectNodes("td");
                if(cells != null)
                {
                    foreach (var cell in cells)
                    {
                        // ServicePageGenerator gives every cell a class; First throws if a cell
                        // has none.
                        var type = cell.Attributes.First(x => x.Name == "class").Value;
                        switch (type)
                        {
                            case "Uri":
                                // A Uri cell opens a new entry, and following HttpMethod cells
                                // attach to it through result.Last(), so an HttpMethod cell must
                                // come after a Uri cell.
                                result.Add(new ServicePageSingleLine(cell.InnerText));
                                break;
                            case "HttpMethod":
                                var methods = cell.SelectNodes("a");
                                if(methods is object)
                                {
                                    foreach (var link in methods)
                                    {
                                        var href = link.Attributes.FirstOrDefault(x => x.Name == "href");
                                        if(href is object)
                                        {
                                            // Example: href "GetOrder.html" becomes "#GetOrder",
                                            // paired with the link text as the method label.
                                            var methodName = ("#" + href.Value.Replace(".html", ""));
                                            result.Last().Methods.Add(Tuple.Create(link.InnerText, methodName));
                                        }
                                
                                    }
                                }
                      
                                break;
                            default:

                                break;
                        }
                      
                    }

                }

            }

            return result;
        }

        /// <summary>
        /// One table row: Name is the Uri cell text, Methods holds (link text, "#anchor") pairs.
        /// </summary>
        private class ServicePageSingleLine
        {
            public ServicePageSingleLine(string name)
            {
                Name = name;
            }

            public string Name { get;  }
            public List<Tuple<string, string>> Methods { get;  } = new List<Tuple<string, string>>();
        }

        private string ExtractNeededMethodPart(string methodName, string methodHTML)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(methodHTML);
            // The method page must contain a div with id "content"; the empty anchor prepended to
            // it is what the menu's "#name" links jump to.
            var divContent = doc.DocumentNode.SelectNodes("//div").First(x => x.Id == "content");

            var anchor = doc.CreateElement("a");
            anchor.SetAttributeValue("id", methodName);
            divContent.PrependChild(anchor);

            // An XPath starting with "//" searches the whole document, not only divContent; the
            // first heading1 paragraph is used.
            var heading = divContent.SelectNodes("//p").First(x => x.Attributes.Any(y => y.Name == "class" && y.Value == "heading1"));
            heading.InnerHtml = heading.InnerHtml.Replace("Reference for", "");

            // The span text under the HttpMethod paragraph, e.g. "POST", gives the heading class
            // "heading1 Badge_post", matching the menu badge.
            var method = divContent.SelectNodes("//p").First(x => x.Attributes.Any(y => y.Name == "class" && y.Value == "HttpMethod")).SelectSingleNode("//span");
            heading.SetAttributeValue("class", "heading1 Badge_" + method.InnerText.ToLowerInvariant());


            // The paragraph tagged "Description" by MethodPageGenerator is treated as Markdown,
            // rendered with Markdig's advanced extensions, and its content replaced.
            var description = divContent.SelectNodes("//p").First(x => x.Attributes.Any(y => y.Name == "class" && y.Value == "Description"));

            var pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Build();
            // The text is HTML-decoded first so that Markdown sees literal characters, e.g. "&lt;"
            // becomes "<", before it is rendered.
            var result = Markdown.ToHtml(WebUtility.HtmlDecode(description.InnerText), pipeline);

            var div = doc.CreateElement("div");
            div.InnerHtml = result;

            description.InnerHtml = result;

            // Only the content div is returned; the page's head and styles are dropped.
            return divContent.OuterHtml;
        }

        private string CombineMethodPages(GeneratorResult input)
        {
            var result = new StringBuilder();
            foreach (var html in input.MethodsHTMLs)
            {
                var someHTML = ExtractNeededMethodPart(html.Item1, html.Item2);
                // Fragments are appended in MethodsHTMLs order, each between start and end comment
                // markers.
                result.Append("<!–– start method ––>" + Environment.NewLine);
                result.Append(someHTML);
                result.Append("<!–– end method ––>" + Environment.NewLine);
            }

            return result.ToString();
        }
    }
}
