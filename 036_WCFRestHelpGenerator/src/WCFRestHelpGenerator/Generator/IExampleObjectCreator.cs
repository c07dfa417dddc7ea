using System;

namespace WCFRestHelpGenerator.Generator
{
    /// <summary>
    /// Supplies instances of a type filled with data, for showing example objects.
    /// </summary>
    public interface IExampleObjectCreator
    {/// <summary>
     /// Creates an instance of the type provided with data inserted.
     /// </summary>
     /// <param name="type">type of the object</param>
     /// <returns></returns>
        object CreateInstanceOfType(System.Type type);
    }
}
