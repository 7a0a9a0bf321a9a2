// Stand-in for the HttpServer web library that the EAC server hands its plug-ins: a request's query
// string and posted form, and the controller base that carries the request.
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace HttpServer
{
    /// <summary>
    /// The named fields of a query string or a posted form (names are not case-sensitive)
    /// </summary>
    public class HttpInput : NameValueCollection
    {
        public HttpInput(NameValueCollection fields)
            : base(fields)
        {
        }

        /// <summary>
        /// The fields as a JSON object of strings
        /// </summary>
        public string ToString(bool json)
        {
            return JsonConvert.SerializeObject(AllKeys.Where(k => k != null).ToDictionary(k => k, k => this[k]));
        }
    }

    public class HttpRequest
    {
        public HttpInput QueryString { get; set; }
        public HttpInput Form { get; set; }
    }
}

namespace HttpServer.MVC.Controllers
{
    public abstract class RequestController
    {
        /// <summary>
        /// The request being answered, set on a clone of the controller
        /// </summary>
        public HttpServer.HttpRequest Request { get; set; }

        public abstract object Clone();
    }
}
