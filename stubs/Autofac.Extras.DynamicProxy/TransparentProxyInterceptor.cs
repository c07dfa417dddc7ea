// Stand-in for Autofac.Extras.DynamicProxy (not served): the last interceptor of a proxy made by
// InterceptTransparentProxy, which calls the intercepted method on the transparent proxy itself.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;

namespace Autofac.Extras.DynamicProxy
{
    class TransparentProxyInterceptor : IInterceptor
    {
        readonly object _transparentProxy;

        public TransparentProxyInterceptor(object transparentProxy)
        {
            _transparentProxy = transparentProxy;
        }

        public void Intercept(IInvocation invocation)
        {
            try
            {
                invocation.ReturnValue = invocation.Method.Invoke(_transparentProxy, invocation.Arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
