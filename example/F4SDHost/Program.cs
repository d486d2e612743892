// The start: a short console program that does the Matrix42 host's part for one request, and nothing more.
// It loads the stand-in database, registers the host's services, lets the extension register its own, then routes
// the request to the controller action by its RoutePrefix/Route attributes and prints what the action returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.F4SD;
using Matrix42.Contracts.Common.Security;
using Matrix42.Contracts.ServiceManagement.ServiceContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Pandora.Contracts;
using Matrix42.WebApi.Contracts;
using Matrix42.WebApi.Contracts.OData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using update4u.SPS.DataLayer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var positional = new List<string>();
        string user = null, outFile = null;
        // --user and --out each take the following argument; when either is the last argument it
        // has no value and is kept as a positional argument instead.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--user" && i + 1 < args.Length) user = args[++i];
            else if (args[i] == "--out" && i + 1 < args.Length) outFile = args[++i];
            else positional.Add(args[i]);
        }
        // Needs at least the data file, the verb and the path; a fourth positional argument is the
        // raw JSON handed to a FromBody parameter.
        if (positional.Count < 3)
        {
            Console.Error.WriteLine("usage: F4SDHost.exe <data.json> <GET|POST> \"<path?query>\" [body-json] [--user <guid>] [--out <file>]");
            return 2;
        }
        // The verb only decides whether actions marked HttpPost or those without it are searched,
        // so any verb other than POST, such as PUT, looks among the non-POST actions.
        string verb = positional[1].ToUpperInvariant();
        string body = positional.Count > 3 ? positional[3] : null;

        SPSDatabase.Load(positional[0]);
        var container = new DependencyContainer();
        // The container registers itself as the resolver, so a constructor that asks for
        // IDependencyResolver gets the same object that holds every registration.
        container.RegisterInstance(typeof(IDependencyResolver), container);
        container.RegisterInstance(typeof(IJournalService), new JournalService());
        container.RegisterInstance(typeof(IEnumerationProvider), new EnumerationProvider());
        // The host's own services are registered before the extension's registrators run, and a
        // later registration of the same type replaces an earlier one, so a registrator can
        // override them.
        Assembly plugin = typeof(F4SDM42DependencyRegistrator).Assembly;
        foreach (Type type in plugin.GetTypes().Where(type => typeof(IDependencyRegistrator).IsAssignableFrom(type) && !type.IsAbstract))
        {
            ((IDependencyRegistrator)Activator.CreateInstance(type)).Register(container, container);
        }
        // Without --user the thread principal is left as it was; a value that is not a GUID makes
        // Guid.Parse throw before any routing.
        if (user != null)
        {
            Thread.CurrentPrincipal = new M42Principal(Guid.Parse(user));
        }

        // Leading slashes are trimmed and a fixed host is prefixed so the path parses as an
        // absolute URI; '/api/x?a=1' and 'api/x?a=1' give the same request.
        var uri = new Uri("http://localhost/" + positional[2].TrimStart('/'));
        // Segments are unescaped only after splitting, e.g. 'a%20b' becomes 'a b' before matching;
        // an empty path gives one empty segment.
        string[] segments = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // The full template is the controller's prefix and the method's route joined by '/', with
        // outer slashes trimmed.
        var actions = from type in plugin.GetTypes()
                      where typeof(ApiController).IsAssignableFrom(type) && type.IsDefined(typeof(RoutePrefixAttribute))
                      from method in type.GetMethods()
                      where method.IsDefined(typeof(RouteAttribute)) && method.IsDefined(typeof(HttpPostAttribute)) == (verb == "POST")
                      let template = (type.GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/" + method.GetCustomAttribute<RouteAttribute>().Template).Trim('/')
                      orderby template.Contains("{")
                      select new { type, method, template };
        // The first template that matches wins: its action runs and Main returns inside the loop.
        foreach (var action in actions)
        {
            Dictionary<string, string> routeValues = MatchRoute(action.template, segments);
            if (routeValues == null)
            {
                continue;
            }

            // Uses the first constructor that reflection reports; each parameter gets the instance
            // registered for exactly its type, or null when none is.
            ConstructorInfo constructor = action.type.GetConstructors().First();
            var controller = (ApiController)constructor.Invoke(constructor.GetParameters().Select(parameter => container.TryGet(parameter.ParameterType)).ToArray());
            controller.Request = new HttpRequestMessage(new HttpMethod(verb), uri);
            // Query names compare case-insensitively and a repeated name keeps its first value,
            // e.g. '?top=5&Top=9' gives top = "5".
            Dictionary<string, string> query = controller.Request.GetQueryNameValuePairs()
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
            object[] arguments = action.method.GetParameters().Select(parameter => Bind(parameter, routeValues, query, body)).ToArray();

            object result;
            try
            {
                // Reflection wraps an exception thrown by the action in TargetInvocationException,
                // which the catch below unwraps.
                result = action.method.Invoke(controller, arguments);
                if (result is Task task)
                {
                    await task;
                    // A Task<T> result is read from its Result property after awaiting; a plain
                    // Task yields null, printed as JSON null.
                    result = action.method.ReturnType.IsGenericType ? action.method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }
            }
            catch (Exception exception)
            {
                exception = (exception as TargetInvocationException)?.InnerException ?? exception;
                // Only UnauthorizedAccessException maps to 401; any other exception is reported as
                // 500, and both exit with 1.
                Console.WriteLine((exception is UnauthorizedAccessException ? "401 Unauthorized: " : "500 InternalServerError: ") + exception.Message);
                return 1;
            }
            // An IHttpActionResult is executed to a full HTTP response; any other return value is
            // printed as indented JSON.
            if (result is IHttpActionResult actionResult)
            {
                await PrintResponse(await actionResult.ExecuteAsync(CancellationToken.None), outFile);
            }
            else
            {
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            }
            return 0;
        }
        Console.Error.WriteLine($"404 NotFound: no action for {verb} {uri.AbsolutePath}");
        return 1;
    }

    /// <summary>
    /// Gives null when the segment counts differ or a literal part differs, ignoring case;
    /// otherwise each {name} part maps to its segment, e.g. 'api/tickets/{id}' against
    /// api/Tickets/42 gives id = "42".
    /// </summary>
    private static Dictionary<string, string> MatchRoute(string template, string[] segments)
    {
        string[] parts = template.Split('/');
        if (parts.Length != segments.Length)
        {
            return null;
        }
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].StartsWith("{")) values[parts[i].Trim('{', '}')] = segments[i];
            else if (!string.Equals(parts[i], segments[i], StringComparison.OrdinalIgnoreCase)) return null;
        }
        return values;
    }

    /// <summary>
    /// Binding order: FromBody JSON, then ODataQueryOptions, then a route value and then a query
    /// value named like the parameter, then the declared default, then the type's default.
    /// </summary>
    private static object Bind(ParameterInfo parameter, Dictionary<string, string> routeValues, Dictionary<string, string> query, string body)
    {
        Type type = parameter.ParameterType;
        if (parameter.IsDefined(typeof(FromBodyAttribute)))
        {
            return JsonConvert.DeserializeObject(body ?? "null", type);
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ODataQueryOptions<>))
        {
            object options = Activator.CreateInstance(type);
            // Only $filter is copied into the options; other query values are not read here.
            type.GetProperty("Filter").SetValue(options, query.TryGetValue("$filter", out string filter) ? filter : null);
            return options;
        }
        // A route value hides a query value of the same name; both lookups ignore case.
        if (routeValues.TryGetValue(parameter.Name, out string text) || query.TryGetValue(parameter.Name, out text))
        {
            // A value that cannot be converted to the parameter type is dropped, so the parameter
            // falls back to its default instead of failing the request.
            try { return new JValue(text).ToObject(type); }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException) { }
        }
        if (parameter.HasDefaultValue && parameter.DefaultValue != null)
        {
            // An enum default is stored in metadata as its underlying number, so Enum.ToObject
            // turns it back into the enum value.
            return type.IsEnum ? Enum.ToObject(type, parameter.DefaultValue) : parameter.DefaultValue;
        }
        // Value types get their zero value, such as 0 or Guid.Empty; reference types and Nullable
        // types get null.
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    private static async Task PrintResponse(HttpResponseMessage response, string outFile)
    {
        Console.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
        if (response.Content == null)
        {
            return;
        }
        string mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        Console.WriteLine("Content-Type: " + mediaType);
        // Text types and any media type ending in json, such as application/json, are printed as
        // text; anything else is read as bytes.
        if (mediaType.StartsWith("text/") || mediaType.EndsWith("json"))
        {
            Console.WriteLine(await response.Content.ReadAsStringAsync());
            return;
        }
        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
        // Without --out the bytes are only counted; with it the file is overwritten.
        if (outFile != null)
        {
            File.WriteAllBytes(outFile, bytes);
        }
        Console.WriteLine($"{bytes.Length} bytes" + (outFile != null ? " written to " + outFile : " (use --out <file> to keep them)"));
    }
}
