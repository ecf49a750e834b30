// Stand-in for System.ServiceModel.Web.WebFaultException, which Mono's System.ServiceModel.Web lacks
// (validateAuth throws it). Program.Open adds the error handler that answers it with its status code.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException : Exception
    {
        public WebFaultException(HttpStatusCode statusCode) : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
