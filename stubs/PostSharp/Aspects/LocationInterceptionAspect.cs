// Stand-in for PostSharp (not served): PostSharp.Aspects.LocationInterceptionAspect. Nothing is
// woven, so the hooks run only when called directly.
using System;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    [Serializable]
    public abstract class LocationInterceptionAspect : Attribute
    {
        public virtual bool CompileTimeValidate(LocationInfo locationInfo)
        {
            return true;
        }

        public virtual void CompileTimeInitialize(LocationInfo targetLocation, AspectInfo aspectInfo)
        {
        }

        public virtual void OnSetValue(LocationInterceptionArgs args)
        {
            args.ProceedSetValue();
        }
    }
}
