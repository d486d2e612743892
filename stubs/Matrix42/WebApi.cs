// Stand-in for the Matrix42 host's web API contracts (Matrix42.WebApi.Contracts): not the real product.
// It holds only the members the extension calls; the example host routes requests by these attributes.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Matrix42.WebApi.Contracts
{
    public abstract class ApiController
    {
        public HttpRequestMessage Request { get; set; }

        protected virtual IHttpActionResult ResponseMessage(HttpResponseMessage response) => new ResponseMessageResult(response);
    }

    public interface IHttpActionResult
    {
        Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken);
    }

    public class StatusCodeResult : IHttpActionResult
    {
        public StatusCodeResult(HttpStatusCode statusCode) { StatusCode = statusCode; }

        public HttpStatusCode StatusCode { get; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken) => Task.FromResult(new HttpResponseMessage(StatusCode));
    }

    public class ResponseMessageResult : IHttpActionResult
    {
        public ResponseMessageResult(HttpResponseMessage response) { Response = response; }

        public HttpResponseMessage Response { get; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken) => Task.FromResult(Response);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RoutePrefixAttribute : Attribute
    {
        public RoutePrefixAttribute(string prefix) { Prefix = prefix; }

        public string Prefix { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string template) { Template = template; }

        public string Template { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HttpGetAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class HttpPostAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromUriAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromBodyAttribute : Attribute { }

    public enum OperationType { Query }

    [AttributeUsage(AttributeTargets.Method)]
    public class OperationTypeAttribute : Attribute
    {
        public OperationTypeAttribute(OperationType type) { }
    }
}

namespace Matrix42.WebApi.Contracts.OData
{
    public class ODataQueryOptions<T>
    {
        /// <summary>The raw $filter text of the request.</summary>
        public string Filter { get; set; }
    }
}

namespace Matrix42.Services.Description.Contracts
{
    public enum DisplayNameTypes { Pattern }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisplayNameAttribute : Attribute
    {
        public string Name { get; set; }
        public DisplayNameTypes Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IdentifierAttribute : Attribute { }
}
