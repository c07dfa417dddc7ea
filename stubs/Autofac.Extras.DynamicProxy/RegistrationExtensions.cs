// Stand-in for Autofac.Extras.DynamicProxy (not served): InterceptTransparentProxy<T>, which wraps
// the activated transparent proxy (a WCF channel) in a Castle DynamicProxy of T whose calls pass the
// interceptors and then go on to the channel, and InterceptedBy<T>, which names an interceptor
// service for that proxy to resolve.
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Builder;
using Castle.DynamicProxy;

namespace Autofac.Extras.DynamicProxy
{
    public static class RegistrationExtensions
    {
        const string InterceptorsPropertyName = "Autofac.Extras.DynamicProxy.RegistrationExtensions.InterceptorsPropertyName";

        static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

        public static IRegistrationBuilder<TLimit, SimpleActivatorData, SingleRegistrationStyle> InterceptTransparentProxy<TLimit>(this IRegistrationBuilder<TLimit, SimpleActivatorData, SingleRegistrationStyle> registration)
            where TLimit : class
        {
            return registration.OnActivating(e =>
            {
                object interceptorTypes;
                e.Component.Metadata.TryGetValue(InterceptorsPropertyName, out interceptorTypes);
                var interceptors = ((IEnumerable<Type>)interceptorTypes ?? Enumerable.Empty<Type>())
                    .Select(t => (IInterceptor)e.Context.Resolve(t))
                    .Concat(new[] { new TransparentProxyInterceptor(e.Instance) })
                    .ToArray();
                e.ReplaceInstance(ProxyGenerator.CreateInterfaceProxyWithoutTarget(typeof(TLimit), interceptors));
            });
        }

        public static IRegistrationBuilder<object, object, object> InterceptedBy<TInterceptor>(this IRegistrationBuilder<object, object, object> builder)
            where TInterceptor : IInterceptor
        {
            object existing;
            builder.RegistrationData.Metadata.TryGetValue(InterceptorsPropertyName, out existing);
            builder.RegistrationData.Metadata[InterceptorsPropertyName] =
                ((IEnumerable<Type>)existing ?? Enumerable.Empty<Type>()).Concat(new[] { typeof(TInterceptor) }).ToArray();
            return builder;
        }
    }
}
