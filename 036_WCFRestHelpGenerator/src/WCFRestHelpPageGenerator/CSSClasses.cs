/*
 * Gives seven CSS class names as constants; Options.DefaultCSS_0 has selectors for HttpMethod,
 * heading1, MainMethodsMenuItem, MainMethodsMenuInnerItem, Badge and Uri.
 */
using System;

namespace WCFRestHelpPageGenerator
{
    static class CSSClasses
    {
        public const string HttpMethod = "HttpMethod";
        public const string Description = "Description";
        public const string heading1 = "heading1";
        public const string MainMethodsMenuItem = "MainMethodsMenuItem";
        public const string Badge = "Badge";
        public const string MainMethodsMenuInnerItem = "MainMethodsMenuInnerItem";
        public const string Uri = "Uri";

    }
}
