/*
 * Produces web service hosts that, as each host opens, add a CorsSupportBehavior to every endpoint
 * whose binding is WebHttpBinding.
 */
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace Utils
{
    public class CorsWebServiceHostFactory : WebServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(System.Type serviceType, System.Uri[] baseAddresses)
        {
            var host = base.CreateServiceHost(serviceType, baseAddresses);

            host.Opening += host_Opening;

            return host;
        }

        /// <summary>
        /// Endpoints with other bindings are left untouched; each matching endpoint gets its own
        /// behavior instance.
        /// </summary>
        private void host_Opening(object sender, System.EventArgs e)
        {
            // Apply the IEndpointBehavior to all endpoints that exist for the specified host WebHttpBinding
            foreach (var se in (sender as ServiceHost).Description.Endpoints.Where(se => se.Binding is WebHttpBinding))
            {
                se.Behaviors.Add(new CorsSupportBehavior());
            }
        }
    }
}
