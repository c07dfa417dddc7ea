// Stand-in for the device server that drives the motor boards, pump laser, shutters and sensors
// of a device: request bodies sent as text/json (Utils' JsonRestClientHelperV2, which the beam
// stabilizer's pass-through client uses) are read as JSON. Mono's WCF reads that content type as
// raw, fails the operation and, under Mono, ends the process.
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace DeviceServer
{
    public class TextJsonContentType : WebContentTypeMapper, IServiceBehavior
    {
        /// <summary>
        /// Mono takes a mapper's Default as no format, so every content type is mapped: JSON and
        /// XML ones as such, any other raw, as Mono does without a mapper.
        /// </summary>
        public override WebContentFormat GetMessageFormatForContentType(string contentType)
        {
            var type = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
            if (type == "application/json" || type == "text/json")
                return WebContentFormat.Json;
            if (type == "application/xml" || type == "text/xml")
                return WebContentFormat.Xml;
            return WebContentFormat.Raw;
        }

        /// <summary>
        /// Called before the host builds its listeners from the endpoints' bindings.
        /// </summary>
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                if (endpoint.Binding is WebHttpBinding binding)
                    binding.ContentTypeMapper = this;
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
