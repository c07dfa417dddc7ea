using System;
using System.Web;

namespace WCFRestHelpGenerator.Generator
{
    /// <summary>
    /// Looks up a ready-made instance for a type, wrapped in a PreMadeObjectResult.
    /// </summary>
    public interface IPreMadeObjectFinder
    {/// <summary>
     /// Go find the instance of a type ifthe implementing class has them organized in a dictionary or whatever.
     /// </summary>
     /// <param name="type"></param>
        PreMadeObjectResult FindInstanceIfAvailable(System.Type type);
    }
}
