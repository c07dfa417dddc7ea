/*
 * Downloads a service's help page, treats every non-empty link on it as an operation page, and
 * turns the help page and each operation page into static HTML collected in a GeneratorResult. Run
 * rejects a null service name, then CreateStaticPages builds the service URL from RootUrl and
 * lists the links through FindAllMethodsOnService. It passes the help page to ServicePageGenerator
 * and each link to one MethodPageGenerator built from the constructor's Options. RootUrl is handed
 * to both generators as the text they strip from the pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace WCFRestHelpPageGenerator
{
    internal class Generator
    {
        public Generator(string rootUrl, Options methodOptions)
        {
            Options = methodOptions;
            if(string.IsNullOrEmpty(rootUrl))
            {
                throw new ArgumentException("rootUrl is null or empty.", nameof(rootUrl));
            }

            RootUrl = rootUrl;
        }

        public string RootUrl { get; }
        private Options Options { get; }

        public static string ServicePageName { get; } = "ServiceHelp.html";

        public GeneratorResult Run(string service)
        {

            // Only null is rejected; an empty name yields a service URL ending in "/".
            if(service == null)
            {
                throw new ArgumentException("service is null.", nameof(service));
            }

            return CreateStaticPages(service);
        }

        private GeneratorResult CreateStaticPages(string service)
        {
            var serviceURL = RootUrl + "/" + service;
            var methodUrls = FindAllMethodsOnService(serviceURL);

            var servicePageHTML = new ServicePageGenerator().CreateStaticHTML(serviceURL + "/help", RootUrl);
            var result = new GeneratorResult(servicePageHTML);

            var methodGenerator = new MethodPageGenerator(Options);
            foreach (var methodUrl in methodUrls)
            {
                // The method name is the link with the operations prefix cut off, e.g.
                // ".../Orders/help/operations/GetOrder" gives "GetOrder"; a link without that
                // prefix keeps its full URL as its name.
                var methodName = methodUrl.Replace(serviceURL + "/help/operations/", "");
                var methodHTML = methodGenerator.CreateStaticHTML(methodUrl, RootUrl);


                result.MethodsHTMLs.Add(Tuple.Create(methodName, methodHTML));
            }

            return result;
        }


        private List<string> FindAllMethodsOnService(string url)
        {
            using (var wc = new TimedWebClient())
            {
                var html = wc.DownloadString(url + "/help");
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);

                doc.DocumentNode.Descendants("link");

                // Each href is made absolute by prefixing the service URL, e.g.
                // "help/operations/GetOrder" becomes ".../Orders/help/operations/GetOrder";
                // anchors with no or empty href are dropped, and document order is kept.
                var hrefTags = doc.DocumentNode.Descendants("a")
                    .Select(x =>  x.GetAttributeValue("href", null))
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => url + "/" + x)
                    .ToList();

                return hrefTags;
            }

        }

        private void CreateStaticHTMLForServicePage(string url, string outputFile, string urlPartToReplace)
        {
           
            
        }

       
    }
}
