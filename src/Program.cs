/*
 * Hosts the telsanex service in-process with WCF's web model. Open builds a WebServiceHost for the
 * telsanex class, binds the Itelsanex contract at the base address with a binding that hands every
 * request body over raw, adds a behavior that answers WebFaultException with a bare HTTP status,
 * and opens the host. Main opens it at the first argument or a localhost default and then blocks;
 * the test fixture calls Open itself and closes the host afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Telsanex
{
    /// <summary>
    /// Self-hosting start that plays IIS's part: serves telsanex at a base URL until stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0] : "http://localhost:8080/";
            using (var host = Open(baseUrl))
            {
                Console.WriteLine("telsanex serving at " + baseUrl + " (Ctrl+C to stop)");
                // Sleep with Timeout.Infinite never returns, so the host serves on its own threads
                // until the process is ended.
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        public static WebServiceHost Open(string baseUrl)
        {
            // Mono's System.Data lacks OdbcMetaData.xml, which OdbcConnection.GetSchema needs: take it from System.Data.Odbc.dll
            AppDomain.CurrentDomain.ResourceResolve += (sender, e) => e.Name == "System.Data.Odbc.OdbcMetaData.xml"
                ? Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Data.Odbc.dll"))
                : null;

            // WebServiceHost gives its endpoints the web HTTP behavior when it opens, so requests
            // are dispatched by URI and verb.
            var host = new WebServiceHost(typeof(telsanex), new Uri(baseUrl));
            var binding = new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper() };
            // The empty relative address puts the contract's routes directly under the base URL.
            var endpoint = host.AddServiceEndpoint(typeof(Itelsanex), binding, "");
            // The behavior adds its error handler while the dispatcher is being built, so it has
            // to be in place before host.Open.
            endpoint.Behaviors.Add(new WebFaultHandler());
            host.Open();
            // The caller owns the open host: Main disposes it through using, and the test fixture
            // closes it.
            return host;
        }

        // Login and the create routes read the raw request body, whatever its content type.
        private class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }

        // Answers a WebFaultException with its status code (Mono's WCF does not know the stand-in class).
        private class WebFaultHandler : IErrorHandler, IEndpointBehavior
        {
            public bool HandleError(Exception error)
            {
                // Returning true marks a WebFaultException as handled; other exceptions keep WCF's
                // default handling.
                return error is WebFaultException;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                var webFault = error as WebFaultException;
                if (webFault == null) return;
                // The reply is an empty message that carries only the exception's status, e.g. 401
                // for HttpStatusCode.Unauthorized.
                fault = Message.CreateMessage(version, null);
                fault.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = webFault.StatusCode };
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
            }

            /// <summary>
            /// The remaining hooks stay empty, since only the dispatch side needs the handler.
            /// </summary>
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }
    }
}
