using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Contracts.ServiceManagement.ServiceContracts;
using update4u.SPS.DataLayer;
using update4u.SPS.DataLayer.Transaction;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Dynamic;
using System.Linq;
using LORDALIX.Logging;
using Matrix42.Common.Html;
using LORDALIX.FASD.Base;
using LORDALIX.F4SDM;
using System.Collections.Specialized;
using System.IO.Compression;
using update4u.SPS.Utility.GlobalConfiguration;
using Matrix42.Common;

namespace LORDALIX.F4SD
{
    public class F4SDHelperService
    {
        /// <summary>
        /// Action ID placed in the close link's view options in getTicketDetails, together with the
        /// object ID and type name, so that the preview page opens that action directly.
        /// </summary>
        private const string TicketCloseActionId = "51bb3283-7bd1-e511-9a82-60e327035d31";
        /// <summary>
        /// Create-link format: {0} is the web API base URL, {1} the activity type class name, and
        /// {2} the URL-encoded JSON of preset field values; the view-options part is fixed.
        /// </summary>
        private const string TicketDirectLinkCreateTemplate = "{0}/wm/app-ServiceDesk/notSet/create-object/{1}?view-options=%7B%22embedded%22:false%7D&presetParams={2}";
        /// <summary>
        /// Close-link format: {0} base URL, {1} activity object ID, {2} URL-encoded view-options
        /// JSON built per ticket in getTicketDetails.
        /// </summary>
        private const string IncidentDirectLinkCloseTemplate = "{0}/wm/app-ServiceDesk/notSet/preview-object/SPSActivityTypeIncident/{1}/0/?view-options={2}";
        /// <summary>
        /// Preview and edit formats share the argument order {0} base URL, {1} type name read from
        /// the common fragment, {2} object ID; preview is always set on details, edit only while
        /// the state is not 204.
        /// </summary>
        private const string TicketDirectLinkPreviewTemplate = "{0}/wm/app-ServiceDesk/notSet/preview-object/{1}/{2}/0/";
        private const string TicketDirectLinkEditTemplate = "{0}/wm/app-ServiceDesk/notSet/edit-object/{1}/{2}";
        /// <summary>
        /// Tokens written into the create link as the preset subject and description.
        /// WebUtility.UrlEncode leaves letters and underscores unchanged, so the tokens appear
        /// literally in the encoded link, and DirectLink returns their names so the caller can swap
        /// in real text.
        /// </summary>
        private const string placeHolderSubject = "PARAM_SUBJECT";
        private const string placeHolderDescription = "PARAM_DESCRIPTION";
        /// <summary>
        /// Base of the custom-scheme link built by getDirectLinkF4SD; the command and its arguments
        /// travel only as query parameters.
        /// </summary>
        private const string c4itf4sdmonLinkBase = "f4sdsend://localhost";
        private const string F4SDTicketTableName = "M42WPM-TICKETS-INFOS";
        private const string F4SDTicketStatusColumnName = "STATUS";
        /// <summary>
        /// Cache for ticketAndServiceRequestEnabled: null until the first read, then fixed for the
        /// rest of the process, including when the read failed.
        /// </summary>
        private static bool? ticketAndServiceRequestEnabledCache;

        // referencing the classes by guid, because they may vary in other WEBAPI systems !
        static Guid SPSUserClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSUserClassBase");
        /// <summary>
        /// Class IDs are looked up by schema name once, when the type is initialized, and every
        /// fragment load below reuses them.
        /// </summary>
        static Guid SPSAccountClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSAccountClassBase");
        static Guid SPSCommonClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSCommonClassBase");
        static Guid SPSAccountClassADID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSAccountClassAD");

        static Guid SPSActivityClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSActivityClassBase");
        static Guid SPSActivityClassIncidentID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSActivityClassIncident");
        static Guid SPSActivityClassUnitOfWorkID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSActivityClassUnitOfWork");
        static Guid SPSScCategoryClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSScCategoryClassBase");
        static Guid SPSAssetClassBaseID = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSAssetClassBase");
        /// <summary>
        /// Role class ID used as the target of the role membership request in
        /// getRoleMembershipById.
        /// </summary>
        static Guid SPSSecurityClassRole = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSSecurityClassRole");
        /// <summary>
        /// Role ID checked against a user's role memberships in UserPermissionsInfo to set IsAdmin.
        /// </summary>
        public static readonly Guid Administrators = new Guid("{A5D7B682-B211-4D94-A96D-8C57EEDAFDEA}");

        /// <summary>
        /// Yields lines lazily: the stream is created on the first MoveNext and disposed when the
        /// enumeration ends or is abandoned. The log readers call ToList so the whole file is read
        /// while their own stream is still open.
        /// </summary>
        public static IEnumerable<string> ReadLines(Func<Stream> streamProvider, Encoding encoding)
        {
            using (var stream = streamProvider())
            using (var reader = new StreamReader(stream, encoding))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Splits a query into a NameValueCollection: a leading '?' is removed, pairs are split on
        /// '&amp;', each pair on its first '=' only, and both sides are URL-decoded. Example:
        /// "?a=1&amp;b&amp;a=x%3Dy" gives a = [1, x=y] and b = [""]; empty keys are dropped and
        /// repeated keys collect all their values.
        /// </summary>
        private static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection();
            query = (query ?? string.Empty).TrimStart('?');

            if (string.IsNullOrWhiteSpace(query))
            {
                return result;
            }

            foreach (var segment in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = segment.Split(new[] { '=' }, 2);
                var key = WebUtility.UrlDecode(parts[0]);
                var value = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
                if (!string.IsNullOrEmpty(key))
                {
                    result.Add(key, value);
                }
            }

            return result;
        }

        /// <summary>
        /// Inverse of ParseQueryString: each key and value is URL-encoded, and a key with several
        /// values is written once per value, e.g. a = [1, 2] becomes "a=1&amp;a=2". A null or empty
        /// collection gives an empty string, which getDirectLinkF4SD treats as "no link".
        /// </summary>
        private static string ToQueryString(NameValueCollection queryString)
        {
            if (queryString == null || queryString.Count == 0)
            {
                return string.Empty;
            }

            return string.Join("&",
                queryString.AllKeys
                    .Where(key => !string.IsNullOrEmpty(key))
                    .SelectMany(key =>
                        (queryString.GetValues(key) ?? new[] { string.Empty })
                            .Select(value => WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value)))
            );
        }

        // GET: getDirectLink
        // get the dirctlink for a given GUID
        // REMARK : dont cache the direct link because it can be generated directly in the systemcenter -> see <systemcenter>/scripts/CmdAdditionalQuery/F4SDConfigPreview.aspx
        // Rev 2025-12-29
        internal async Task<string> getDirectLinkF4SD(Guid EOID, string type)
        {
            // Builds an f4sdsend link for a person, asset or ticket object. Only the segment of
            // type after its last dot, lowercased, picks the branch, so "Some.Namespace.Ticket"
            // and "ticket" behave alike. Each branch looks the object up by expression object ID
            // and adds a command with its arguments; an unknown type or an object that isn't found
            // adds nothing, and null is returned.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                cLogManager.LogEntry($"Generating F4SD URI for type: '{type}', GUID: '{EOID}'");
                UriBuilder linkBuilder = new UriBuilder(c4itf4sdmonLinkBase);
                // Parses the base URI's existing query so that the added parameters are merged
                // with it rather than replacing it.
                NameValueCollection query = ParseQueryString(linkBuilder.Query);

                // Type must not be null; ToLowerInvariant would throw, and the catch turns that
                // into a null link.
                switch (type.ToLowerInvariant().Split('.').Last())
                {
                    case "person":
                    case "user":
                        // The user is matched by expression object ID, while accounts are matched
                        // through Owner against the user's row ID. The SIDs of all owned accounts
                        // that have one are comma-joined, so two AD accounts give "sid1,sid2"; no
                        // accounts give an empty sids value.
                        var users = getUsersByAsql($"[Expression-ObjectId]='{EOID}'");
                        var user = users?.FirstOrDefault();
                        string sids = string.Empty;

                        if (user != null)
                        {
                            var accounts = getAccountsByAsql($"Owner='{user.Id}'");
                            sids = string.Join(",", accounts?.Where(x => !string.IsNullOrEmpty(x.Sid)).Select(x => x.Sid) ?? Array.Empty<string>());
                        }

                        // The search command is added only when the user has a display name; a
                        // user without one yields no parameters and therefore a null link.
                        if (!string.IsNullOrEmpty(user?.Name))
                        {
                            query.Add("command", "UserSidSearch");
                            query.Add("name", user.Name);
                            query.Add("sids", sids);
                        }
                        break;
                    case "asset":
                        // Only assets that are also used as computers qualify; the link carries
                        // the computer name and the NT4 domain name for the domain search.
                        var assets = getAssetsByAsql($"UsedInTypeSPSComputerType is not null AND [Expression-ObjectId]='{EOID}'");
                        var asset = assets?.FirstOrDefault();
                        if (asset != null)
                        {
                            query.Add("command", "ComputerDomainSearch");
                            query.Add("name", asset.Name);
                            query.Add("domain", asset.DomainName);
                        }
                        break;
                    case "incident":
                    case "servicerequest":
                    case "ticket":
                        // Reuses getTicketDetails, so an activity that it drops, for example one
                        // without a category, subject or incident fragment, produces no link here.
                        var ticketResult = await getTicketDetails(new List<Guid> { EOID });
                        var ticket = ticketResult?.FirstOrDefault();
                        if (ticket != null)
                        {
                            query.Add("command", "TicketSearch");
                            query.Add("tname", ticket.Name);
                            query.Add("tid", ticket.TicketObjectId.ToString());
                            // User data is added only when the ticket has an initiator; the
                            // display name and the SIDs of owned accounts are both looked up by
                            // that user's row ID.
                            if (ticket.AffectedUserId != Guid.Empty)
                            {
                                string username = getUsersByAsql($"ID = '{ticket.AffectedUserId}'")?.FirstOrDefault()?.Name;
                                var accounts = getAccountsByAsql($"Owner='{ticket.AffectedUserId}'");
                                sids = string.Join(",", accounts?.Where(x => !string.IsNullOrEmpty(x.Sid)).Select(x => x.Sid) ?? Array.Empty<string>());
                                query.Add("uname", username);
                                query.Add("sids", sids);
                            }
                        }
                        break;
                }

                linkBuilder.Query = ToQueryString(query);
                // When no branch added parameters the query is empty and null is returned instead
                // of a bare scheme link.
                return string.IsNullOrEmpty(linkBuilder.Query) ? null : linkBuilder.ToString();
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return(null);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }


