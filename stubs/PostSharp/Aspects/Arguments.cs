// Stand-in for PostSharp (not served): PostSharp.Aspects.Arguments, the arguments of an intercepted call.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.Aspects
{
    public class Arguments : Collection<object>
    {
        public Arguments(params object[] values) : base(new List<object>(values))
        {
        }
    }
}
