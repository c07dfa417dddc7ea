/*
 * Holds CSS class names as compile-time string constants, each equal to its own name, so
 * markup-building code and stylesheets share one spelling per class. Besides the seven names also
 * in WCFRestHelpPageGenerator.CSSClasses, it adds ExampleUri, FullUri, RequestJsonExample and
 * ResponseJsonExample.
 */
using System;
using System.Web;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using HtmlAgilityPack;

namespace WCFRestHelpGenerator.Generator
{
    static class  CSSClasses
    {
        public const string HttpMethod = "HttpMethod";
        public const string Description = "Description";
        public const string heading1 = "heading1";
        public const string MainMethodsMenuItem = "MainMethodsMenuItem";
        public const string Badge = "Badge";
        public const string MainMethodsMenuInnerItem = "MainMethodsMenuInnerItem";
        public const string Uri = "Uri";
        public const string ExampleUri = "ExampleUri";
        public const string FullUri = "FullUri";
        public const string RequestJsonExample = "RequestJsonExample";
        public const string ResponseJsonExample = "ResponseJsonExample";

    }
}