        // GET: getTicketList
        // get tickets for a given user SID within the last x hours
        // Rev 2025-12-29
        internal async Task<List<cF4SDTicketSummary>> getTicketListByUser(string userSid,int hours,int queueoption,List<cApiM42TicketQueueInfo> queues)
        {
            // Lists the activities initiated by the owner of an AD account with this SID that are
            // either not in state 204 or closed within the last hours hours, limited by activity
            // type mode and queue settings. Each row costs one more query for its state through
            // GetActivityState. Rows without a ticket number or subject are skipped; an error
            // returns an empty list, not null.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                cLogManager.LogEntry($"Generating ticket list for userSid: '{userSid}', {hours} hours");

                // Task.Delay(0) returns a completed task, so this await continues synchronously;
                // all work in the method is synchronous.
                await Task.Delay(0);

                var list = new List<cF4SDTicketSummary>();

                string filter = GetActivityFilter(userSid, hours, ticketAndServiceRequestEnabled(), queueoption, queues);
                cLogManager.LogEntry("ASql Filter: " + filter);

                // IsPrimaryAccount is 1 when the SID belongs to the initiator's primary AD account
                // rather than to another of their accounts; the SID is escaped because it is
                // embedded in the column expression. AssetName falls back from computer name to
                // SIM phone number to asset name to object ID.
                DataTable sqltickets = FragmentRequestBase.SimpleLoad(SPSActivityClassBaseID, String.Format("[Expression-ObjectID] as EOID, TicketNumber, Subject, Service.ID as ServiceId, Service.Name as ServiceName, SUBQUERY(BasicSchemaObjectType as bso, bso.Name, bso.id = base.T(SPSCommonClassBase).TypeID) as ActivityType, COALESCE(T(SPSActivityClassIncident).Asset.T(SPSComputerClassBase).Name, T(SPSActivityClassIncident).Asset.T(SPSAssetClassSIMCard).PhoneNumber, T(SPSActivityClassIncident).Asset.Name, T(SPSActivityClassIncident).Asset.objectid) as AssetName, SUBQUERY(BasicSchemaObjectType AS t, t.Name, t.ID=base.T(SPSActivityClassIncident).Asset.T(SPSCommonClassBase).TypeID) as AssetCIName, CASE WHEN Initiator.PrimaryAccount.T(SPSAccountClassAd).Sid = '{0}' THEN 1 ELSE 0 END AS IsPrimaryAccount", Escape(userSid)), filter);
                // An empty result is not an error: it is logged as a warning and an empty list is
                // returned.
                if (sqltickets == null || sqltickets.Rows == null || sqltickets.Rows.Count == 0)
                {
                    cLogManager.LogEntry($"No activity entries found for userSid: '{userSid}'", LogLevels.Warn);
                    return (new List<cF4SDTicketSummary>());
                }

                for (int i = 0; i < sqltickets.Rows.Count; i++)
                {
                    var row = sqltickets.Rows[i];
                    var objectid = getGuidFromObject(row["EOID"]);
                    var TicketNumber = getStringFromObject(row["TicketNumber"]);
                    var activitytype = getStringFromObject(row["ActivityType"]);
                    var assetname = getStringFromObject(row["AssetName"]);
                    var servicename = getStringFromObject(row["ServiceName"]);
                    var assetciname = getStringFromObject(row["AssetCIName"]);
                    var subject = getStringFromObject(row["Subject"]);

                    // State comes from a separate SPSCommonClassBase load per row; a missing
                    // fragment gives (0, "") and the row is still listed.
                    var state = GetActivityState(objectid);
                    var stateId = state.Item1;
                    var stateStr = state.Item2;

                    cLogManager.LogEntry($"Activity found {i + 1}/{sqltickets.Rows.Count}: ObjectID={objectid}, TicketNumber={TicketNumber}, Subject={subject}, State={stateId}");

                    if (string.IsNullOrEmpty(TicketNumber))
                    {
                        cLogManager.LogEntry("No TicketNumber found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    // Missing asset, CI name and service only log; those fields stay empty, or
                    // Guid.Empty for the service ID, in the summary.
                    if (string.IsNullOrEmpty(assetname))
                    {
                        cLogManager.LogEntry("No AssetName found for activity entry");
                    }
                    if (string.IsNullOrEmpty(assetciname))
                    {
                        cLogManager.LogEntry("No AssetCIName found for activity entry");
                    }

                    var serviceid = getGuidFromObject(row["ServiceId"]);
                    if (serviceid == Guid.Empty)
                    {
                        cLogManager.LogEntry("no ServiceId found for activity entry");
                    }

                    if (getStringFromObject(row["AssetCIName"]) == String.Empty)
                    {
                        cLogManager.LogEntry("no AssetCIName found for activity entry");
                    }
                    if (getStringFromObject(row["Subject"]) == String.Empty)
                    {
                        cLogManager.LogEntry("no Subject found for activity entry", LogLevels.Warn);
                    }

                    // Only the value 1 marks a primary account; any other value, including null,
                    // becomes false.
                    int isPrimaryAccount = getIntFromObject(row["IsPrimaryAccount"]);

                    // A missing subject drops the row, unlike the missing asset or service checks
                    // above, which only log.
                    if (string.IsNullOrEmpty(subject))
                    {
                        cLogManager.LogEntry($"No Subject found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    list.Add(new cF4SDTicketSummary()
                    {
                        TicketObjectId = objectid,
                        Name = TicketNumber,
                        ActivityType = activitytype,
                        AssetCIName = assetciname,
                        AssetName = assetname,
                        ServiceId = serviceid,
                        ServiceName = servicename,
                        StatusId = stateId,
                        Status = stateStr,
                        Summary = subject,
                        IsPrimaryAccount = isPrimaryAccount == 1
                    });
                }

                // Ordered by ticket number in descending string order, not numeric order; numbers
                // of equal width therefore list the highest number first.
                list = list.OrderByDescending(x => x.Name).ToList();
                return list;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<cF4SDTicketSummary>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }

        }

        /// <summary>
        /// Counts overview entries per key for one user. Scope "role" (any case) counts tickets
        /// assigned to any of the user's roles; any other scope counts tickets whose recipient owns
        /// an AD account with this SID. In personal scope the two unassigned keys are counted over
        /// a separate load of role tickets without a recipient, made only if such a key is
        /// requested.
        /// </summary>
        internal async Task<TicketOverviewCountsResult> getTicketOverviewCounts(string sid, string scope, IEnumerable<string> keys, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                bool useRoleScope = string.Equals(scope, "role", StringComparison.OrdinalIgnoreCase);
                // Blank keys are removed and duplicates collapsed case-insensitively, keeping the
                // first spelling; if nothing remains, all ten default keys are used.
                var normalizedKeys = (keys ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (normalizedKeys.Count == 0)
                {
                    normalizedKeys.AddRange(TicketOverviewKeys);
                }

                var entries = await LoadTicketOverviewEntries(sid, useRoleScope, queueoption, queues);
                List<TicketOverviewEntry> unassignedEntries = null;

                if (!useRoleScope && normalizedKeys.Any(IsUnassignedOverviewKey))
                {
                    unassignedEntries = await LoadTicketOverviewUnassignedEntriesForPersonalScope(sid, queueoption, queues);
                }

                var countsByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (var key in normalizedKeys)
                {
                    if (!useRoleScope && IsUnassignedOverviewKey(key))
                    {
                        // unassignedEntries was loaded above whenever any requested key is an
                        // unassigned key, so this branch always has it in personal scope.
                        countsByKey[key] = (unassignedEntries ?? new List<TicketOverviewEntry>()).Count(entry => MatchesTicketOverviewKey(entry, key));
                        continue;
                    }

                    // Matching in MatchesTicketOverviewKey is case-sensitive after trimming, so a
                    // key differing in case from the listed names is still returned, with a count
                    // of 0.
                    countsByKey[key] = entries.Count(entry => MatchesTicketOverviewKey(entry, key));
                }

                return new TicketOverviewCountsResult
                {
                    Counts = countsByKey
                };
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                // On failure the result still serializes, with an empty counts map.
                return new TicketOverviewCountsResult();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Counts per role instead of per user. Non-empty roleGuids are used as given and sid is
        /// then ignored; otherwise the user's own roles are resolved from sid. One query loads the
        /// tickets of all roles, grouped by RecipientRoleId, so every role gets a full counts map,
        /// with zeros for roles without tickets. Unassigned keys are counted over each role's
        /// entries like every other key.
        /// </summary>
        internal async Task<TicketOverviewCountsByRoleResult> getTicketOverviewCountsByRoles(string sid, IEnumerable<Guid> roleGuids, IEnumerable<string> keys, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                var normalizedKeys = (keys ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (normalizedKeys.Count == 0)
                {
                    normalizedKeys.AddRange(TicketOverviewKeys);
                }

                var roleIds = await ResolveTicketOverviewRoleIdsAsync(sid, roleGuids);
                if (roleIds.Count == 0)
                {
                    // Without roles no filter can be built, so an empty result carrying only the
                    // default timestamp is returned.
                    return new TicketOverviewCountsByRoleResult();
                }

                var entries = await LoadTicketOverviewEntriesByRoleIds(roleIds, queueoption, queues);
                var entriesByRole = entries
                    .GroupBy(entry => entry.RecipientRoleId)
                    .ToDictionary(group => group.Key, group => group.ToList());

                var response = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                foreach (var roleId in roleIds)
                {
                    var roleEntries = entriesByRole.TryGetValue(roleId, out var foundEntries) ? foundEntries : new List<TicketOverviewEntry>();
                    var countsByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var key in normalizedKeys)
                    {
                        countsByKey[key] = roleEntries.Count(entry => MatchesTicketOverviewKey(entry, key));
                    }
                    // Role IDs are used as keys in Guid's default lowercase hyphenated form.
                    response[roleId.ToString()] = countsByKey;
                }

                return new TicketOverviewCountsByRoleResult
                {
                    GeneratedAtUtc = DateTime.UtcNow,
                    CountsByRole = response
                };
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new TicketOverviewCountsByRoleResult();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns the tickets behind one overview key as search-result DTOs, loaded with the same
        /// scope rules as getTicketOverviewCounts and ordered by CreatedDate, newest first. count
        /// above 0 keeps that many; 0 or less keeps all. A blank key returns an empty list without
        /// any query.
        /// </summary>
        internal async Task<List<TicketOverviewRelationDto>> getTicketOverviewRelations(string sid, string scope, string key, int count, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return new List<TicketOverviewRelationDto>();
                }

                bool useRoleScope = string.Equals(scope, "role", StringComparison.OrdinalIgnoreCase);
                List<TicketOverviewEntry> entries;
                if (!useRoleScope && IsUnassignedOverviewKey(key))
                {
                    entries = await LoadTicketOverviewUnassignedEntriesForPersonalScope(sid, queueoption, queues);
                }
                else
                {
                    entries = await LoadTicketOverviewEntries(sid, useRoleScope, queueoption, queues);
                }

                var filteredEntries = entries
                    .Where(entry => MatchesTicketOverviewKey(entry, key))
                    .OrderByDescending(entry => entry.CreatedDate)
                    .ToList();

                if (count > 0)
                {
                    filteredEntries = filteredEntries.Take(count).ToList();
                }

                var result = new List<TicketOverviewRelationDto>(filteredEntries.Count);
                foreach (var entry in filteredEntries)
                {
                    // Infos values are never null: missing strings become empty and an empty
                    // initiator ID becomes an empty string. StatusId holds ConvertM42State's text,
                    // e.g. state 202 gives "InProgress". UserSid and Sids both carry only the
                    // initiator's primary AD account SID. Identities always has two entries; the
                    // user entry may hold Guid.Empty.
                    var relation = new TicketOverviewRelationDto
                    {
                        Type = enumF4sdSearchResultClass.Ticket,
                        Name = entry.TicketNumber ?? string.Empty,
                        DisplayName = entry.TicketNumber ?? string.Empty,
                        id = entry.TicketId,
                        Status = enumF4sdSearchResultStatus.Ok,
                        Infos = new Dictionary<string, string>
                        {
                            ["Summary"] = entry.Summary ?? string.Empty,
                            ["StatusId"] = ConvertM42State(entry.State),
                            ["ActivityType"] = entry.ActivityType ?? string.Empty,
                            ["UserDisplayName"] = entry.InitiatorDisplayName ?? string.Empty,
                            ["UserAccount"] = entry.InitiatorAccount ?? string.Empty,
                            ["UserDomain"] = entry.InitiatorDomain ?? string.Empty,
                            ["UserSid"] = entry.InitiatorSid ?? string.Empty,
                            ["Sids"] = entry.InitiatorSid ?? string.Empty,
                            ["UserId"] = entry.InitiatorId != Guid.Empty ? entry.InitiatorId.ToString() : string.Empty,
                            ["UserGuid"] = entry.InitiatorId != Guid.Empty ? entry.InitiatorId.ToString() : string.Empty
                        },
                        Identities = new List<cF4sdIdentityEntry>
                        {
                            new cF4sdIdentityEntry { Class = enumFasdInformationClass.SystemCenterActivity, Id = entry.TicketId },
                            new cF4sdIdentityEntry { Class = enumFasdInformationClass.SystemCenterUser, Id = entry.InitiatorId }
                        }
                    };

                    result.Add(relation);
                }

                return result;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<TicketOverviewRelationDto>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Serialized as {"counts": {...}}; keys compare case-insensitively, matching the key
        /// normalization in getTicketOverviewCounts.
        /// </summary>
        public class TicketOverviewCountsResult
        {
            [JsonProperty("counts")]
            public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The timestamp defaults to the moment of creation, so even the empty result returned on
        /// failure carries one.
        /// </summary>
        public class TicketOverviewCountsByRoleResult
        {
            [JsonProperty("generatedAtUtc")]
            public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
            [JsonProperty("countsByRole")]
            public Dictionary<string, Dictionary<string, int>> CountsByRole { get; set; } = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Search-result shape for one ticket; Status defaults to Unknown, while
        /// getTicketOverviewRelations always sets Ok.
        /// </summary>
        public class TicketOverviewRelationDto
        {
            public enumF4sdSearchResultClass Type { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public Guid id { get; set; }
            public enumF4sdSearchResultStatus Status { get; set; } = enumF4sdSearchResultStatus.Unknown;
            public Dictionary<string, string> Infos { get; set; }
            public List<cF4sdIdentityEntry> Identities { get; set; }
        }

        /// <summary>
        /// One loaded activity row used to classify overview keys. Guid.Empty in RecipientId or
        /// RecipientRoleId means no individual recipient or no role; State holds the raw state
        /// value that MatchesTicketOverviewKey compares with 200 to 203.
        /// </summary>
        private sealed class TicketOverviewEntry
        {
            public Guid TicketId { get; set; }
            public string TicketNumber { get; set; }
            public string Summary { get; set; }
            public Guid InitiatorId { get; set; }
            public string InitiatorDisplayName { get; set; }
            public string InitiatorAccount { get; set; }
            public string InitiatorDomain { get; set; }
            public string InitiatorSid { get; set; }
            public Guid RecipientId { get; set; }
            public Guid RecipientRoleId { get; set; }
            public int State { get; set; }
            public DateTime CreatedDate { get; set; }
            public bool NewInformationReceived { get; set; }
            public bool ReactionTimeEscalated { get; set; }
            public bool SolutionTimeEscalated { get; set; }
            public bool IsIncident { get; set; }
            public string ActivityType { get; set; }
        }

        /// <summary>
        /// Default key set used when the caller passes no usable keys; each name must match a case
        /// in MatchesTicketOverviewKey exactly to count anything.
        /// </summary>
        private static readonly string[] TicketOverviewKeys = new[]
        {
            "TicketsNew",
            "TicketsActive",
            "TicketsCritical",
            "TicketsNewInfo",
            "IncidentNew",
            "IncidentActive",
            "IncidentCritical",
            "IncidentNewInfo",
            "UnassignedTickets",
            "UnassignedTicketsCritical"
        };

        /// <summary>
        /// Loads entries for one SID in personal or role scope. A blank SID returns an empty list
        /// before any lookup; in role scope a user without roles gets a null filter, which
        /// LoadTicketOverviewEntriesByFilter turns into an empty list.
        /// </summary>
        private async Task<List<TicketOverviewEntry>> LoadTicketOverviewEntries(string sid, bool useRoleScope, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                if (string.IsNullOrWhiteSpace(sid))
                {
                    return new List<TicketOverviewEntry>();
                }

                string filter = await BuildTicketOverviewFilterAsync(sid, useRoleScope, queueoption, queues);
                return await LoadTicketOverviewEntriesByFilter(filter);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<TicketOverviewEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Loads tickets addressed to one of the user's roles with no individual recipient, used
        /// only for the unassigned keys in personal scope. Queue settings still apply because
        /// BuildTicketOverviewFilterForRoleIds builds the base filter with them.
        /// </summary>
        private async Task<List<TicketOverviewEntry>> LoadTicketOverviewUnassignedEntriesForPersonalScope(string sid, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                if (string.IsNullOrWhiteSpace(sid))
                {
                    return new List<TicketOverviewEntry>();
                }

                var roleIds = await ResolveTicketOverviewRoleIdsAsync(sid, null);
                string filter = BuildTicketOverviewFilterForRoleIds(roleIds, null, queueoption, queues);
                if (string.IsNullOrWhiteSpace(filter))
                {
                    return new List<TicketOverviewEntry>();
                }

                // Appended after the role IN clause; every clause is joined with AND, so their
                // order doesn't change the result.
                filter += " AND Recipient IS NULL";
                return await LoadTicketOverviewEntriesByFilter(filter);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<TicketOverviewEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Shared by getTicketOverviewCountsByRoles; without any non-empty role ID the filter is
        /// null and the result empty.
        /// </summary>
        private async Task<List<TicketOverviewEntry>> LoadTicketOverviewEntriesByRoleIds(IEnumerable<Guid> roleIds, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                string filter = BuildTicketOverviewFilterForRoleIds(roleIds, null, queueoption, queues);
                return await LoadTicketOverviewEntriesByFilter(filter);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<TicketOverviewEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Runs one fragment load for the filter and maps each row to a TicketOverviewEntry. The
        /// UsedInType columns are non-null only for the activity types the object has, and they set
        /// IsIncident and ActivityType. Rows without an object ID are skipped; a blank filter or
        /// any failure gives an empty list.
        /// </summary>
        private async Task<List<TicketOverviewEntry>> LoadTicketOverviewEntriesByFilter(string filter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                if (string.IsNullOrWhiteSpace(filter))
                {
                    return new List<TicketOverviewEntry>();
                }

                var sqlTickets = FragmentRequestBase.SimpleLoad(
                    SPSActivityClassBaseID,
                    "[Expression-ObjectID] as EOID, TicketNumber, Subject, Initiator as InitiatorId, Initiator.LastName + ISNULL(', ' + Initiator.FirstName, '') as Initiator, Initiator.PrimaryAccount.T(SPSAccountClassAD).NBAccountName as InitiatorAccount, Initiator.PrimaryAccount.T(SPSAccountClassAD).Domain.NT4Name as InitiatorDomain, Initiator.PrimaryAccount.T(SPSAccountClassAD).Sid as InitiatorSid, Recipient as RecipientId, RecipientRole.T(SPSSecurityClassRole).ID as RecipientRoleId, T(SPSCommonClassBase).State as State, CreatedDate, NewInformationReceived, ReactionTimeEscalated, SolutionTimeEscalated, UsedInTypeSPSActivityTypeTicket as TicketEoid, UsedInTypeSPSActivityTypeIncident as IncidentEoid, UsedInTypeSPSActivityTypeGroupTicket as ProblemEoid, UsedInTypeSPSActivityTypeServiceRequest as ServiceRequestEoid, UsedInTypeSPSActivityTypeBase as TaskEoid, UsedInTypeSVMChangeRequestType as ChangeEoid",
                    filter);

                if (sqlTickets?.Rows == null || sqlTickets.Rows.Count == 0)
                {
                    return new List<TicketOverviewEntry>();
                }

                var entries = new List<TicketOverviewEntry>(sqlTickets.Rows.Count);

                foreach (DataRow row in sqlTickets.Rows)
                {
                    var ticketId = getGuidFromObject(row["EOID"]);
                    if (ticketId == Guid.Empty)
                    {
                        continue;
                    }

                    var ticketTypeEoid = getGuidFromObject(row["TicketEoid"]);
                    var incidentTypeEoid = getGuidFromObject(row["IncidentEoid"]);
                    var problemTypeEoid = getGuidFromObject(row["ProblemEoid"]);
                    var serviceRequestTypeEoid = getGuidFromObject(row["ServiceRequestEoid"]);
                    var taskTypeEoid = getGuidFromObject(row["TaskEoid"]);
                    var changeTypeEoid = getGuidFromObject(row["ChangeEoid"]);

                    // IsIncident depends only on the incident column, so an activity with both
                    // ticket and incident types counts under the Incident keys and not under the
                    // Tickets keys.
                    bool isIncident = incidentTypeEoid != Guid.Empty;

                    var activityType = ResolveTicketOverviewActivityType(
                        ticketTypeEoid,
                        incidentTypeEoid,
                        problemTypeEoid,
                        serviceRequestTypeEoid,
                        taskTypeEoid,
                        changeTypeEoid);


                        entries.Add(new TicketOverviewEntry
                        {
                            TicketId = ticketId,
                            TicketNumber = getStringFromObject(row["TicketNumber"]),
                            Summary = getStringFromObject(row["Subject"]),
                            InitiatorId = getGuidFromObject(row["InitiatorId"]),
                            InitiatorDisplayName = getStringFromObject(row["Initiator"]),
                            InitiatorAccount = getStringFromObject(row["InitiatorAccount"]),
                            InitiatorDomain = getStringFromObject(row["InitiatorDomain"]),
                            InitiatorSid = getStringFromObject(row["InitiatorSid"]),
                            RecipientId = getGuidFromObject(row["RecipientId"]),
                            RecipientRoleId = getGuidFromObject(row["RecipientRoleId"]),
                            State = getIntFromObject(row["State"]),
                            CreatedDate = getDateTimeFromObject(row["CreatedDate"]),
                            NewInformationReceived = GetBoolValue(row["NewInformationReceived"]),
                            ReactionTimeEscalated = GetBoolValue(row["ReactionTimeEscalated"]),
                            SolutionTimeEscalated = GetBoolValue(row["SolutionTimeEscalated"]),
                            IsIncident = isIncident,
                            ActivityType = activityType
                        });
                    }

                    return entries;
                }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return new List<TicketOverviewEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Picks one type name from the per-type columns in a fixed order: incident, ticket, group
        /// ticket, service request, base activity, change. Example: a row with both the incident
        /// and base columns set resolves to "SPSActivityTypeIncident". All empty gives null, which
        /// getTicketOverviewRelations turns into an empty ActivityType.
        /// </summary>
        private static string ResolveTicketOverviewActivityType(
            Guid ticketEoid,
            Guid incidentEoid,
            Guid problemEoid,
            Guid serviceRequestEoid,
            Guid taskEoid,
            Guid changeEoid)
        {
            if (incidentEoid != Guid.Empty)
            {
                return "SPSActivityTypeIncident";
            }

            if (ticketEoid != Guid.Empty)
            {
                return "SPSActivityTypeTicket";
            }

            if (problemEoid != Guid.Empty)
            {
                return "SPSActivityTypeGroupTicket";
            }

            if (serviceRequestEoid != Guid.Empty)
            {
                return "SPSActivityTypeServiceRequest";
            }

            if (taskEoid != Guid.Empty)
            {
                return "SPSActivityTypeBase";
            }

            if (changeEoid != Guid.Empty)
            {
                return "SVMChangeRequestType";
            }

            return null;
        }

        /// <summary>
        /// Personal scope appends a clause matching the recipient's AD account SIDs, with quotes
        /// doubled by Escape. Role scope keeps the same base filter, queue part included, and
        /// appends the user's role IN clause; a user without roles makes this return null.
        /// </summary>
        private async Task<string> BuildTicketOverviewFilterAsync(string sid, bool useRoleScope, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            string filter = BuildTicketOverviewBaseFilter(queueoption, queues);

            if (!useRoleScope)
            {
                string filterclause = "Recipient.Accounts.T(SPSAccountClassAd).Sid = '" + Escape(sid) + "'";
                filter += " AND (" + filterclause + ")";
                return filter;
            }

            var roleIds = await ResolveTicketOverviewRoleIdsAsync(sid, null);
            return BuildTicketOverviewFilterForRoleIds(roleIds, filter);
        }

        /// <summary>
        /// Base overview filter: excludes state 204, the state ConvertM42State calls Closed; admits
        /// only incidents, or incidents, tickets and service requests when the cached mode flag is
        /// on; then applies the queue option. Example with the flag on and queue option 3:
        /// "T(SPSCommonClassBase).State &lt;&gt; 204 AND (... Incident IS NOT NULL OR ... Ticket IS
        /// NOT NULL OR ... ServiceRequest IS NOT NULL) AND Queue IS NULL".
        /// </summary>
        private string BuildTicketOverviewBaseFilter(int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            string filter = "T(SPSCommonClassBase).State <> 204";

            if (ticketAndServiceRequestEnabled())
            {
                filter += " AND (UsedInTypeSPSActivityTypeIncident IS NOT NULL OR UsedInTypeSPSActivityTypeTicket IS NOT NULL OR UsedInTypeSPSActivityTypeServiceRequest IS NOT NULL)";
            }
            else
            {
                filter += " AND (UsedInTypeSPSActivityTypeIncident IS NOT NULL)";
            }

            return AppendQueueFilter(filter, queueoption, queues);
        }

        /// <summary>
        /// A blank baseFilter is replaced by a freshly built base filter with the given queue
        /// settings; otherwise baseFilter is used unchanged. When no role ID remains, null is
        /// returned instead of the base filter alone, so a missing role clause never widens the
        /// result to tickets of every role.
        /// </summary>
        private string BuildTicketOverviewFilterForRoleIds(IEnumerable<Guid> roleIds, string baseFilter = null, int queueoption = 0, List<cApiM42TicketQueueInfo> queues = null)
        {
            string filter = string.IsNullOrWhiteSpace(baseFilter)
                ? BuildTicketOverviewBaseFilter(queueoption, queues)
                : baseFilter;

            string roleClause = BuildRoleIdInClause(roleIds);
            if (string.IsNullOrWhiteSpace(roleClause))
            {
                return null;
            }

            filter += " AND " + roleClause;
            return filter;
        }

        /// <summary>
        /// Removes empty GUIDs and duplicates before quoting, e.g. [r1, r1, Guid.Empty, r2] gives
        /// "RecipientRole.T(SPSSecurityClassRole).ID IN ('r1', 'r2')". If nothing is left the
        /// result is null.
        /// </summary>
        private static string BuildRoleIdInClause(IEnumerable<Guid> roleIds)
        {
            var roleValues = (roleIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .Select(id => $"'{id}'")
                .ToList();

            if (roleValues.Count == 0)
            {
                return null;
            }

            return "RecipientRole.T(SPSSecurityClassRole).ID IN (" + string.Join(", ", roleValues) + ")";
        }

        /// <summary>
        /// Queue restriction matching each listed queue by name or by ID: option 1 also admits
        /// activities without a queue, option 2 requires one of the listed queues, option 3
        /// requires no queue, and other values add nothing. Without queues only option 3 adds a
        /// clause, because options 1 and 2 would need a non-empty IN list. Example: option 2 with
        /// queue "L1" appends " AND (Queue IS NOT NULL AND (Queue.Name IN ('L1') OR Queue.ID IN
        /// ('&lt;its id&gt;')))".
        /// </summary>
        private string AppendQueueFilter(string filter, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            if (queues != null && queues.Count > 0)
            {
                var queueNameValues = queues
                    .Select(q => "'" + Escape(q.QueueName) + "'")
                    .ToList();
                var queueIdValues = queues
                    .Select(q => "'" + Escape(q.QueueID.ToString()) + "'")
                    .ToList();

                var queueNames = string.Join(", ", queueNameValues);
                var queueIds = string.Join(", ", queueIdValues);

                switch (queueoption)
                {
                    case 1: // without explicit queue + selected queuenames
                        filter += " AND (Queue IS NULL OR Queue.Name IN (" + queueNames + ") OR Queue.ID   IN (" + queueIds + "))";
                        break;
                    case 2: // only selected queuenames
                        filter += " AND (Queue IS NOT NULL AND (Queue.Name IN (" + queueNames + ")      OR Queue.ID   IN (" + queueIds + ")))";
                        break;
                    case 3: // only tickets without queue
                        filter += " AND Queue IS NULL";
                        break;
                }
            }
            else if (queueoption == 3)
            {
                filter += " AND Queue IS NULL";
            }

            return filter;
        }

        /// <summary>
        /// Explicit role GUIDs win, and sid is consulted only when none of them is non-empty.
        /// Otherwise the SID is resolved to a user row ID and that user's roles are read. An
        /// invalid SID, an unknown user or a failed role load each give an empty list, which
        /// callers turn into a null filter.
        /// </summary>
        private async Task<List<Guid>> ResolveTicketOverviewRoleIdsAsync(string sid, IEnumerable<Guid> roleGuids)
        {
            var roleIds = (roleGuids ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (roleIds.Count > 0)
            {
                return roleIds;
            }

            if (string.IsNullOrWhiteSpace(sid))
            {
                return new List<Guid>();
            }

            Guid userEoid = getUserBySid(sid);
            if (userEoid == Guid.Empty)
            {
                return new List<Guid>();
            }

            // getRoleMembershipById returns null on error; the fallback makes that an empty list,
            // and empty or null role IDs are removed.
            var roleMemberships = await getRoleMembershipById(userEoid) ?? new List<M42Role>();
            return roleMemberships.Where(role => role != null && role.Id != Guid.Empty).Select(role => role.Id).Distinct().ToList();
        }

        /// <summary>
        /// Trims and then compares case-sensitively with the two unassigned key names; decides
        /// whether personal scope needs the separate unassigned load.
        /// </summary>
        private static bool IsUnassignedOverviewKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var normalized = key.Trim();
            return normalized == "UnassignedTickets" || normalized == "UnassignedTicketsCritical";
        }

        /// <summary>
        /// Classifies one entry for one key. Tickets means every non-incident activity, so service
        /// requests count there too. States 200 and 201 count as New and 201 to 203 as Active, so a
        /// 201 entry appears in both. Critical means either escalation flag. Unassigned keys need a
        /// role but no recipient, and UnassignedTickets also state 200. Example: incident in state
        /// 202 with ReactionTimeEscalated matches IncidentActive and IncidentCritical but not
        /// IncidentNew. Unknown keys match nothing.
        /// </summary>
        private static bool MatchesTicketOverviewKey(TicketOverviewEntry entry, string key)
        {
            if (entry == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            bool isTicket = !entry.IsIncident;
            bool hasRecipient = entry.RecipientId != Guid.Empty;
            bool hasRecipientRole = entry.RecipientRoleId != Guid.Empty;
            bool isCritical = entry.ReactionTimeEscalated || entry.SolutionTimeEscalated;
            bool isNew = entry.State == 200;
            bool isActive = entry.State == 201 || entry.State == 202 || entry.State == 203;

            switch (key.Trim())
            {
                case "TicketsNew":
                    return isTicket && (entry.State == 200 || entry.State == 201);
                case "TicketsActive":
                    return isTicket && isActive;
                case "TicketsCritical":
                    return isTicket && isCritical;
                case "TicketsNewInfo":
                    return isTicket && entry.NewInformationReceived;
                case "IncidentNew":
                    return entry.IsIncident && (entry.State == 200 || entry.State == 201);
                case "IncidentActive":
                    return entry.IsIncident && isActive;
                case "IncidentCritical":
                    return entry.IsIncident && isCritical;
                case "IncidentNewInfo":
                    return entry.IsIncident && entry.NewInformationReceived;
                case "UnassignedTickets":
                    return !hasRecipient && hasRecipientRole && isNew;
                case "UnassignedTicketsCritical":
                    return !hasRecipient && hasRecipientRole && isCritical;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lenient bool conversion for row values: null and DBNull give false, bool is returned as
        /// is, int or long is true when non-zero, then the text is tried as "true"/"false" and as
        /// an integer. Example: "1" fails bool.TryParse but parses as int 1, so it gives true;
        /// anything else unparsable gives false.
        /// </summary>
        private static bool GetBoolValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return false;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value is int intValue)
            {
                return intValue != 0;
            }

            if (value is long longValue)
            {
                return longValue != 0;
            }

            if (bool.TryParse(value.ToString(), out var parsedBool))
            {
                return parsedBool;
            }

            if (int.TryParse(value.ToString(), out var parsedInt))
            {
                return parsedInt != 0;
            }

            return false;
        }

        /// <summary>
        /// Maps state values to the status names sent in relation Infos; 201 and 202 both become
        /// "InProgress", and any value outside 200 to 204 becomes "Unknown".
        /// </summary>
        private static string ConvertM42State(int state)
        {
            switch (state)
            {
                case 200:
                    return "New";
                case 201:
                case 202:
                    return "InProgress";
                case 203:
                    return "OnHold";
                case 204:
                    return "Closed";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Entry channel values; getTicketDetails keeps EntryBy as a raw int in CreationSourceId
        /// rather than converting it to this enum.
        /// </summary>
        enum eM42EntryBy {
          Phone = 0,
          Email = 1,
          Portal = 2,
          CatalogOrder = 3,
          EventTrigger = 4,
          Feedback = 5,
          VisualSupportAgent = 6,
          ComplianceAlert = 7,
          F4SD = 20010
        }

        /// <summary>
        /// Reads the state value and its display text for one activity by expression object ID,
        /// using only the first row; a missing fragment gives (0, "") rather than an error.
        /// </summary>
        private (int,string) GetActivityState(Guid activityEOId)
        {
            DataTable sqlactivities = FragmentRequestBase.SimpleLoad(SPSCommonClassBaseID, "State.Value as State, State.DisplayString as StateDisp", $"[Expression-ObjectID] = '{activityEOId}'");
            if (sqlactivities == null || sqlactivities.Rows == null || sqlactivities.Rows.Count <= 0)
            {
                cLogManager.LogEntry($"SPSCommonClassBase fragment not found: ClassId={SPSCommonClassBaseID}, ObjectId={activityEOId}");
                return (0, "");
            }
            var state = getIntFromObject(sqlactivities.Rows[0]["State"]);
            var statedisp = getStringFromObject(sqlactivities.Rows[0]["StateDisp"]);

            return (state, statedisp);
        }

        /// <summary>
        /// Doubles single quotes for use inside quoted ASQL literals, e.g. O'Neil becomes O''Neil.
        /// Null stays null, and concatenating null into a filter adds nothing between the quotes.
        /// </summary>
        private string Escape(string input)
        {
            return input?.Replace("'", "''");
        }

        /// <summary>
        /// Filter for getTicketListByUser: the initiator owns an AD account with this SID, the
        /// activity type fits the mode flag, and the activity is either not in state 204 or was
        /// closed strictly inside the window. Example: hours = 24 keeps every open activity plus
        /// those closed in the last 24 hours. The queue part follows the same rules as
        /// AppendQueueFilter.
        /// </summary>
        private string GetActivityFilter(string userSid, int hours, bool ticketAndServiceRequestEnabled, int queueoption, List<cApiM42TicketQueueInfo> queues)
        {
            string filter = "Initiator.Accounts.T(SPSAccountClassAd).Sid = '" + Escape(userSid) + "'";
            // Both bounds are taken from UTC now. A negative hours value puts the start after the
            // end, so no closed activity can qualify.
            string startDate = AsqlHelper.PrepareDateTime(DateTime.UtcNow.AddHours(-hours), true);
            string endDate = AsqlHelper.PrepareDateTime(DateTime.UtcNow, true);

            if (ticketAndServiceRequestEnabled)
            {
                filter += " AND (UsedInTypeSPSActivityTypeIncident IS NOT NULL OR UsedInTypeSPSActivityTypeTicket IS NOT NULL OR UsedInTypeSPSActivityTypeServiceRequest IS NOT NULL)";
            }
            else
            {
                filter += " AND (UsedInTypeSPSActivityTypeIncident IS NOT NULL)";
            }

            filter += " AND (T(SPSCommonClassBase).State <> 204" +
                $" OR (ClosedDate > {startDate} AND ClosedDate < {endDate}))";

            if (queues != null && queues.Count > 0)
            {
                var queueNameValues = queues
                    .Select(q => "'" + Escape(q.QueueName) + "'")
                    .ToList();
                var queueIdValues = queues
                    .Select(q => "'" + Escape(q.QueueID.ToString()) + "'")
                    .ToList();

                var queueNames = string.Join(", ", queueNameValues);
                var queueIds = string.Join(", ", queueIdValues);

                switch (queueoption)
                {
                    case 1: // without explicit queue + selected queuenames
                        filter += " AND (Queue IS NULL OR Queue.Name IN (" + queueNames + ") OR Queue.ID   IN (" + queueIds + "))";
                        break;
                    case 2: // only selected queuenames
                        filter += " AND (Queue IS NOT NULL AND (Queue.Name IN (" + queueNames + ")      OR Queue.ID   IN (" + queueIds + ")))";
                        break;
                    case 3: // only tickets without queue
                        filter += " AND Queue IS NULL";
                        break;
                }
            }
            else if (queueoption == 3)
            {
                filter += " AND Queue IS NULL";
            }
            return filter;
        }


        // GET: getDirectLink
        // get the dirctlink for a given GUID
        // REMARK : dont cache the direct link because it can be generated directly in the systemcenter -> see <systemcenter>/scripts/CmdAdditionalQuery/F4SDConfigPreview.aspx
        // Rev 2021-12-09
        internal async Task<DirectLink> getDirectLinkCreateTicket(string sid, string assetname)
        {
            // Builds a web-app link that opens a new ticket form with preset fields. The preset
            // object serializes as
            // {"SPSActivityClassBase":{"Subject":"PARAM_SUBJECT","DescriptionHTML":"PARAM_DESCRIPTION","Initiator":"<user
            // id>"},"SPSActivityClassIncident":{"Asset":"<asset id>"}} and is URL-encoded into
            // presetParams. Initiator and Asset appear only when the SID and the asset name
            // resolve; an invalid SID or unknown asset just leaves them out. Errors return null.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                await Task.Delay(0);

                bool isTicketAndServiceRequestEnabled = ticketAndServiceRequestEnabled();

                var userId = getUserBySid(sid);
                var asset = getAssetByName(assetname);

                // ExpandoObject lets the preset shape vary: members that are never assigned are
                // also left out of the JSON.
                dynamic presetParams = new ExpandoObject();
                presetParams.SPSActivityClassBase = new ExpandoObject();
                presetParams.SPSActivityClassBase.Subject = placeHolderSubject;
                presetParams.SPSActivityClassBase.DescriptionHTML = placeHolderDescription;

                if (userId != Guid.Empty)
                {
                    presetParams.SPSActivityClassBase.Initiator = userId;
                }

                if (asset != null)
                {
                    presetParams.SPSActivityClassIncident = new ExpandoObject();
                    presetParams.SPSActivityClassIncident.Asset = asset.Id;
                }

                // In ticket/service request mode the form creates a generic ticket, otherwise an
                // incident; the asset preset sits on the incident class in both cases.
                string ActivityTypeClass = isTicketAndServiceRequestEnabled ? "SPSActivityTypeTicket" : "SPSActivityTypeIncident";
                string serializedParams = JsonConvert.SerializeObject(presetParams);
                string presetParamsSerialized = WebUtility.UrlEncode(serializedParams);

                // The base URL comes from the controller's default instance; if that instance is
                // missing the access throws and the catch returns null.
                var link = String.Format(TicketDirectLinkCreateTemplate, F4SDM42WebApiController.defaultInstance.BaseUrl, ActivityTypeClass, presetParamsSerialized);

                DirectLink DL = new DirectLink();
                DL.Link = link;
                DL.DescriptionParameter = placeHolderDescription;
                DL.SubjectParameter = placeHolderSubject;

                return DL;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return (null);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Reads the service-desk setting once and caches it in the static field. A missing
        /// controller, provider or configuration counts as enabled, and so does an exception; that
        /// fallback is cached as well, so the read is not retried. This flag decides which activity
        /// types the list and overview filters admit and which type the create link uses.
        /// </summary>
        private static bool ticketAndServiceRequestEnabled()
        {
            if (ticketAndServiceRequestEnabledCache.HasValue)
            {
                return ticketAndServiceRequestEnabledCache.Value;
            }

            try
            {
                GlobalConfigurationProvider gcp = F4SDM42WebApiController.defaultInstance?._globalConfigurationProvider;
                bool enabled = gcp?.ServiceDeskConfiguration?.TicketAndServiceRequestEnabled ?? true;
                ticketAndServiceRequestEnabledCache = enabled;
                return enabled;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                cLogManager.LogEntry("Could not read ServiceDeskConfiguration.TicketAndServiceRequestEnabled. Falling back to enabled ticket/service request mode.", LogLevels.Warn);
                ticketAndServiceRequestEnabledCache = true;
                return true;
            }
        }

        /**
         * getTicketDetails
         * ###############################
         * get details for tickets by their IDs
         * @ticketObjectIds - the EOs related to the tickets
         */
        internal async Task<List<cF4SDTicket>> getTicketDetails(List<Guid> ticketObjectIds)
        {
            // Loads full details for the given activities with one base query, then per activity
            // up to four more loads: category ancestors, incident fragment (entry source, asset),
            // asset details, and common fragment (state, type name). An activity is dropped when
            // its object ID, ticket number, category, creation date, subject, category chain,
            // incident fragment or common fragment is missing. Newest first; a null table or any
            // exception returns null, while no matching rows give an empty list.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                // A single condition covers every requested ID, so the base data needs only one
                // query however many IDs are passed.
                var filter = AsqlHelper.BuildInCondition("[Expression-ObjectId]", ticketObjectIds);
                cLogManager.LogEntry("ASql Filter: " + filter);

                DataTable sqltickets = FragmentRequestBase.SimpleLoad(SPSActivityClassBaseID, "[Expression-ObjectId] as EOID, TicketNumber, Subject, Category.Name as Category, Category as CategoryId, CreatedDate, ClosedDate, Initiator as InitiatorId, Initiator.LastName + ISNULL(', ' + Initiator.FirstName, '') as Initiator, DescriptionHTML, Impact, Impact.DisplayString as ImpactDisp, Urgency, Urgency.DisplayString as UrgencyDisp, Priority, Priority.Description as PrioDisp, SolutionHTML", filter);
                if (sqltickets == null || sqltickets.Rows == null)
                {
                    cLogManager.LogEntry("No activity entry list found with [Expression-ObjectId]='" + String.Join(", ", ticketObjectIds) + "'", LogLevels.Warn);
                    return null;
                }

                List<cF4SDTicket> tickets = new List<cF4SDTicket>();
                foreach (DataRow row in sqltickets.Rows)
                {
                    var objectid = getGuidFromObject(row["EOID"]);
                    if (objectid == Guid.Empty)
                    {
                        cLogManager.LogEntry("No expression object id found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    var userEOId = getGuidFromObject(row["InitiatorId"]);
                    var account = getStringFromObject(row["Initiator"]);
                    // A missing initiator only logs; the ticket is kept with AffectedUserId
                    // Guid.Empty, which getDirectLinkF4SD then treats as "no user".
                    if (userEOId == Guid.Empty)
                    {
                        cLogManager.LogEntry("No Initiator id found for activity entry", LogLevels.Warn);
                    }

                    var ticketName = getStringFromObject(row["TicketNumber"]);
                    if (string.IsNullOrEmpty(ticketName))
                    {
                        cLogManager.LogEntry("No TicketNumber found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    // A missing category ID drops the activity, because the category chain below
                    // is looked up from it.
                    var categoryEOId = getGuidFromObject(row["CategoryId"]);
                    if (categoryEOId == Guid.Empty)
                    {
                        cLogManager.LogEntry("No Initiator object id found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    string category = getStringFromObject(row["Category"]);

                    if (string.IsNullOrEmpty(category))
                    {
                        cLogManager.LogEntry("No Category found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    // getDateTimeFromObject returns DateTime.MinValue for null or unparsable
                    // values, which is why MinValue means "no creation date" here; ClosedDate may
                    // stay MinValue.
                    DateTime created = getDateTimeFromObject(row["CreatedDate"]);
                    if (created == DateTime.MinValue)
                    {
                        cLogManager.LogEntry("No CreationDate found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    DateTime closingdate = getDateTimeFromObject(row["ClosedDate"]);

                    string descriptionHTML = getStringFromObject(row["DescriptionHTML"]);
                    // Plain text is derived only from non-empty HTML; both the HTML and the text
                    // are kept on the ticket.
                    string description =  (descriptionHTML != String.Empty) ? HtmlConverter.ConvertHtmlToPlainText( descriptionHTML ) : String.Empty;

                    string solutionHTML = getStringFromObject(row["SolutionHTML"]);
                    string solution = (solutionHTML != String.Empty) ? HtmlConverter.ConvertHtmlToPlainText(solutionHTML) : String.Empty;

                    string subject = getStringFromObject(row["Subject"]);
                    if (string.IsNullOrEmpty(subject))
                    {
                        cLogManager.LogEntry($"No Subject found for activity entry", LogLevels.Warn);
                        continue;
                    }

                    int priorityId = getIntFromObject(row["Priority"]);
                    string priority = getStringFromObject(row["PrioDisp"]);

                    int urgencyId = getIntFromObject(row["Urgency"]);
                    string urgency = getStringFromObject(row["UrgencyDisp"]);

                    int impactId = getIntFromObject(row["Impact"]);
                    string impact = getStringFromObject(row["ImpactDisp"]);

                    cLogManager.LogEntry("get category information: " + filter);
                    // Selects the categories reached through Recursive(Children) from this
                    // category ID; the rows are then reversed and joined with " > ", e.g. rows
                    // Printer, Hardware, IT become "IT > Hardware > Printer". No rows drop the
                    // activity.
                    filter = $"Recursive(Children).T(SPSScCategoryClassBase).Id='{categoryEOId}'";
                    DataTable sqlcategories = FragmentRequestBase.SimpleLoad(SPSScCategoryClassBaseID, "Name", filter);
                    if (sqlcategories == null || sqlcategories.Rows == null || sqlcategories.Rows.Count <= 0)
                    {
                        cLogManager.LogEntry($"No Category entry list found with Initiator='{categoryEOId}'", LogLevels.Warn);
                        continue;
                    }
                    string hierarchical = string.Join(" > ", sqlcategories.Rows.Cast<DataRow>().Reverse().Select(row => getStringFromObject(row["Name"])));

                    // The incident fragment supplies entry source and asset; AssetAffected wins
                    // over Asset for ID, domain and name, and the name falls back through computer
                    // name, SIM phone number, asset name and object ID. Activities without this
                    // fragment are skipped, so only those that carry it are returned.
                    var sqlactivities = FragmentRequestBase.SimpleLoad(SPSActivityClassIncidentID, "EntryBy as EntryBy, EntryBy.DisplayString as EntryByDisp, COALESCE(AssetAffected, Asset) as Asset, COALESCE(AssetAffected.T(SPSComputerClassAD).Domain.NT4Name, Asset.T(SPSComputerClassAD).Domain.NT4Name) as AssetDomain, COALESCE(COALESCE(AssetAffected.T(SPSComputerClassBase).Name, AssetAffected.T(SPSAssetClassSIMCard).PhoneNumber, AssetAffected.Name, AssetAffected.objectid), COALESCE(Asset.T(SPSComputerClassBase).Name, Asset.T(SPSAssetClassSIMCard).PhoneNumber, Asset.Name, Asset.objectid)) as AssetName", $"[Expression-ObjectID] = '{objectid}'");
                    if (sqlactivities == null || sqlactivities.Rows == null || sqlactivities.Rows.Count <= 0)
                    {
                        cLogManager.LogEntry($"SPSActivityClassIncident fragment not found: ClassId={SPSActivityClassIncidentID}, ObjectId={objectid}");
                        continue;
                    }

                    var assetId = getGuidFromObject(sqlactivities.Rows[0]["Asset"]);
                    var assetname = getStringFromObject(sqlactivities.Rows[0]["AssetName"]);
                    var assetdomain = getStringFromObject(sqlactivities.Rows[0]["AssetDomain"]);
                    int EntryById = getIntFromObject(sqlactivities.Rows[0]["EntryBy"]);
                    var EntryByDisp = getStringFromObject(sqlactivities.Rows[0]["EntryByDisp"]);

                    M42Asset sqlasset = null;
                    // Asset details are fetched only when the incident has an asset; without them
                    // all asset fields on the ticket stay unset.
                    if (assetId != Guid.Empty)
                    {
                        sqlasset = getAssetsByAsql($"ID = '{assetId}'").FirstOrDefault();
                    }

                    // Second load on the common fragment gives the numeric state, its display text
                    // and the type name, which forms the link paths and decides whether a close
                    // link is offered.
                    sqlactivities = FragmentRequestBase.SimpleLoad(SPSCommonClassBaseID, "State, State.DisplayString as StateDisp, SUBQUERY(BasicSchemaObjectType AS t, t.Name, t.ID=base.TypeID) as CIName", $"[Expression-ObjectID] = '{objectid}'");
                    if (sqlactivities == null || sqlactivities.Rows == null || sqlactivities.Rows.Count <= 0)
                    {
                        cLogManager.LogEntry($"SPSCommonClassBase fragment not found: ClassId={SPSCommonClassBaseID}, ObjectId={objectid}");
                        continue;
                    }
                    var stateId = getIntFromObject(sqlactivities.Rows[0]["State"]);
                    var stateDisp = getStringFromObject(sqlactivities.Rows[0]["StateDisp"]);
                    var ciName = getStringFromObject(sqlactivities.Rows[0]["CIName"]);

                    // View options make the preview page open the close action for this object;
                    // they are serialized to JSON and then URL-encoded into the close link.
                    dynamic viewOptions = new ExpandoObject();
                    viewOptions.objectId = objectid;
                    viewOptions.type = ciName;
                    viewOptions.viewType = "action";
                    viewOptions.actionId = TicketCloseActionId;
                    string serializedViewOptions = JsonConvert.SerializeObject(viewOptions);
                    string serializedViewOptionsEnc = WebUtility.UrlEncode(serializedViewOptions);

                    string directLinkPreview = String.Format(TicketDirectLinkPreviewTemplate, F4SDM42WebApiController.defaultInstance.BaseUrl, ciName, objectid);
                    string directLinkEdit = String.Format(TicketDirectLinkEditTemplate, F4SDM42WebApiController.defaultInstance.BaseUrl, ciName, objectid);
                    string directLinkClose = String.Format(IncidentDirectLinkCloseTemplate, F4SDM42WebApiController.defaultInstance.BaseUrl, objectid, serializedViewOptionsEnc);

                    cLogManager.LogEntry($"Activity found: ObjectID={objectid}, TicketNumber={ticketName}, Subject={subject}, State={stateId}");

                    cF4SDTicket t = new cF4SDTicket()
                    {
                        TicketObjectId = objectid,
                        Name = ticketName,
                        CIName = ciName,
                        StatusId = stateId,
                        Status = stateDisp,
                        Summary = subject,
                        AffectedUserId = userEOId,
                        AffectedUser = account,
                        CreationDate = created,
                        ClosingDate = closingdate,
                        DescriptionHtml = descriptionHTML,
                        Description = description,
                        SolutionHtml = solutionHTML,
                        Solution = solution,
                        Priority = priority,
                        PriorityId = priorityId,
                        CreationSourceId = EntryById,
                        CreationSource = EntryByDisp,
                        CategoryHierarchical = hierarchical,
                        CategoryId = categoryEOId,
                        Category = category,
                        DirectLinkPreview = directLinkPreview,
                        Urgency = urgency,
                        UrgencyId = urgencyId,
                        Impact = impact,
                        ImpactId = impactId
                    };

                    // Asset fields are copied only when the asset row was found, so a dangling
                    // asset ID leaves all of them empty, including the name and domain read from
                    // the incident fragment.
                    if (sqlasset != null)
                    {
                        t.AssetId = assetId;
                        t.AssetName = assetname;
                        t.AssetDomain = assetdomain;
                        t.AssetCIId = sqlasset.CIId;
                        t.AssetCIName = sqlasset.CIName;
                        t.AssetSKUAssetGroupId = sqlasset.SKUAssetGroupId;
                        t.AssetSKUAssetGroup = sqlasset.SKUAssetGroup;
                        t.AssetSKUTypeId = sqlasset.SKUTypeId;
                        t.AssetSKUType = sqlasset.SKUType;
                    }

                    // State 204 gets neither an edit nor a close link; close links exist only for
                    // incidents and service requests, compared case-insensitively by upper-casing
                    // the type name.
                    if (t.StatusId != 204)
                    {
                        t.DirectLinkEdit = directLinkEdit;
                    }

                    if (ciName.ToUpper() == "SPSACTIVITYTYPEINCIDENT" || ciName.ToUpper() == "SPSACTIVITYTYPESERVICEREQUEST")
                    {
                        if (t.StatusId != 204)
                        {
                            t.DirectLinkClose = directLinkClose;
                        }
                    }

                    tickets.Add(t);
                }

                // Ascending sort followed by Reverse gives newest creation date first; because
                // OrderBy is stable, tickets with equal dates end up in reverse load order.
                tickets = tickets.OrderBy(x => x.CreationDate).ToList();
                tickets.Reverse();

                return tickets;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Reads the journal of one activity through the journal service and converts each entry;
        /// any failure, including the lack of a callable service method, is logged and gives null.
        /// </summary>
        internal async Task<List<cF4SDTicket.cTicketJournalItem>> GetJournalEntries(Guid activityEOID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                await Task.Delay(0);

                var journalEntries = LoadJournalEntries(activityEOID);
                cLogManager.LogEntry($"{journalEntries.Count} Journal entries found for ObjectID={activityEOID}");

                return CreateTicketJournalItems(activityEOID, journalEntries);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Converts journal entries one to one, keeping their order. Missing text gives empty HTML
        /// and empty plain text; a missing creation date becomes DateTime.MinValue.
        /// </summary>
        internal static List<cF4SDTicket.cTicketJournalItem> CreateTicketJournalItems(Guid activityEOID, IReadOnlyList<JournalEntryInfo> entries)
        {
            var list = new List<cF4SDTicket.cTicketJournalItem>();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var descriptionHtml = entry.Text ?? string.Empty;
                var createdDate = entry.CreatedDate ?? DateTime.MinValue;
                cLogManager.LogEntry($"Journal entry {i + 1}/{entries.Count}: ID={entry.Id}, CreatedDate={createdDate}, CreatedBy={entry.Creator}, Header={entry.Header}");
                list.Add(new cF4SDTicket.cTicketJournalItem()
                {
                    JournalId = entry.Id,
                    ActivityObjectId = activityEOID,
                    CreatedBy = entry.Creator,
                    CreationDate = createdDate,
                    DescriptionHtml = descriptionHtml,
                    Description = string.IsNullOrEmpty(descriptionHtml) ? string.Empty : HtmlConverter.ConvertHtmlToPlainText(descriptionHtml),
                    Header = entry.Header,
                    IsVisibleForUser = entry.VisibleInPortal
                });
            }

            return list;
        }

        /// <summary>
        /// Reaches the journal through reflection: every instance method that looks like a journal
        /// reader is a candidate, tried with the most parameters first, and the first whose
        /// arguments can all be filled is invoked. Its result must be an array or sequence of
        /// JournalEntryInfo; anything else throws MissingMethodException at once without trying
        /// further candidates. If no candidate could be called, the exception lists all candidate
        /// signatures.
        /// </summary>
        private static IReadOnlyList<JournalEntryInfo> LoadJournalEntries(Guid activityEOID)
        {
            IJournalService journalService = F4SDM42WebApiController.defaultInstance.GetJournalService();
            var serviceType = journalService.GetType();

            // Passed to string parameters whose name contains "template" or "link"; it renders an
            // HTML anchor with three placeholders.
            string objectLinkTemplate =
                "<a href=\"#\" class=\"mx-object-journal--link {0} {1}\">{2}</a>";

            var candidateMethods = serviceType
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(IsJournalReaderMethod)
                .OrderByDescending(method => method.GetParameters().Length)
                .ToList();

            foreach (var method in candidateMethods)
            {
                if (!TryBuildJournalListArguments(method, activityEOID, objectLinkTemplate, out var arguments))
                {
                    continue;
                }

                try
                {
                    var result = method.Invoke(journalService, arguments);
                    // The array case is returned directly; other sequences are copied into a list
                    // so the caller gets an indexable IReadOnlyList.
                    if (result is JournalEntryInfo[] journalEntries)
                    {
                        return journalEntries;
                    }

                    if (result is IEnumerable<JournalEntryInfo> enumerableJournalEntries)
                    {
                        return enumerableJournalEntries.ToList();
                    }

                    throw new MissingMethodException(
                        $"IJournalService.GetJournalList returned unsupported type '{result?.GetType().FullName ?? "<null>"}'.");
                }
                catch (TargetInvocationException invocationException) when (invocationException.InnerException != null)
                {
                    // Rethrows the exception raised inside the invoked method instead of the
                    // reflection wrapper, so the caller's log shows the real error.
                    throw invocationException.InnerException;
                }
            }

            throw new MissingMethodException(
                $"No compatible IJournalService.GetJournalList overload was found on '{serviceType.FullName}'. Available overloads: {string.Join("; ", candidateMethods.Select(FormatMethodSignature))}");
        }

        /// <summary>
        /// Candidate test: the name, after stripping any explicit-interface prefix
        /// ("IJournalService.GetJournalList" becomes "GetJournalList"), starts with Get or Load and
        /// contains "Journal"; at least one parameter is a Guid; and the return type is
        /// JournalEntryInfo, an array of it, or implements a generic interface whose first type
        /// argument is it, such as List&lt;JournalEntryInfo&gt;. Types are compared by full name,
        /// not by identity.
        /// </summary>
        private static bool IsJournalReaderMethod(MethodInfo method)
        {
            var methodName = method.Name;
            if (methodName.Contains("."))
            {
                methodName = methodName.Substring(methodName.LastIndexOf(".", StringComparison.Ordinal) + 1);
            }

            if (!methodName.StartsWith("Get", StringComparison.OrdinalIgnoreCase)
                && !methodName.StartsWith("Load", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!methodName.Contains("Journal", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Guid)))
            {
                return false;
            }

            var returnType = method.ReturnType;
            if (returnType.IsArray)
            {
                return returnType.GetElementType()?.FullName == typeof(JournalEntryInfo).FullName;
            }

            if (returnType.FullName == typeof(JournalEntryInfo).FullName)
            {
                return true;
            }

            return returnType.GetInterfaces()
                .Where(type => type.IsGenericType)
                .Select(type => type.GetGenericArguments().FirstOrDefault())
                .Any(type => type?.FullName == typeof(JournalEntryInfo).FullName);
        }

        /// <summary>
        /// Fills one argument per parameter by type: every Guid gets the activity ID, bool false,
        /// int by lowercased name ("time" gives 120, else count/take/limit/size gives 50, else 0),
        /// string the link template when the name has "template" or "link" and null otherwise,
        /// string[] null, then any declared default. Because "time" is tested first, "timeLimit"
        /// gets 120. Example: (Guid id, int pageSize, bool x) gives [id, 50, false]; any other type
        /// without a default rejects the method.
        /// </summary>
        private static bool TryBuildJournalListArguments(
            MethodInfo method,
            Guid activityEOID,
            string objectLinkTemplate,
            out object[] arguments)
        {
            var parameters = method.GetParameters();
            arguments = new object[parameters.Length];

            for (var index = 0; index < parameters.Length; index++)
            {
                var parameter = parameters[index];
                var parameterType = parameter.ParameterType;
                var parameterName = (parameter.Name ?? string.Empty).ToLowerInvariant();

                if (parameterType == typeof(Guid))
                {
                    arguments[index] = activityEOID;
                    continue;
                }

                if (parameterType == typeof(bool))
                {
                    arguments[index] = false;
                    continue;
                }

                if (parameterType == typeof(int))
                {
                    if (parameterName.Contains("time"))
                    {
                        arguments[index] = 120;
                    }
                    else if (parameterName.Contains("count")
                        || parameterName.Contains("take")
                        || parameterName.Contains("limit")
                        || parameterName.Contains("size"))
                    {
                        arguments[index] = 50;
                    }
                    else
                    {
                        arguments[index] = 0;
                    }

                    continue;
                }

                if (parameterType == typeof(string))
                {
                    arguments[index] = parameterName.Contains("template") || parameterName.Contains("link")
                        ? objectLinkTemplate
                        : null;
                    continue;
                }

                if (parameterType == typeof(string[]))
                {
                    arguments[index] = null;
                    continue;
                }

                if (parameter.HasDefaultValue)
                {
                    arguments[index] = parameter.DefaultValue;
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Formats "ReturnType Name(ParamType name, ...)" with full type names; used only in the
        /// message when no overload fits.
        /// </summary>
        private static string FormatMethodSignature(MethodInfo method)
        {
            return $"{method.ReturnType.FullName} {method.Name}({string.Join(", ", method.GetParameters().Select(parameter => parameter.ParameterType.FullName + " " + parameter.Name))})";
        }

        /// <summary>
        /// Replaces the SolutionHTML of one activity. The expression object ID is first mapped to
        /// the base fragment's row ID, which GetFragment needs; an empty ID, a missing fragment or
        /// any exception gives false. The HTML is stored exactly as passed.
        /// </summary>
        internal async Task<bool> updateActivitySolution(Guid objectId, string solutionHtml)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                await Task.Delay(0);

                if (objectId == Guid.Empty)
                {
                    return false;
                }

                var sqlactivities = FragmentRequestBase.SimpleLoad(SPSActivityClassBaseID, "ID", $"[Expression-ObjectID] = '{objectId}'");
                if (sqlactivities == null || sqlactivities.Rows == null || sqlactivities.Rows.Count <= 0)
                {
                    cLogManager.LogEntry($"SPSActivityClassBase fragment not found: ClassId={SPSActivityClassBaseID}, ObjectId={objectId}");
                    return false;
                }

                var id = getGuidFromObject(sqlactivities.Rows[0]["ID"]);

                var fragment = ObjectBroker.GetFragment(SPSActivityClassBaseID, id);
                fragment["SolutionHTML"] = solutionHtml;
                ObjectBroker.UpdateFragment(SPSActivityClassBaseID, fragment);

                return true;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Link plus the names of the placeholders embedded in it; the caller replaces them with
        /// real subject and description text.
        /// </summary>
        public class DirectLink
        {
            public String Link { get; set; }
            public String SubjectParameter { get; set; }
            public String DescriptionParameter { get; set; }
        }

        /// <summary>
        /// Asset as read by getAssetsByAsql; the int IDs are 0 and the strings empty when their
        /// columns are null.
        /// </summary>
        public class M42Asset
        {
            public Guid Id { get; set; }
            public String Name { get; set; }
            public String CIName { get; set; }
            public String SKUType { get; set; }
            public String SKUAssetGroup { get; set; }
            public Guid CIId { get; set; }
            public int SKUTypeId { get; internal set; }
            public int SKUAssetGroupId { get; internal set; }
            public String DomainName { get; internal set; }
            public String Sid { get; internal set; }
        }

        /// <summary>
        /// Loads assets for a caller-built ASQL filter, so callers must escape any literals they
        /// embed. Name falls back from computer name to SIM phone number to plain name; CIName and
        /// CIId are the asset type's name and ID. An empty filter, no rows or an error give null;
        /// otherwise one entry per row, in load order.
        /// </summary>
        private List<M42Asset> getAssetsByAsql(String Filter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (String.IsNullOrEmpty(Filter)) return null;

                List<M42Asset> assets = new List<M42Asset>();
                cLogManager.LogEntry("ASql Filter: " + Filter);

                var sqlassets = FragmentRequestBase.SimpleLoad(SPSAssetClassBaseID, "Id, COALESCE(T(SPSComputerClassBase).Name, T(SPSAssetClassSIMCard).PhoneNumber, Name) as AssetName, SUBQUERY(BasicSchemaObjectType AS t, t.Name, t.ID=base.T(SPSCommonClassBase).TypeID) as CIName, SUBQUERY(BasicSchemaObjectType AS t, t.Id, t.ID=base.T(SPSCommonClassBase).TypeID) as CIId, SKU.Type as SKUTypeId, SKU.Type.DisplayString as SKUType, SKU.Type.AssetGroup as SKUAssetGroupId, SUBQUERY(SPSAssetPickupTypeCategory AS ag, ag.DisplayString, ag.Value=base.SKU.Type.AssetGroup) as SKUAssetGroup, T(SPSComputerClassAD).Domain.NT4Name as DomainName, T(SPSComputerClassAD).Sid as Sid", Filter);
                if (sqlassets == null || sqlassets.Rows == null || sqlassets.Rows.Count <= 0)
                {
                    cLogManager.LogEntry($"SPSAssetClassBase fragment not found: ClassId={SPSActivityClassIncidentID}, Filter={Filter}");
                    return null;
                }
                foreach (DataRow row in sqlassets.Rows)
                {
                    M42Asset asset = new M42Asset();

                    asset.Id = getGuidFromObject(row["Id"]);
                    asset.Name = getStringFromObject(row["AssetName"]);
                    asset.CIName = getStringFromObject(row["CIName"]);
                    asset.CIId = getGuidFromObject(row["CIId"]);
                    asset.SKUTypeId = getIntFromObject(row["SKUTypeId"],0);
                    asset.SKUType = getStringFromObject(row["SKUType"]);
                    asset.SKUAssetGroupId = getIntFromObject(row["SKUAssetGroupId"],0);
                    asset.SKUAssetGroup = getStringFromObject(row["SKUAssetGroup"]);
                    asset.DomainName = getStringFromObject(row["DomainName"]);
                    asset.Sid = getStringFromObject(row["Sid"]);

                    assets.Add(asset);

                    cLogManager.LogEntry($"Asset found: Id={asset.Id}, Name={asset.Name}, CIName={asset.CIName}");

                }

                return assets;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }


        /// <summary>
        /// Matches the name against computer name, SIM phone number or plain name, any of the
        /// three, after escaping it; the first asset wins. With no match getAssetsByAsql returns
        /// null, and so does this.
        /// </summary>
        private M42Asset getAssetByName(String assetname)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (String.IsNullOrEmpty(assetname)) return null;

                var escapedName = Escape(assetname);
                var  filter = $"T(SPSComputerClassBase).Name = '{escapedName}' OR T(SPSAssetClassSIMCard).PhoneNumber = '{escapedName}' OR Name = '{escapedName}'";
                return (getAssetsByAsql(filter)?.First());
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }


        private Guid getUserBySid(String sid)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // SID format validation, e.g. S-1-5-21-1234567890-1234567890-123456789-123
                String sidRegex = @"^S-\d-\d+-(\d+-){1,14}\d+$";
                // The pattern needs "S-", one revision digit, an authority, then at least two more
                // numeric parts: "S-1-5-32-544" passes, "S-1-5-18" does not. Only "S", digits and
                // hyphens pass, so the SID embedded in the filter below contains no quote.
                if (string.IsNullOrEmpty(sid) || !Regex.IsMatch(sid, sidRegex))
                {
                    cLogManager.LogEntry("Invalid or empty SID: '" + sid + "'", LogLevels.Warn);
                    return Guid.Empty;
                }

                var filter = $"Accounts.T(SPSAccountClassAD).Sid = '{sid}' OR PrimaryAccount.T(SPSAccountClassAD).Sid = '{sid}'";
                // Matches the SID on any AD account or on the primary account and returns the
                // first user's row ID; no user, an empty list or an error all end in Guid.Empty.
                return (getUsersByAsql(filter)?.First().Id)??Guid.Empty;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return (Guid.Empty);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Loads users for a caller-built filter. Rows without a row ID or expression object ID are
        /// skipped; a missing name, locale or state text only logs. Only state 2023 avoids the "not
        /// active" log entry, but the user is returned either way. No rows or any error give null;
        /// a locale CultureInfo rejects throws and also ends in null.
        /// </summary>
        private List<M42User> getUsersByAsql(String asqlFilter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                List<M42User> users = new List<M42User>();
                cLogManager.LogEntry("ASql Filter: " + asqlFilter);

                var sqlusers = FragmentRequestBase.SimpleLoad(SPSUserClassBaseID, "Id as Id, [Expression-ObjectID] as UserEOID, T(SPSCommonClassBase).State as State, LastName + ISNULL(', ' + FirstName,'') as Name, PreferredMailCulture.Locale as Locale, T(SPSCommonClassBase).State.DisplayString as StateDisp", asqlFilter);
                if (sqlusers == null || sqlusers.Rows == null || sqlusers.Rows.Count <= 0)
                {
                    cLogManager.LogEntry("no user entry list found with asql='" + asqlFilter + "'", LogLevels.Warn);
                    return null;
                }

                foreach (DataRow row in sqlusers.Rows)
                {
                    var id = getGuidFromObject(row["ID"]);
                    if (id == Guid.Empty)
                    {
                        cLogManager.LogEntry("no id found for user entry", LogLevels.Warn);
                        continue;
                    }

                    var userEoid = getGuidFromObject(row["UserEOID"]);
                    if (userEoid == Guid.Empty)
                    {
                        cLogManager.LogEntry("no expression object id found for user entry", LogLevels.Warn);
                        continue;
                    }

                    var name = getStringFromObject(row["Name"]);
                    if (string.IsNullOrEmpty(name))
                    {
                        cLogManager.LogEntry("no Name found for entry");
                    }

                    var locale = getStringFromObject(row["Locale"]);
                    if (string.IsNullOrEmpty(locale))
                    {
                        cLogManager.LogEntry("no locale found for entry");
                    }

                    var statedisp = getStringFromObject(row["StateDisp"]);
                    if (string.IsNullOrEmpty(statedisp))
                    {
                        cLogManager.LogEntry("no statedisp found for entry");
                    }

                    int state = getIntFromObject(row["State"]);
                    cLogManager.LogEntry($"User found: ID={id}, ObjectID={userEoid}, State={state}");
                    // Logging only: the state is passed on unchanged, and callers such as
                    // getUserBySid do not filter on it.
                    if (state != 2023)
                    {
                        cLogManager.LogEntry("User is not active");
                    }

                    // LanguageId is the LCID's low ten bits, the primary language: "de-DE" is 1031
                    // % 1024 = 7 and "en-US" is 1033 % 1024 = 9.
                    users.Add(new M42User()
                    {
                        Id = id,
                        ObjectId = userEoid,
                        Name = name,
                        State = state,
                        Locale = locale,
                        LanguageId = new CultureInfo(locale).LCID % 1024,
                        StateDisp = statedisp
                    });
                }
                return users;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Loads accounts for a caller-built filter. Rows without a row ID or expression object ID
        /// are skipped; a missing owner, SID or UPN only logs and keeps the account. No rows or an
        /// error give null, which getDirectLinkF4SD turns into an empty SID list.
        /// </summary>
        private List<M42Account> getAccountsByAsql(String asqlFilter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                List<M42Account> accounts = new List<M42Account>();
                cLogManager.LogEntry("ASql Filter: " + asqlFilter);

                var sqlAccounts = FragmentRequestBase.SimpleLoad(SPSAccountClassBaseID, "Id as Id, [Expression-ObjectID] as EOID, T(SPSCommonClassBase).State as State, T(SPSAccountClassAD).Sid as Sid, T(SPSAccountClassAD).UserPrincipalName as UserPrincipalName, Owner ", asqlFilter);
                if (sqlAccounts == null || sqlAccounts.Rows == null || sqlAccounts.Rows.Count <= 0)
                {
                    cLogManager.LogEntry("no account entry list found with asql='" + asqlFilter + "'", LogLevels.Warn);
                    return null;
                }

                foreach (DataRow row in sqlAccounts.Rows)
                {
                    var id = getGuidFromObject(row["ID"]);
                    if (id == Guid.Empty)
                    {
                        cLogManager.LogEntry("no id found for entry", LogLevels.Warn);
                        continue;
                    }

                    var eoid = getGuidFromObject(row["EOID"]);
                    if (eoid == Guid.Empty)
                    {
                        cLogManager.LogEntry("no expression object id found for entry", LogLevels.Warn);
                        continue;
                    }

                    var ownerid = getGuidFromObject(row["Owner"]);
                    if (ownerid == Guid.Empty)
                    {
                        cLogManager.LogEntry("no owner found for entry", LogLevels.Warn);
                    }

                    var sid = getStringFromObject(row["Sid"]);
                    if (string.IsNullOrEmpty(sid))
                    {
                        cLogManager.LogEntry("no Sid found for entry");
                    }

                    var upn = getStringFromObject(row["UserPrincipalName"]);
                    if (string.IsNullOrEmpty(upn))
                    {
                        cLogManager.LogEntry("no UserPrincipalName found for entry");
                    }

                    int state = getIntFromObject(row["State"]);
                    cLogManager.LogEntry($"Account found: ID={id}, ObjectID={eoid}, State={state}");

                    accounts.Add(new M42Account()
                    {
                        Id = id,
                        EOID = eoid,
                        Owner = ownerid,
                        State = state,
                        UserPrincipalName = upn,
                        Sid = sid
                    });
                }

                return accounts;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Serves the service's log. download = "1" zips every *.log file in the current log's
        /// directory into memory and returns it as an attachment named after the current log file;
        /// any other value renders the current log as an HTML table. Only the zip path catches
        /// errors and returns null; file errors in the HTML path reach the caller.
        /// </summary>
        internal HttpResponseMessage privGetLog(string download, int maxLines, HttpRequestMessage request, string filter)
        {
            HttpResponseMessage result = new HttpResponseMessage();

            if (download == "1")
            {
                MethodBase CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
                try
                {
                    var LogFileName = (cLogManager.DefaultLogger.Manager as cLogManagerFile).GetLogFileName();

                    var zipStream = new MemoryStream();
                    // leaveOpen = true keeps zipStream usable after the archive is disposed, since
                    // disposing the archive is what writes its final directory into the stream.
                    var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true);

                    var files = Directory.GetFiles(Path.GetDirectoryName(LogFileName), "*.log");
                    foreach (var file in files)
                    {
                        // FileShare.ReadWrite allows reading files that the logger still holds
                        // open for writing.
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var compressionStream = zip.CreateEntry(Path.GetFileName(file)).Open())
                            fs.CopyTo(compressionStream);                            
                    }
                    zip.Dispose();     // Flush to MemoryStream, don't close

                    // Rewinds so StreamContent sends the zip from its first byte instead of from
                    // the end of what was written.
                    zipStream.Position = 0;  // rewind for reading


                    HttpResponseMessage response = request.CreateResponse(HttpStatusCode.OK);
                    response.Content = new StreamContent(zipStream);
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = Path.GetFileNameWithoutExtension(LogFileName) + ".zip",
                    };
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    result = response;
                }
                catch (Exception e)
                {
                    cLogManager.LogException(e);
                    return null;
                }
                finally
                {
                    cLogManager.LogMethodEnd(CM);
                }
            }

            else
            {
                var LogFileName = (cLogManager.DefaultLogger.Manager as cLogManagerFile).GetLogFileName();
                using (var inStream = new FileStream(LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var lines = ReadLines(() => inStream, Encoding.UTF8).ToList();
                    var html = new StringBuilder();
                    html.AppendLine("<html><body><table>");
                    List<String> rows = new List<String>();
                    foreach (var line in lines)
                    {
                        var parts = line.Split('\t');
                                                
                        // Column 3 holds the level; filter is a comma-separated, case-insensitive
                        // list of level names, and lines with fewer than five columns fail it. An
                        // empty filter keeps every line, including continuation lines.
                        if (string.IsNullOrEmpty(filter) || (!string.IsNullOrEmpty(filter) && parts.Length > 4 && filter.ToLowerInvariant().Split(',').Contains(parts[3].ToLowerInvariant())))
                        {
                            // Each column is HTML-encoded and wrapped in nobr so that log text
                            // can't inject markup and cells don't wrap.
                            rows.Add("<tr><td><nobr>" + string.Join("</nobr></td><td><nobr>", parts.Select(p => WebUtility.HtmlEncode(p))) + "</nobr></td></tr>");
                        }
                    }
                    if (maxLines > 0)
                    {
                        // Keeps only the last maxLines matching rows, e.g. maxLines 100 of 250
                        // rows skips the first 150; 0 or less keeps all of them.
                        rows = rows.Skip(Math.Max(0, rows.Count() - maxLines)).ToList();
                    }
                    foreach (var row in rows)
                    {
                        html.AppendLine(row);
                    }
                    html.AppendLine("</table></body></html>");

                    result.Content = new StringContent(html.ToString());
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html") { CharSet = Encoding.UTF8.HeaderName };
                    // The extra CodePage header carries 65001, UTF-8's code page, next to the
                    // charset.
                    result.Content.Headers.Add("CodePage", Encoding.UTF8.CodePage.ToString());
                }
            }


            return (result);
        }

        /// <summary>
        /// Parses the current log into entries, reading the whole file on every call. A line needs
        /// at least five tab-separated columns: date, process ID, theme, level, message. A line
        /// with an empty first column continues the previous entry's message on a new line; with no
        /// previous entry, Last throws and the empty catch drops that line. Dates not in
        /// "yyyy-MM-dd HH:mm:ss:fffff" become DateTime.MinValue. LineNumber is the 1-based file
        /// line and serves as the entry's ID.
        /// </summary>
        internal List<cM42LogEntry> privGetLogEntries()
        {
            var LogFileName = (cLogManager.DefaultLogger.Manager as cLogManagerFile).GetLogFileName();
            using (var inStream = new FileStream(LogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var lines = ReadLines(() => inStream, Encoding.UTF8).ToList();
                var list = new List<cM42LogEntry>();
                {
                    for (int i= 0; i < lines.Count; i++)                    
                    {
                        string line = lines[i];
                        try
                        {
                            var parts = line.Split('\t');

                            if (parts.Length >= 5)
                            {
                                if (String.IsNullOrEmpty(parts[0]))
                                {
                                    var lastEntry = list.Last();
                                    lastEntry.Message += Environment.NewLine + parts[4];
                                }
                                else
                                {
                                    DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss:fffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime logDate);
                                    list.Add(new cM42LogEntry()
                                    {
                                        LineNumber = i+1,
                                        date = logDate,
                                        ProcessId = parts[1],
                                        logLvl = parts[3],
                                        Theme = parts[2],
                                        Message = parts[4]
                                    });
                                }
                            }
                        }
                        catch { /*Dont break if there is some strange*/ }
                    }
                }
                return list;                
            }
        }

        /// <summary>
        /// Returns int values directly, narrows long by a cast, and parses the text of anything
        /// else; null, DBNull, unparsable text or any exception give Default. Example: the string
        /// "42" gives 42, while "4.2" gives Default.
        /// </summary>
        private int getIntFromObject(Object o,int Default = 0)
        {
            try
            {
                if (o == null)
                {
                    return Default;
                }

                if (o is DBNull)
                {
                    return Default;
                }

                if (o is int)
                {
                    return (int)o;
                }

                if (o is long)
                {
                    return (int)(long)o;
                }

                if (int.TryParse(o.ToString(), out var result))
                {
                    return result;
                }


            }
            catch { }
            return (Default);
        }

        /// <summary>
        /// Accepts DateTime values or strings that parse in the current culture; null, DBNull,
        /// other types or unparsable text give DateTime.MinValue, which getTicketDetails treats as
        /// a missing creation date.
        /// </summary>
        private DateTime getDateTimeFromObject(Object o)
        {
            try
            {
                if (o == null)
                {
                    return DateTime.MinValue;
                }

                if (o is DBNull)
                {
                    return DateTime.MinValue;
                }

                if (o is DateTime)
                {
                    return (DateTime)o;
                }

                if (o is string && DateTime.TryParse(o.ToString(), out var result))
                {
                    return result;
                }
                

            }
            catch { }
            return (DateTime.MinValue);
        }
        /// <summary>
        /// Null and DBNull give Default; every other value gives its ToString, so numbers and GUIDs
        /// come back as text too.
        /// </summary>
        private string getStringFromObject(Object o,String Default="")
        {
            try
            {
                if (o == null)
                {
                    return Default;
                }

                if (o is DBNull)
                {
                    return Default;
                }

                return o.ToString();
            }
            catch { }
            return (Default);
        }

        /// <summary>
        /// Accepts Guid values or any value whose text parses as a GUID; everything else gives
        /// Guid.Empty, which callers treat as "not present".
        /// </summary>
        private Guid getGuidFromObject(Object o)
        {
            try
            {
                if (o == null)
                {
                    return (Guid.Empty);
                }

                if (o is DBNull)
                {
                    return Guid.Empty;
                }

                if (o is Guid)
                {
                    return (Guid)o;
                }
                if(Guid.TryParse(o.ToString(), out var result))
                {
                    return (result);
                }
                
            }
            catch { }
            return (Guid.Empty);
        }

        /// <summary>
        /// Re-reads and re-parses the whole log to find the entry whose 1-based line number is id;
        /// null when no entry starts on that line, such as a continuation line.
        /// </summary>
        internal cM42LogEntry privGetLogEntry(int id)
        {
            return (privGetLogEntries().Find(x => x.LineNumber == id));
        }

        /*
         * User Role Membership: Roles that the User is assigned to based on the UserID (GUID)
         */
        // GET: getRoleMembershipById
        // gets the roles assigned to a user
        // Rev 2021-12-09
        internal async Task<List<M42Role>> getRoleMembershipById(Guid UserId)
        {
            // Loads the roles whose members include the given user row ID, with an English
            // language extension added to the request. The second result table is used when it has
            // rows, otherwise the first. No roles give an empty list and any error gives null,
            // which ResolveTicketOverviewRoleIdsAsync turns into an empty list.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            List<M42Role> RoleMemberships = new List<M42Role>();
            try
            {
                await Task.Delay(0);

                var filter = $"Members.Id = '{UserId}'";
                cLogManager.LogEntry("ASql Filter: " + filter);
                
                var assignmentRequest = new FragmentRequestBase(SPSSecurityClassRole, ColumnSelectOption.SelectedColumns, "Id as Id, Name as Name");
                assignmentRequest.Where = filter;

                // add language extension request
                var extension = new FragmentRequestExtensionLanguage();
                extension.AddCultureRequest(new CultureInfo("en"));
                assignmentRequest.AddExtension(extension);

                // The load runs in a read-uncommitted transaction scope, so it takes no shared
                // locks and may see uncommitted role data; Complete marks the scope as finished
                // before it is disposed.
                using (var sqlTransaction = new SPSTransactionScope(SPSTransactionScopeOption.Required, new SPSTransactionOptions(System.Data.IsolationLevel.ReadUncommitted)))
                {
                    assignmentRequest.Load();
                    sqlTransaction.Complete();
                }

                DataTable sqlroles = assignmentRequest.DataSet.Tables[1];
                if (sqlroles == null || sqlroles.Rows == null || sqlroles.Rows.Count <= 0)
                {
                    sqlroles = assignmentRequest.DataSet.Tables[0];
                }

                if (sqlroles == null || sqlroles.Rows == null || sqlroles.Rows.Count <= 0)
                {
                    cLogManager.LogEntry("no role membership found with asql='" + filter + "'");
                    return RoleMemberships;
                }

                foreach (DataRow row in sqlroles.Rows)
                {
                    // Rows without an LCID column are taken as they are; with one, only LCID 9
                    // rows count, so each role appears once in the English rows. The ID is then
                    // read from Owner when that column exists, otherwise from ID.
                    if (!row.Table.Columns.Contains("LCID") || ((int)row["LCID"] == 9)) // English
                    {
                        var idColumn = row.Table.Columns.Contains("Owner") ? "Owner" : "ID"; // Owner = multilingual, otherwise use ID
                        var id = getGuidFromObject(row[idColumn]);
                        if (id == Guid.Empty)
                        {
                            cLogManager.LogEntry("no id found for role entry", LogLevels.Warn);
                            continue;
                        }

                        var name = getStringFromObject(row["Name"]);
                        if (string.IsNullOrEmpty(name))
                        {
                            cLogManager.LogEntry("no Name found for entry");
                        }
                        cLogManager.LogEntry($"Role Membership found: ID={id}, Name={name}");
                        RoleMemberships.Add(new M42Role() { 
                            Id = id,
                            Name = name 
                        });
                    }
                }
                return RoleMemberships;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns the user, their roles and an admin flag only when the filter matches exactly one
        /// user; zero users, several users or an error give null. IsAdmin is true when any role
        /// carries the Administrators ID. If the role load fails, Roles is null and IsAdmin false.
        /// </summary>
        internal async Task<object> UserPermissionsInfo(string filter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                await Task.Delay(0);

                UserPermissionsInfo retVal = new UserPermissionsInfo();
                List<M42User> users = getUsersByAsql(filter);
                if (users != null && users.Count == 1)
                {
                    retVal.User = users[0];
                    retVal.Roles = await getRoleMembershipById(retVal.User.Id);
                    retVal.User.IsAdmin = (retVal.Roles?.Where(i => i.Id == Administrators).FirstOrDefault() != null);
                    return retVal;
                }
                else
                    return null;
            }
            catch(Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
