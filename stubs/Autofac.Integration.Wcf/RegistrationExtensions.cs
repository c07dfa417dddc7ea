// Stand-in for Autofac.Integration.Wcf (not served): UseWcfSafeRelease, which closes a released
// WCF communication object, or aborts it when it is faulted or closing fails.
using System.ServiceModel;
using Autofac.Builder;

namespace Autofac.Integration.Wcf
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> UseWcfSafeRelease<TLimit, TActivatorData, TRegistrationStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> registration)
        {
            return registration.OnRelease(instance => CloseOrAbort(instance as ICommunicationObject));
        }

        static void CloseOrAbort(ICommunicationObject communicationObject)
        {
            if (communicationObject == null)
                return;
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
                return;
            }
            try
            {
                communicationObject.Close();
            }
            catch
            {
                communicationObject.Abort();
            }
        }
    }
}
