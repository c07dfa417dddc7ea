/*
 * Builds an HTML help page for a web service. A page shell is parsed from one of two templates.
 * For each method, a MethodPageBuilder creates a menu entry and a description block on the same
 * HtmlDocument, and these are appended to the MainMethodsMenu and MethodsSubPage divs. Both lists
 * keep the order of ServiceData.Methods, and each menu link points at an anchor whose id is the
 * method's Uri. Every description step returns a node, using a hidden div when it has nothing to
 * show, so the set of sections stays fixed.
 */
using WCFRestHelpGenerator.Extensions;
using HtmlAgilityPack;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WCFRestHelpGenerator.Generator
{
    public class HtmlBuilder : IHtmlBuilder
    {
        /// <summary>
        /// Stylesheet text from the project resources; it is inlined only into the self-contained
        /// template, in place of #BootstrapStyle#.
        /// </summary>
        public static string BootStrapCSS => WCFRestHelpGenerator.Properties.Resources.BoostrapCSS;


        /// <summary>
        /// Styles inlined in place of #CustomStyle#. The Badge_ classes colour badges and Uri
        /// headings for get, post, put, delete and patch; any other HTTP method keeps only the grey
        /// Badge background.
        /// </summary>
        public static string CustomCSS => @"body{margin:0}.HttpMethod{color:#264c80;font-family:Consolas;font-size:1em;font-weight:400}.description{color:#000;font-family:Consolas;font-size:1.5em;font-weight:400}.heading1{background-color:#264c80;color:#fff;font-family:Consolas;font-size:1.75emx;font-weight:400;margin:0 0 10px -20px;padding-bottom:8px;padding-left:30px;padding-top:16px}.example{color:#264c80;font-family:Consolas;font-size:1.75em;font-weight:400}.Uri{color:#fff;font-family:Consolas;font-size:1.75em;font-weight:400;margin:0 0 10px -20px;padding-bottom:8px;padding-left:30px;padding-top:16px}.MethodsSubPage{margin-left:600px;margin-right:30px}@media screen and (max-width: 1024px){.MainMethodsMenu{display:none!important}.MethodsSubPage{margin-left:30px}}.MainMethodsMenu{position:fixed;top:0;left:0;bottom:0;width:580px;overflow-y:auto;float:left}.MainMethodsMenuItem{font-size:1em;margin:auto;display:block;margin:2px 0}.MainMethodsMenuInnerItem{display:inline-block}.Badge{display:inline-block;min-width:10px;padding:3px 7px;font-size:1em;text-align:center;white-space:nowrap;vertical-align:middle;background-color:#777;border-radius:0;text-transform:uppercase;width:70px;font-weight:400;color:#f3f3f6;line-height:normal;margin-right:10px}.Badge_get{background-color:#264c80}.Badge_post{background-color:#6cbd7d}.Badge_put{background-color:#22bac4}.Badge_delete{background-color:#d26460}.Badge_patch{background-color:#ccc444}.RequestJsonExample{background-color:#e0e8f5}.ResponseJsonExample{background-color:#fff}.CodeMirror pre{line-height:1em}.topOfPageHeader{background-color:#264c80;color:#fff;font-family:Consolas;font-size:3.06em;font-weight:400;margin:0 0 10px -20px;padding-bottom:8px;padding-left:30px;padding-top:16px}.CodeMirror{position:absolute;top:0;left:0;right:0;bottom:0;width:auto;height:auto}.CodeMirror-scroll{padding:30px;box-sizing:border-box}#out{width:960px;margin:0 auto;overflow:auto;padding:10px;padding-left:20px;color:#444;font-family:Georgia,Palatino,'Palatino Linotype',Times,'Times New Roman',serif;font-size:16px;line-height:1.5em}#menu{display:none;position:fixed;background-color:#111;border-radius:5px;top:50%;left:50%;width:250px;height:150px;margin-top:-75px;margin-left:-125px;z-index:99;text-align:center;color:#fff}#menu > span{display:block;font-size:1.5em;line-height:1.3;margin-top:.25em}#menu > div{display:inline-block;width:100px;text-align:center;vertical-align:top;cursor:pointer;opacity:.7}#menu > div:hover{opacity:1}#menu svg{width:64px;height:64px;margin:0 auto;display:block}#menu path{fill:#fff}#close-menu{position:absolute;top:5px;right:9px;color:#fff;cursor:pointer}.emoji{width:1em;height:1em;vertical-align:baseline}@media screen and (max-width: 1024px){#in{display:none}#out{left:0;padding-left:10px}}.cm-header-1{font-size:2em}.cm-header-2{font-size:1.75em}.cm-header-3{font-size:1.5em}.cm-header-4{font-size:1.3em}.cm-header-5{font-size:1.2em}.cm-header-6{font-size:1.15em}.cm-quote{color:#90a959;font-style:italic}.view #in{display:none}.view #out{left:0;padding-left:10px}a{color:#0645ad;text-decoration:none}a:visited{color:#0b0080}a:hover{color:#06e}a:active{color:#faa700}a:focus{outline:thin dotted}a:hover,a:active{outline:0}p{margin:1em 0}img{max-width:100%}h1,h2,h3,h4,h5,h6{font-weight:400;color:#111;line-height:1em;margin:0 auto}h1{font-size:2.5em}h2{font-size:2em;border-bottom:1px solid silver;padding-bottom:5px}h3{font-size:1.8em}h4{font-size:1.32em}h5{font-size:1em}h6{font-size:.9em}h3{padding:5px;background-color:#acc8ef}blockquote{color:#666;margin:0;padding-left:3em;border-left:.5em #EEE solid}hr{display:block;height:2px;border:0;border-top:1px solid #aaa;border-bottom:1px solid #eee;margin:1em 0;padding:0}pre,code{color:#000;font-family:Consolas,""Liberation Mono"",Menlo,Courier,monospace;font-size:.94em;border-radius:3px;background-color:#F8F8F8;border:1px solid #CCC}pre{white-space:pre;white-space:pre-wrap;word-wrap:break-word;padding:5px}pre code{border:0!important;background:transparent!important;line-height:1.3em}code{padding:0 3px}sub,sup{font-size:75%;line-height:0;position:relative;vertical-align:baseline}sup{top:-.5em}sub{bottom:-.25em}ul,ol{margin:1em 0;padding:0 0 0 2em}li p:last-child{margin:0}dd{margin:0 0 0 2em}img{border:0;-ms-interpolation-mode:bicubic;vertical-align:middle}table{border-collapse:collapse;border-spacing:0}td,th{vertical-align:top;padding:4px 10px;border:1px solid #bbb}tr:nth-child(even) td,tr:nth-child(even) th{background:#eee}";
        /// <summary>
        /// Returns the markup of the whole built tree, starting from the document root.
        /// </summary>
        public string BuildHtml(ServiceData data)
        {
            return BuildPage(data).DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Returns the built document rather than its text, so callers can still change nodes
        /// before serializing; BuildHtml is this call followed by OuterHtml.
        /// </summary>
        public HtmlDocument BuildPage(ServiceData data)
        {
            // A page served with an absolute service URL is the self-contained one with embedded
            // styles; without a URL the online template, which links the CDN and the assets
            // folder, is used.
            var document = CreateEmptyDocument(string.IsNullOrWhiteSpace(data.AbsoluteServiceUrl));
            // ToList runs each method's builder exactly once, so the nodes appended below are the
            // ones created here; they belong to the document but are not yet in its tree. An empty
            // Methods list gives a page with empty menu and body divs.
            var pairs = data.Methods.Select(x => CreateMethodMenuEntryAndDescription(document, x, data.AbsoluteServiceUrl)).ToList();

            // Both lookups depend on the div ids written in the templates; First throws if no div
            // carries the id.
            var methodsDiv = document.DocumentNode.SelectNodes("//div").First(x => x.Id == "MethodsSubPage");
            var menuDiv = document.DocumentNode.SelectNodes("//div").First(x => x.Id == "MainMethodsMenu");

            // Item1 is the menu entry and Item2 the description, as
            // CreateMethodMenuEntryAndDescription packs them; both loops keep method order.
            pairs.ForEach(x => menuDiv.AppendChild(x.Item1));
            pairs.ForEach(x => methodsDiv.AppendChild(x.Item2));

            return document;
        }

        /// <summary>
        /// When isOnline is true, the template that links external stylesheets is used; when it is
        /// false, the template whose placeholders are filled with inline CSS is used.
        /// </summary>
        private HtmlDocument CreateEmptyDocument(bool isOnline)
        {
            var doc = new HtmlDocument();
            const string onlineStyle = @"<html><head>
            		<!-- Latest compiled and minified CSS -->
            <link rel=""stylesheet"" href=""https://maxcdn.bootstrapcdn.com/bootstrap/3.3.7/css/bootstrap.min.css"" integrity=""sha384-BVYiiSIFeK1dGmJRAkycuHAHRg32OmUcww7on3RYdg4Va+PmSTsz/K68vbdEjh4u"" crossorigin=""anonymous"">

            <!-- Optional theme -->
            <link rel=""stylesheet"" href=""https://maxcdn.bootstrapcdn.com/bootstrap/3.3.7/css/bootstrap-theme.min.css"" integrity=""sha384-rHyoN1iRsVXV4nD0JutlnGaslCJuC7uwjduW9SVrLvRYooPp2bWYgmgJQIXwl/Sp"" crossorigin=""anonymous"">

            <!-- Latest compiled and minified JavaScript -->
            		<link rel=""stylesheet"" type=""text/css"" href=""..\assets\CommonStyle.css""></head>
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

            // The #...# tokens are plain text markers, replaced before the string is parsed into
            // nodes.
            const string offlineStyle = @"<html><head>
<style>
#BootstrapStyle#
</style>
<script>
#BootstrapJS#
</script>
<style>
#CustomStyle#
</style>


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
            // Replacement happens only for the offline template and before parsing; #BootstrapJS#
            // becomes an empty string, so its script element is left empty.
            var documentNode = HtmlNode.CreateNode(isOnline ? onlineStyle : offlineStyle.Replace("#BootstrapStyle#", BootStrapCSS).Replace("#BootstrapJS#", "").Replace("#CustomStyle#", CustomCSS));
            doc.DocumentNode.AppendChild(documentNode);
            return doc;
        }

        /// <summary>
        /// One builder per method holds that method's data and the service URL for both nodes it
        /// returns.
        /// </summary>
        private Tuple<HtmlNode, HtmlNode> CreateMethodMenuEntryAndDescription(HtmlDocument doc, MethodData data, string fullServiceUrl)
        {
            var methodPageBuilder = new MethodPageBuilder(doc, data, fullServiceUrl);
            var menuItem = methodPageBuilder.BuildMethodMenuEntry();
            var descriptionItem = methodPageBuilder.BuildMethodDescription();

            return Tuple.Create(menuItem, descriptionItem);
        }
    }


    /// <summary>
    /// Creates the nodes for a single method. All nodes come from the shared Doc, which lets
    /// HtmlBuilder append them to its tree. The description is assembled from BuildSteps, whose
    /// order sets the order of sections on the page.
    /// </summary>
    public class MethodPageBuilder
    {
        private HtmlDocument Doc { get; }
        private MethodData Data { get; }

        private string FullServiceUrl { get; }
        /// <summary>
        /// Each step returns one child node of the description; the list is empty until
        /// InitBuildSteps runs.
        /// </summary>
        protected List<Func<HtmlNode>> BuildSteps { get; } = new List<Func<HtmlNode>>();

        public MethodPageBuilder(HtmlDocument doc, MethodData data, string fulllServiceUrl)
        {
            Doc = doc;
            Data = data;
            FullServiceUrl = fulllServiceUrl;
        }

        /// <summary>
        /// Appends the nine steps on every call, so the list holds each step once only when this is
        /// called once per instance; HtmlBuilder uses a new builder per method and calls
        /// BuildMethodDescription once. The sections come in this order: anchor, Uri heading, HTTP
        /// method, obsolete warning, description, full Uri, example Uri, request JSON, response
        /// JSON.
        /// </summary>
        protected void InitBuildSteps()
        {
            BuildSteps.AddRange(new List<Func<HtmlNode>>()
            {
                CreateAnchorNode,
                CreateUriNode,
                CreateHttpMethodNode,
                CreateObsoleteWarningNode,
                CreateDescriptionNode,
                CreateFullUriNode,
                CreateUriExampleNode,
                CreateRequestJsonMethodNode,
                CreateResponseJsonMethodNode
            });
        }

        /// <summary>
        /// Builds a menu row: a link wrapping the method badge, followed by the Uri text in its own
        /// inline div.
        /// </summary>
        public HtmlNode BuildMethodMenuEntry()
        {
            HtmlNode divMethod = CreateNodeWithClass("div", "MainMethodsMenuItem");
            HtmlNode methodAnchor = CreateNodeWithClass("a");
            // The fragment matches the id set by CreateAnchorNode, so the link jumps to that
            // method's section.
            methodAnchor.SetAttributeValue("href", "#" + Data.Uri);
            // Lower-casing maps, for example, "POST" to the class "Badge Badge_post", while the
            // badge text is shown upper-case.
            HtmlNode menuMethodBadge = CreateNodeWithClass("span", "Badge Badge_" + Data.HttpMethod.ToLowerInvariant());
            menuMethodBadge.InnerHtml = Data.HttpMethod.ToUpperInvariant();
            methodAnchor.AppendChild(menuMethodBadge);
            divMethod.AppendChild(methodAnchor);
            HtmlNode menuMethodName = CreateNodeWithClass("div", "MainMethodsMenuInnerItem");
            // Drops the first character, so the template "/users/{id}" shows as "users/{id}"; an
            // empty or null Uri makes this line throw, so Uri must hold at least one character.
            menuMethodName.InnerHtml = Data.Uri.Substring(1);
            divMethod.AppendChild(menuMethodName);
            return divMethod;
        }

        public HtmlNode BuildMethodDescription()
        {
            InitBuildSteps();
            HtmlNode methodPage = Doc.CreateElement("p");
            // Every step runs in list order before any result is appended, and each node becomes a
            // child of the paragraph.
            BuildSteps.Select(x => x()).ToList().ForEach(x => methodPage.AppendChild(x));

            return methodPage;
        }

        protected HtmlNode CreateAnchorNode()
        {
            HtmlNode anchor = CreateNodeWithClass("a");
            anchor.SetAttributeValue("id", Data.Uri);
            return anchor;
        }

        protected HtmlNode CreateUriNode()
        {
            // The Badge_ class colours the heading background by HTTP method, matching the menu
            // badge.
            HtmlNode uri = CreateNodeWithClass("p", "Uri", "Badge_" + Data.HttpMethod.ToLowerInvariant());
            uri.InnerHtml = Data.Uri;
            return uri;
        }

        protected HtmlNode CreateFullUriNode()
        {
            // Without a service URL there is no absolute address to show, so a hidden placeholder
            // takes this slot.
            if (string.IsNullOrWhiteSpace(FullServiceUrl))
            {
                return HtmlHelpers.CreateHiddenDiv();
            }

            HtmlNode uri = CreateNodeWithClass("p", "FullUri");
            // Base URL and Uri template are joined as they are, with no separator added.
            uri.InnerHtml = "Uri: " + FullServiceUrl + Data.Uri;
            return uri;
        }

        protected HtmlNode CreateUriExampleNode()
        {

            // The example line appears only when the mock differs from the template: "/users/{id}"
            // with the mock "/users/5" shows it, while an identical string hides it.
            if (Data.RequestUriMock == Data.Uri)
            {
                return HtmlHelpers.CreateHiddenDiv();
            }

            HtmlNode uri = CreateNodeWithClass("p", "ExampleUri");
            uri.InnerHtml = "Example request Uri: " + Data.RequestUriMock;
            return uri;
        }

        protected HtmlNode CreateHttpMethodNode()
        {
            HtmlNode httpMethod = CreateNodeWithClass("div", "HttpMethod");
            httpMethod.InnerHtml = "Http method: " + Data.HttpMethod;
            return httpMethod;
        }


        protected HtmlNode CreateRequestJsonMethodNode()
        {
            HtmlNode childJsonExamplePage = CreateNodeWithClass("p");
            HtmlNode header = CreateNodeWithClass("div");
            // Null, empty or whitespace-only JSON counts as no body: the header says so and no pre
            // block follows.
            bool notJson = string.IsNullOrWhiteSpace(Data.RequestMockJson);
            header.InnerHtml = notJson ? "Request body is empty." : "Request JSON body example: ";

            childJsonExamplePage.AppendChild(header);
            if (!notJson)
            {
                // The mock JSON becomes the inner HTML of a scrollable pre block.
                HtmlNode hardcodedRequestsSection = CreateNodeWithClass("pre", "pre-scrollable", "RequestJsonExample");
                hardcodedRequestsSection.InnerHtml = Data.RequestMockJson;
                childJsonExamplePage.AppendChild(hardcodedRequestsSection);
            }

            return childJsonExamplePage;
        }

        /// <summary>
        /// Mirrors CreateRequestJsonMethodNode for ReturnTypeMockJson, with the ResponseJsonExample
        /// class.
        /// </summary>
        protected HtmlNode CreateResponseJsonMethodNode()
        {
            HtmlNode childJsonExamplePage = CreateNodeWithClass("p");
            HtmlNode header = CreateNodeWithClass("div");
            bool notJson = string.IsNullOrWhiteSpace(Data.ReturnTypeMockJson);
            header.InnerHtml = notJson ? "Response body is empty." : "Response JSON body example: ";

            childJsonExamplePage.AppendChild(header);
            if (!notJson)
            {
                HtmlNode hardcodedRequestsSection = CreateNodeWithClass("pre", "pre-scrollable", "ResponseJsonExample");
                hardcodedRequestsSection.InnerHtml = Data.ReturnTypeMockJson;
                childJsonExamplePage.AppendChild(hardcodedRequestsSection);
            }

            return childJsonExamplePage;
        }

        protected HtmlNode CreateDescriptionNode()
        {
            if (string.IsNullOrWhiteSpace(Data.Description))
            {
                return HtmlHelpers.CreateHiddenDiv();
            }

            HtmlNode description = CreateNodeWithClass("p");
            // A pipeline is built on each call; UseAdvancedExtensions enables Markdig's extra
            // syntax, such as tables and task lists, so a Markdown description renders as HTML.
            MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
            string result = Markdig.Markdown.ToHtml(Data.Description, pipeline);
            description.InnerHtml = result;
            return description;
        }

        protected HtmlNode CreateObsoleteWarningNode()
        {
            if (!Data.IsObsolete)
            {
                return HtmlHelpers.CreateHiddenDiv();
            }

            // Bootstrap alert classes style the warning; a null ObsoleteMessage leaves only the
            // fixed prefix.
            HtmlNode warning = CreateNodeWithClass("p", "alert", "alert-warning");
            warning.InnerHtml = "Method is obsolete. " + Data.ObsoleteMessage;
            return warning;
        }

        /// <summary>
        /// Passes Doc so that every node belongs to the shared document.
        /// </summary>
        protected HtmlNode CreateNodeWithClass(string element, params string[] classes)
        {
            return HtmlHelpers.CreateNodeWithClass(Doc, element, classes);
        }
    }
}
