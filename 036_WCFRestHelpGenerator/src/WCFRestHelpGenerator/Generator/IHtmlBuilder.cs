using System.Linq;
using System.Web;

namespace WCFRestHelpGenerator.Generator
{
    /// <summary>
    /// A class that generates a help page from the host class and is called upon by the help page endpoint to populate its http responses. 
    /// </summary>
    public interface IHtmlBuilder
    {/// <summary>
     /// Builds the help page.
     /// </summary>
     /// <param name="data">Data that has been birthed from the rest service host.</param>
     /// <returns></returns>
        string BuildHtml(ServiceData data);
    }
}
