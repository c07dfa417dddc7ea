// Stand-in for PostSharp (not served): PostSharp.Aspects.AspectInfo, handed to CompileTimeInitialize.
namespace PostSharp.Aspects
{
    public class AspectInfo
    {
    }
}
