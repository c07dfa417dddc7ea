using System;
using System.Collections.Generic;

namespace WCFRestHelpPageGenerator
{
    internal class GeneratorResult
    {
        public GeneratorResult(string servicePageHTML)
        {
            ServicePageHTML = servicePageHTML;
        }

        public string ServicePageHTML { get;  }

        /// <summary>
        /// tuple item1 = method name
        /// tuple item2 = method HTML
        /// </summary>
        public List<Tuple<string, string>> MethodsHTMLs { get; } = new List<Tuple<string, string>>();
    }
}
