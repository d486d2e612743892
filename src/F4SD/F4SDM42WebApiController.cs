/*
 * Exposes HTTP endpoints that pass ticket, ticket-count, relation, role-membership and pick-list
 * queries to a helper service, plus a liveness check and endpoints for log level and log
 * retrieval. Most GET actions first replace their bound parameters with values read straight from
 * the query string through the QueryValue overloads. They then split list inputs (comma-separated
 * keys, pipe-separated queue pairs) into lists and forward them, returning an empty result object
 * when the helper returns null. Each construction stores its dependencies, publishes itself as
 * defaultInstance and runs a lock-guarded logging setup once. Pick lists are built locally from a
 * DataTable by picking the value and display columns.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using Matrix42.Common;
using Matrix42.Contracts.Common.Security;
using Matrix42.Contracts.ServiceManagement.EntityContracts;
using Matrix42.Contracts.ServiceManagement.ServiceContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Pandora.Contracts;
using Matrix42.WebApi.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using update4u.SPS.Utility.GlobalConfiguration;
using static LORDALIX.F4SD.F4SDHelperService;

namespace LORDALIX.F4SD
{
    [RoutePrefix("api/C4ITF4SDWebApi")]
    public class F4SDM42WebApiController : ApiController
    {
      /// <summary>
      /// Body of the POST role-count endpoint. The lists start out empty, but a client can still
      /// send explicit nulls or no body at all, and the action copes with both.
      /// </summary>
      public class TicketOverviewCountsByRolesRequest
      {
        public List<Guid> RoleGuids { get; set; } = new List<Guid>();
        public string Sid { get; set; }
        public List<string> Keys { get; set; } = new List<string>();
        public int? QueueOption { get; set; }
        public string Queues { get; set; }
      }

    /// <summary>
    /// Serializes EnsureInitialized when several controllers are constructed at the same time, so
    /// the static flag is checked and set under one lock.
    /// </summary>
    private static readonly object initLock = new object();
    public static bool IsInitialized { get; private set; } = false;
    /// <summary>
    /// Reassigned by every constructor call, so it holds the most recently created controller and
    /// not a fixed singleton.
    /// </summary>
    public static F4SDM42WebApiController defaultInstance;
    internal readonly GlobalConfigurationProvider _globalConfigurationProvider;
    private readonly IDependencyResolver _resolver;
    private readonly IEnumerationProvider _enumerationProvider;
    private readonly F4SDHelperService _f4sdHelperService;

    /// <summary>
    /// Scheme plus authority of the current request; the authority includes the port only when it
    /// is not the scheme's default. Returns empty when there is no request, for example during
    /// construction.
    /// </summary>
    public string BaseUrl
    {
      get
        {
            if (Request?.RequestUri is { } uri)
            {
                return uri.Scheme + Uri.SchemeDelimiter + uri.Authority;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Appends the fixed service path to BaseUrl; with no request it is only that path, starting at
    /// its leading slash.
    /// </summary>
    public string EndpointBaseUrl => $"{BaseUrl}/m42Services/api/c4itf4sdwebapi";

    /// <summary>
    /// Rejects null dependencies before publishing this instance as defaultInstance or touching the
    /// logger.
    /// </summary>
    public F4SDM42WebApiController(IDependencyResolver resolver, IEnumerationProvider enumerationProvider)
        : base()
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _enumerationProvider = enumerationProvider ?? throw new ArgumentNullException(nameof(enumerationProvider));

            defaultInstance = this;

            _globalConfigurationProvider = GlobalConfigurationProvider.Instance;

            _f4sdHelperService = new F4SDHelperService();

            EnsureInitialized();
        }

    /// <summary>
    /// Creates the file log manager and logs assembly info only when neither this controller nor
    /// the logs controller has done so already, so whichever is constructed first does the setup.
    /// Exceptions are swallowed. If one occurs before the flag is set, the flag stays false and the
    /// next construction tries again.
    /// </summary>
    private static void EnsureInitialized()
        {
            try
            {
                lock (initLock)
                {
                    if (IsInitialized || F4SDM42LogsWebApiController.IsInitialized)
                        return;

                    Assembly thisAssembly = Assembly.GetExecutingAssembly();
                    cLogManagerFile.CreateInstance(startLogImmediately: true, executingAssembly: thisAssembly);
                    MethodBase currentMethod = MethodBase.GetCurrentMethod();
                    cLogManager.LogMethodBegin(currentMethod);
                    cLogManager.DefaultLogger.LogAssemblyInfo(thisAssembly);

                    // first initalization
                    IsInitialized = true;

                    cLogManager.LogMethodEnd(currentMethod);
                }
            }
            catch
            {
                // drin lassen!
            }
        }

        /// <summary>
        /// Returns the resolver's service, or throws InvalidOperationException naming the type when
        /// it is not registered. Callers therefore never get null.
        /// </summary>
        private T GetRequiredService<T>() where T : class
            {
                var service = _resolver.TryGet<T>();

                if (service != null)
                {
                    return service;
                }

                throw new InvalidOperationException($"Required Matrix42 service is not registered: {typeof(T).FullName}");
            }

    internal IJournalService GetJournalService()
            {
                return GetRequiredService<IJournalService>();
            }
  [Route("getDirectLinkCreateTicket")]
      [HttpGet]
      public async Task<F4SDHelperService.DirectLink> getDirectLinkCreateTicket([FromUri] string sid = "", [FromUri] string assetname = "")
      {
          await Task.Delay(0);
          sid = QueryValue(sid, "sid");
          assetname = QueryValue(assetname, "assetname");
          // A null link from the helper becomes an empty DirectLink, so clients never receive a
          // null body.
          return await _f4sdHelperService.getDirectLinkCreateTicket(sid, assetname) ?? new F4SDHelperService.DirectLink();
      }
  [Route("getDirectLinkF4SD")]
      [HttpGet]
      public async Task<string> getDirectLinkF4SD([FromUri] Guid eoid, [FromUri] string type)
      {
          // A query value that does not parse as a Guid leaves the bound eoid unchanged.
          eoid = QueryValue(eoid, "eoid");
          type = QueryValue(type, "type");
          return await _f4sdHelperService.getDirectLinkF4SD(eoid, type) ?? string.Empty;
      }

    [Route("getTicketList")]
    [HttpGet]
    public async Task<List<cF4SDTicketSummary>> getTicketList([FromUri] string sid, [FromUri] int hours, [FromUri] int queueoption = 0, [FromUri] string queues = "")
      {
          sid = QueryValue(sid, "sid");
          hours = QueryValue(hours, "hours");
          queueoption = QueryValue(queueoption, "queueoption");
          queues = QueryValue(queues, "queues");
          // Malformed queue entries are dropped by ParseQueues, not reported, so a bad queue
          // string means fewer queues, not an error.
          var selectedQueues = ParseQueues(queues);
          return await _f4sdHelperService.getTicketListByUser(sid, hours, queueoption, selectedQueues) ?? new List<cF4SDTicketSummary>();
      }
    [Route("getTicketDetails")]
    [HttpGet]
    public async Task<cF4SDTicket> getTicketDetails([FromUri] Guid objectId)
      {
          objectId = QueryValue(objectId, "objectId");
          // Asks for a one-element list and returns the first match. When nothing is found, it
          // returns a placeholder carrying only the requested id.
          var tickets = await _f4sdHelperService.getTicketDetails(new List<Guid> { objectId });
          if (tickets?.Count > 0)
              return tickets[0];
          return new cF4SDTicket() { TicketObjectId = objectId };
      }
    [Route("getTicketHistory")]
    [HttpGet]
    public async Task<List<cF4SDTicket.cTicketJournalItem>> getTicketHistory([FromUri] Guid objectId)
      {
          objectId = QueryValue(objectId, "objectId");
          return await _f4sdHelperService.GetJournalEntries(objectId) ?? new List<cF4SDTicket.cTicketJournalItem>();
      }

    [Route("getTicketOverviewCounts")]
    [HttpGet]
    public async Task<F4SDHelperService.TicketOverviewCountsResult> getTicketOverviewCounts(
      [FromUri] string sid,
      [FromUri] string scope = "personal",
      [FromUri] string keys = "",
      [FromUri] int queueoption = 0,
      [FromUri] string queues = "")
      {
          sid = QueryValue(sid, "sid");
          scope = QueryValue(scope, "scope");
          keys = QueryValue(keys, "keys");
          queueoption = QueryValue(queueoption, "queueoption");
          queues = QueryValue(queues, "queues");
          // Splits on commas, trims and drops blanks, so " a, ,b,," gives ["a","b"]. Unlike the
          // POST variant, duplicates are kept here.
          var selectedKeys = (keys ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(key => key.Trim())
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToList();
          var selectedQueues = ParseQueues(queues);
          return await _f4sdHelperService.getTicketOverviewCounts(sid, scope, selectedKeys, queueoption, selectedQueues)
            ?? new F4SDHelperService.TicketOverviewCountsResult();
      }

    [Route("getTicketOverviewCountsByRoles")]
    [HttpPost]
    public async Task<F4SDHelperService.TicketOverviewCountsByRoleResult> getTicketOverviewCountsByRoles(
      [FromBody] TicketOverviewCountsByRolesRequest request)
      {
          // Blank keys are dropped, the rest trimmed and de-duplicated ignoring case, so
          // ["Open","open "," "] gives ["Open"] (the first spelling wins).
          var keys = (request?.Keys ?? new List<string>())
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
          // Empty Guids are removed, as are repeated role ids.
          var roleIds = (request?.RoleGuids ?? new List<Guid>())
            .Where(roleId => roleId != Guid.Empty)
            .Distinct()
            .ToList();
          var selectedQueues = ParseQueues(request?.Queues ?? string.Empty);

          // With no body, Sid reaches the helper as null and QueueOption as 0.
          return await _f4sdHelperService.getTicketOverviewCountsByRoles(
            request?.Sid,
            roleIds,
            keys,
            request?.QueueOption ?? 0,
            selectedQueues) ?? new F4SDHelperService.TicketOverviewCountsByRoleResult();
      }

    [Route("getTicketOverviewRelations")]
    [HttpGet]
    public async Task<List<F4SDHelperService.TicketOverviewRelationDto>> getTicketOverviewRelations(
      [FromUri] string sid,
      [FromUri] string scope = "personal",
      [FromUri] string key = "",
      [FromUri] int count = 0,
      [FromUri] int queueoption = 0,
      [FromUri] string queues = "")
      {
          sid = QueryValue(sid, "sid");
          scope = QueryValue(scope, "scope");
          key = QueryValue(key, "key");
          count = QueryValue(count, "count");
          queueoption = QueryValue(queueoption, "queueoption");
          queues = QueryValue(queues, "queues");
          var selectedQueues = ParseQueues(queues);
          return await _f4sdHelperService.getTicketOverviewRelations(sid, scope, key, count, queueoption, selectedQueues)
            ?? new List<F4SDHelperService.TicketOverviewRelationDto>();
      }

    [Route("getPickup/{name}")]
    [HttpGet]
    public async Task<EntityEnumeration> getPickup(
            [FromUri] string name,
            [FromUri] EntityEnumerationVisibilityMode mode = default,
            [FromUri] int group = -1)
      {
          await Task.Delay(0);
          name = QueryValue(name, "name");
          mode = QueryValue(mode, "mode");
          group = QueryValue(group, "group");
          // GetEnumeration throws when the enumeration or a usable value column is missing, so
          // such requests fail rather than returning an empty list.
          var enumeration = GetEnumeration(name, mode);
          var values = enumeration.Values;
          // Rows that have no StateGroup extension always pass. Rows that have one pass only when
          // its parsed value equals group. With group=2, a row with StateGroup "2" stays and one
          // with "3" is removed.
          if (group > -1)
          {
              values = values.Where(row => !((Dictionary<string, object>)row.Extentions).TryGetValue("StateGroup", out var stateGroup) || ConvertHelper.ParseInt(stateGroup, 0) == group).ToArray();
          }
          // Each value's extensions hold every column of its row. They are cut down to the
          // "position" key (matched ignoring case, original spelling kept) to keep the response
          // small.
          var columns = new[] { "position" };
          foreach (var item in values)
          {
              item.Extentions = ((Dictionary<string, object>)item.Extentions)
                  .Where(x => columns.Contains(x.Key.ToLower()))
                  .ToDictionary(x => x.Key, x => x.Value);
          }
          return new EntityEnumeration
          {
              Name = enumeration.Name,
              Values = values.ToArray()
          };
      }

    [Route("getMyRoleMemberships")]
    [HttpGet]
    public async Task<object> getMyRoleMemberships()
      {
          // Resolved from the thread principal. Guid.Empty means no Matrix42 identity, which is
          // reported as unauthorized instead of querying with an empty id.
          var currentUserId = GetCurrentUserId();
          if (currentUserId == Guid.Empty)
          {
              throw new UnauthorizedAccessException("Cannot determine the interactive Matrix42 user.");
          }

          var userCondition = AsqlHelper.BuildInCondition("ID", new[] { currentUserId });
          return await _f4sdHelperService.UserPermissionsInfo(userCondition)
            ?? new UserPermissionsInfo();
      }

    [Route("getRoleMemberships")]
    [HttpGet]
    public async Task<object> getRoleMemberships([FromUri] string sid = "", [FromUri] string upn = "", [FromUri] Guid? id = null)
      {
          sid = QueryValue(sid, "sid");
          upn = QueryValue(upn, "upn");
          id = QueryValue(id, "id");
          // Precedence is id, then sid, then upn. When none is given, an empty UserPermissionsInfo
          // is returned without calling the helper.
          string userCondition = "";
          if (id != null && id != Guid.Empty)
              userCondition = AsqlHelper.BuildInCondition("ID", new Guid[] { id.Value });
          else if (!string.IsNullOrEmpty(sid))
              userCondition = AsqlHelper.BuildInCondition("Accounts.T(SPSAccountClassAD).Sid", new string[] { sid });
          else if (!string.IsNullOrEmpty(upn))
              userCondition = AsqlHelper.BuildInCondition("Accounts.T(SPSAccountClassAD).UserPrincipalName", new string[] { upn });

          if (!string.IsNullOrEmpty(userCondition))
          {
              return await _f4sdHelperService.UserPermissionsInfo(userCondition) ?? new UserPermissionsInfo();
          }
          else
          {
              return new UserPermissionsInfo();
          }
      }

    /// <summary>
    /// The value column is the one named "Value", or else the first integer-typed column not named
    /// Hidden, Position or StateGroup. The display column falls back from DisplayString to
    /// DisplayExpression, then Name, then the value column itself. Hidden is true only when a
    /// Hidden column exists and its value parses to 1. Every column of the row is copied into
    /// Extentions.
    /// </summary>
    private EntityEnumeration GetEnumeration(string name, EntityEnumerationVisibilityMode mode)
      {
          name = name?.Trim();

          var dataTable = _enumerationProvider.GetEnumeration(name, GetVisibilityFilter(mode));
          if (dataTable == null)
          {
              throw new InvalidOperationException($"Enumeration '{name}' was not found.");
          }

          var valueColumn = FindColumn(dataTable, "Value") ?? FindNumericColumn(dataTable);
          if (string.IsNullOrEmpty(valueColumn))
          {
              throw new InvalidOperationException($"Enumeration '{name}' does not contain a numeric value column.");
          }

          var displayColumn = FindColumn(dataTable, "DisplayString")
                              ?? FindColumn(dataTable, "DisplayExpression")
                              ?? FindColumn(dataTable, "Name")
                              ?? valueColumn;
          var hiddenColumn = FindColumn(dataTable, "Hidden");

          var values = dataTable.Rows
              .Cast<DataRow>()
              .Select(row => new EntityEnumerationValue
              {
                  Value = ConvertHelper.ParseInt(row[valueColumn], 0),
                  DisplayString = Convert.ToString(row[displayColumn]),
                  Hidden = hiddenColumn != null && ConvertHelper.ParseInt(row[hiddenColumn], 0) == 1,
                  Extentions = dataTable.Columns
                      .Cast<DataColumn>()
                      .ToDictionary(column => column.ColumnName, column => row[column])
              })
              .ToArray();

          return new EntityEnumeration
          {
              Name = name,
              Values = values
          };
      }

    /// <summary>
    /// Converts the mode into the provider's filter: true for only hidden, false for only visible,
    /// null for no filtering.
    /// </summary>
    private static bool? GetVisibilityFilter(EntityEnumerationVisibilityMode mode)
      {
          switch (mode)
          {
              case EntityEnumerationVisibilityMode.OnlyHidden:
                  return true;
              case EntityEnumerationVisibilityMode.OnlyVisible:
                  return false;
              default:
                  return null;
          }
      }

    /// <summary>
    /// Matches ignoring case but returns the table's own spelling of the name, so later row[column]
    /// lookups use the exact name.
    /// </summary>
    private static string FindColumn(DataTable dataTable, string columnName)
      {
          return dataTable.Columns.Cast<DataColumn>().FirstOrDefault(column => string.Equals(column.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))?.ColumnName;
      }

    private static string FindNumericColumn(DataTable dataTable)
      {
          var excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
          {
              "Hidden",
              "Position",
              "StateGroup"
          };

          return dataTable.Columns.Cast<DataColumn>()
              .FirstOrDefault(column => !excludedNames.Contains(column.ColumnName) && IsNumericType(column.DataType))
              ?.ColumnName;
      }

    /// <summary>
    /// Covers only integer types. Decimal, float and double columns are never chosen as the value
    /// column by FindNumericColumn.
    /// </summary>
    private static bool IsNumericType(Type type)
      {
          return type == typeof(byte)
                 || type == typeof(short)
                 || type == typeof(int)
                 || type == typeof(long)
                 || type == typeof(sbyte)
                 || type == typeof(ushort)
                 || type == typeof(uint)
                 || type == typeof(ulong);
      }

    /// <summary>
    /// Prefers the interactive principal's user id over the principal's own identity and returns
    /// Guid.Empty when neither is available.
    /// </summary>
    private static Guid GetCurrentUserId()
      {
          return (Thread.CurrentPrincipal as IM42Principal)?.InteractivePrincipal?.M42Identity?.UserFragmentID
              ?? (Thread.CurrentPrincipal as IM42Principal)?.M42Identity?.UserFragmentID
              ?? Guid.Empty;
      }

    /// <summary>
    /// Matches the parameter name ignoring case; when a name repeats, the first occurrence wins.
    /// When the name is absent, FirstOrDefault yields a default pair whose Value is null. A missing
    /// Request also yields null.
    /// </summary>
    private string GetQueryValue(string name)
      {
          return Request?.GetQueryNameValuePairs()
              .FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
              .Value;
      }

    /// <summary>
    /// Precedence is the raw query value, then the bound value, then an empty string, so the result
    /// is never null.
    /// </summary>
    private string QueryValue(string value, string name)
      {
          return GetQueryValue(name) ?? value ?? string.Empty;
      }

    /// <summary>
    /// A query value that is missing or does not parse keeps the bound value, so "count=abc" leaves
    /// count at its default of 50.
    /// </summary>
    private int QueryValue(int value, string name)
      {
          return int.TryParse(GetQueryValue(name), out var parsedValue) ? parsedValue : value;
      }

    private Guid QueryValue(Guid value, string name)
      {
          return Guid.TryParse(GetQueryValue(name), out var parsedValue) ? parsedValue : value;
      }

    private Guid? QueryValue(Guid? value, string name)
      {
          return Guid.TryParse(GetQueryValue(name), out var parsedValue) ? parsedValue : value;
      }

    /// <summary>
    /// Parses ignoring case. Enum.TryParse also accepts numeric strings, so "mode=1" selects the
    /// member whose value is 1.
    /// </summary>
    private TEnum QueryValue<TEnum>(TEnum value, string name)
            where TEnum : struct
      {
          return Enum.TryParse(GetQueryValue(name), true, out TEnum parsedValue) ? parsedValue : value;
      }

    /// <summary>
    /// Parses "name:guid" entries separated by '|', URL-decoding both halves. For example
    /// "Service%20Desk:&lt;guid&gt;|bad" gives one queue named "Service Desk", and "bad" is dropped
    /// because it has no colon. A raw colon inside a name creates three parts and drops the entry,
    /// so colons in names must be sent encoded as %3A.
    /// </summary>
    private static List<cApiM42TicketQueueInfo> ParseQueues(string queues)
      {
          return (queues ?? string.Empty)
              .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
              .Select(part =>
              {
                  var parts = part.Split(':');
                  if (parts.Length != 2)
                      return null;

                  var queueName = WebUtility.UrlDecode(parts[0]);
                  if (!Guid.TryParse(WebUtility.UrlDecode(parts[1]), out var queueId))
                      return null;

                  return new cApiM42TicketQueueInfo
                  {
                      QueueName = queueName,
                      QueueID = queueId
                  };
              })
              .Where(q => q != null)
              .ToList();
      }

    [Route("isAlive")]
    [HttpGet]
    public IHttpActionResult isAlive()
      {
          // Answers 204 with no body and asks the client to close the connection.
          HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.NoContent)
          {
              RequestMessage = Request
          };
          responseMessage.Headers.ConnectionClose = true;
          return ResponseMessage(responseMessage);
      }
    [Route("loglevel")]
    [HttpGet]
    public async Task<string> setDebugMode([FromUri] string debug = "0")
      {
          // "1" or "true" (any case) selects Trace; any other value, including empty, selects
          // Info. Returns the new level's name, or an empty string if an exception was logged.
          MethodBase CM = MethodBase.GetCurrentMethod();
          cLogManager.LogMethodBegin(CM);
          try
          {
              await Task.Delay(0);
              debug = QueryValue(debug, "debug");
              if (debug == "1" || debug.Equals("true", StringComparison.OrdinalIgnoreCase))
                  cLogManager.DefaultLogger.Manager.Level = LogLevels.Trace;
              else
                  cLogManager.DefaultLogger.Manager.Level = LogLevels.Info;

              return cLogManager.DefaultLogger.Manager.Level.ToString();
          }
          catch (Exception e)
          {
              cLogManager.LogException(e);
          }
          finally
          {
              cLogManager.LogMethodEnd(CM);
          }

          return string.Empty;

      }
    /// <summary>
    /// Delegates to the helper with the current Request. A null response becomes 204, and any
    /// exception is logged and returned as 500.
    /// </summary>
    [Route("log")]
    [HttpGet]
    public IHttpActionResult getLog([FromUri] string download = "0", [FromUri] int count = 50, [FromUri] string filter = "")
      {
          try
          {
              download = QueryValue(download, "download");
              count = QueryValue(count, "count");
              filter = QueryValue(filter, "filter");
              var result = _f4sdHelperService.privGetLog(download, count, Request, filter);
              if (result == null) return new StatusCodeResult(HttpStatusCode.NoContent);
              return new ResponseMessageResult(result);
          }
          catch (Exception e)
          {
              cLogManager.LogException(e);
              return new StatusCodeResult(HttpStatusCode.InternalServerError);
          }
      }
    }
}
