/*
 * Small helpers for building the help page with HtmlAgilityPack.
 */
using HtmlAgilityPack;

namespace WCFRestHelpGenerator.Generator
{
    public static class HtmlHelpers
    {
        public static void SetClass(HtmlNode node, params string[] classNames)
        {
            // An empty list leaves any existing class attribute as it is.
            if (classNames.Length == 0)
            {
                return;
            }
            // SetAttributeValue replaces the whole attribute, so earlier classes are dropped.
            node.SetAttributeValue("class", string.Join(" ", classNames));
        }

        public static HtmlNode CreateNodeWithClass(HtmlDocument doc, string element, params string[] classes)
        {
            var node = doc.CreateElement(element);
            SetClass(node, classes);
            return node;
        }

        public static HtmlNode CreateHiddenDiv()
        {
            return HtmlNode.CreateNode("<div hidden ></div>");
        }

    }
}
