namespace WCFRestHelpGenerator.Generator
{
    /// <summary>
    /// A class implementing this interface serializes object instances
    /// </summary>
    public interface ISerializer
    {/// <summary>
     /// Serializes the instance.
     /// </summary>
     /// <param name="instance">The instance.</param>
     /// <returns></returns>
        string Serialize(object instance);
    }
}
