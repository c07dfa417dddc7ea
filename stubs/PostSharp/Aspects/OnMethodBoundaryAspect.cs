// Stand-in for PostSharp (not served): PostSharp.Aspects.OnMethodBoundaryAspect. Nothing is woven,
// so the hooks run only when called directly; the base hooks do nothing, as in PostSharp.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    [Serializable]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }

        public virtual void OnException(MethodExecutionArgs args)
        {
        }

        public virtual void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
        }

        public virtual bool CompileTimeValidate(MethodBase method)
        {
            return true;
        }
    }
}
