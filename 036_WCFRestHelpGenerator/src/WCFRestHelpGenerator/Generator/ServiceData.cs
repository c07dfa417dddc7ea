/*
 * Collects service metadata by reflection. GetServiceData walks an interface's public methods, and
 * GetMethodDataIfOperation keeps only those with OperationContractAttribute. UseAttributes then
 * copies the description, HTTP method, Uri template and obsolete data into a MethodData. The
 * resulting list, in enumeration order, is wrapped in a ServiceData along with the interface type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using System.Linq;
using WCFRestHelpGenerator.Extensions;

namespace WCFRestHelpGenerator.Generator
{
    public class ServiceData
    {
        public Type ServiceType { get; }
        public List<MethodData> Methods { get; } = new List<MethodData>();
        public string ServiceName { get; set; } = "";

        /// <summary>
        /// An empty or whitespace value makes HtmlBuilder use the online template and hide the
        /// full-Uri line.
        /// </summary>
        public string AbsoluteServiceUrl { get; set; } = "";

        public ServiceData(IEnumerable<MethodData> methods, Type serviceType)
        {
            Methods.AddRange(methods);
            ServiceType = serviceType;
        }
    }

    internal class ServiceDataCollector
    {
        /// <summary>
        /// If two attributes set the same field, the later one in the sequence wins; for example, a
        /// WebInvoke after a WebGet overwrites Uri and HttpMethod.
        /// </summary>
        private MethodData UseAttributes(IEnumerable<Attribute> attributes)
        {
            MethodData currentMethodData = new MethodData();
            foreach (Attribute attribute in attributes)
            {
                // Attribute.TypeId defaults to the attribute's own type, so each check matches
                // that exact attribute type only.
                if (attribute.TypeId == typeof(DescriptionAttribute))
                {
                    currentMethodData.Description = ((DescriptionAttribute)attribute).Description;
                }
                else if (attribute.TypeId == typeof(WebGetAttribute))
                {
                    currentMethodData.Uri = ((WebGetAttribute)attribute).UriTemplate;
                    // WebGet carries no method of its own, so GET is fixed here.
                    currentMethodData.HttpMethod = "GET";
                }
                else if (attribute.TypeId == typeof(WebInvokeAttribute))
                {
                    currentMethodData.Uri = ((WebInvokeAttribute)attribute).UriTemplate;
                    currentMethodData.HttpMethod = ((WebInvokeAttribute)attribute).Method;
                }
                else if (attribute.TypeId == typeof(ObsoleteAttribute))
                {
                    // Message may be null; IsObsolete alone decides whether the warning section is
                    // shown.
                    currentMethodData.ObsoleteMessage = ((ObsoleteAttribute)attribute).Message;
                    currentMethodData.IsObsolete = true;
                }
            }

            return currentMethodData;
        }

        private MethodData GetMethodDataIfOperation(MethodInfo element)
        {

            IEnumerable<Attribute> attributes = element.GetCustomAttributes();
            // Null marks a method that is not a service operation, and GetServiceData skips it.
            if (!attributes.Any(x => x.TypeId == typeof(OperationContractAttribute)))
            {
                return null;
            }

            MethodData currentMethodData = UseAttributes(attributes);
            currentMethodData.MethodName = element.Name;
            currentMethodData.ReturnType = element.ReturnType;
            currentMethodData.Parameters.AddRange(element.GetParameters());
            return currentMethodData;
        }

        public ServiceData GetServiceData(Type interfaceType)
        {
            List<MethodData> methodDatas = new List<MethodData>();
            // Null entries are filtered out before any method is inspected.
            foreach (MethodInfo element in interfaceType.GetPublicMethods().Where(x => x != null))
            {
                MethodData data = GetMethodDataIfOperation(element);
                if (data != null)
                {
                    methodDatas.Add(data);
                }
            }

            return new ServiceData(methodDatas, interfaceType);
        }
    }
}
