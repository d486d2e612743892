/*
 * Checks the rules behind the jobs: which tickets each overview key and queue option selects, and
 * the hours window for closed tickets. It also covers malformed SIDs, missing or ambiguous users
 * and a missing principal, plus visibility and group filters on pickups. On the log side it checks
 * level filters and counts in the log table, multi-line and exception entries in the parser, and
 * when the registrator adds an API explorer. Like JobTests, it drives controllers through Host,
 * and its expected names and counts follow test-data.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Description;
using LORDALIX.F4SD;
using LORDALIX.F4SDM;
using LORDALIX.Logging;
using Matrix42.Contracts.ServiceManagement.EntityContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.WebApi.Contracts.OData;
using Xunit;

namespace F4SD.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public async Task OverviewKeys_in_role_scope_apply_each_rule_to_the_roles_tickets()
        {
            // These are the same user and keys as the personal-scope test in JobTests, but here
            // the Tickets keys count the role's tickets and so are no longer 0.
            var result = await Host.Api($"getTicketOverviewCounts?sid={Host.AnnaSid}&scope=role").getTicketOverviewCounts(Host.AnnaSid, "role");

            // INC00001 incident in progress, critical, new info; TCK00002 new, unassigned, critical; TCK00004 on hold, critical, new info.
            Assert.Equal(new Dictionary<string, int>
            {
                ["TicketsNew"] = 1, ["TicketsActive"] = 1, ["TicketsCritical"] = 2, ["TicketsNewInfo"] = 1,
                ["IncidentNew"] = 1, ["IncidentActive"] = 1, ["IncidentCritical"] = 1, ["IncidentNewInfo"] = 1,
                ["UnassignedTickets"] = 1, ["UnassignedTicketsCritical"] = 1
            }, result.Counts);
        }

        [Fact]
        public async Task OverviewCounts_take_the_asked_keys_and_nothing_without_a_sid()
        {
            // An unknown key gets 0 instead of an error, and only the asked keys appear in Counts.
            var bob = await Host.Api($"getTicketOverviewCounts?sid={Host.BobSid}&keys=TicketsActive,IncidentActive,Unknown").getTicketOverviewCounts(Host.BobSid, keys: "TicketsActive,IncidentActive,Unknown");
            // An empty sid finds no user, so the asked key counts 0.
            var nobody = await Host.Api("getTicketOverviewCounts?keys=TicketsActive").getTicketOverviewCounts("", keys: "TicketsActive");

            Assert.Equal(new Dictionary<string, int> { ["TicketsActive"] = 1, ["IncidentActive"] = 0, ["Unknown"] = 0 }, bob.Counts);
            Assert.Equal(0, nobody.Counts["TicketsActive"]);
        }

        /// <summary>
        /// Against the four tickets of BobSid: option 0 keeps all of them. Option 1 drops TCK00004.
        /// Option 2 also drops TCK00002. Option 3 keeps only TCK00002, even with no queues given.
        /// The queue list separates entries with "|", with a name and a GUID split by ":" in each.
        /// </summary>
        [Theory]
        [InlineData(0, "1st Level:90000000-0000-0000-0000-000000000001", "TCK00004,TCK00002,INC00003,INC00001")]
        [InlineData(1, "1st Level:90000000-0000-0000-0000-000000000001", "TCK00002,INC00003,INC00001")]
        [InlineData(2, "bad|1st%20Level:90000000-0000-0000-0000-000000000001|x:no-guid", "INC00003,INC00001")]
        [InlineData(2, "Renamed:90000000-0000-0000-0000-000000000001", "INC00003,INC00001")]
        [InlineData(3, "", "TCK00002")]
        public async Task Queue_options_select_by_queue_name_or_id(int option, string queues, string expected)
        {
            // The queues go into the URL encoded but reach the action raw, as the host would pass
            // them after decoding.
            var tickets = await Host.Api($"getTicketList?sid={Host.BobSid}&hours=100000&queueoption={option}&queues={WebUtility.UrlEncode(queues)}")
                .getTicketList(Host.BobSid, 100000, option, queues);

            Assert.Equal(expected, string.Join(",", tickets.Select(ticket => ticket.Name)));
        }

        [Theory]
        [InlineData(2, "1st Level:90000000-0000-0000-0000-000000000001", 0, 1)]
        [InlineData(3, "", 1, 0)]
        public async Task Overview_queue_options_limit_the_counted_tickets(int option, string queues, int ticketsCritical, int incidentCritical)
        {
            var result = await Host.Api($"getTicketOverviewCounts?sid={Host.AnnaSid}&scope=role&keys=TicketsCritical,IncidentCritical&queueoption={option}&queues={WebUtility.UrlEncode(queues)}")
                .getTicketOverviewCounts(Host.AnnaSid, "role", "TicketsCritical,IncidentCritical", option, queues);

            // In role scope, without a queue option, the counts are 2 and 1 (see the first test).
            // Option 2 leaves 0 and 1, and option 3 leaves 1 and 0.
            Assert.Equal((ticketsCritical, incidentCritical), (result.Counts["TicketsCritical"], result.Counts["IncidentCritical"]));
        }

        [Fact]
        public async Task TicketList_takes_closed_tickets_only_within_the_hours()
        {
            // Counts the whole hours since INC00003 was closed. The int cast truncates, so +1
            // always reaches past the close time and -1 always stops short of it.
            int hoursSinceClosed = (int)(DateTime.UtcNow - new DateTime(2026, 12, 10, 16, 0, 0)).TotalHours;

            var within = await Host.Api($"getTicketList?sid={Host.BobSid}&hours={hoursSinceClosed + 1}").getTicketList(Host.BobSid, hoursSinceClosed + 1);
            var before = await Host.Api($"getTicketList?sid={Host.BobSid}&hours={hoursSinceClosed - 1}").getTicketList(Host.BobSid, hoursSinceClosed - 1);

            Assert.Contains(within, ticket => ticket.Name == "INC00003");
            Assert.DoesNotContain(before, ticket => ticket.Name == "INC00003");
            // The three open tickets stay whatever the hours value is.
            Assert.Equal(3, before.Count);
        }

        [Fact]
        public async Task Malformed_sid_finds_no_user()
        {
            // A lowercase SID is treated as malformed and finds no user, so the link carries no
            // Initiator.
            string lowerCase = Host.BobSid.ToLowerInvariant();
            var link = await Host.Api($"getDirectLinkCreateTicket?sid={lowerCase}").getDirectLinkCreateTicket(lowerCase);
            var byValidSid = await Host.Api("getTicketOverviewCountsByRoles").getTicketOverviewCountsByRoles(new F4SDM42WebApiController.TicketOverviewCountsByRolesRequest { Sid = Host.AnnaSid });
            var byShortSid = await Host.Api("getTicketOverviewCountsByRoles").getTicketOverviewCountsByRoles(new F4SDM42WebApiController.TicketOverviewCountsByRolesRequest { Sid = "S-1-5" });

            Assert.DoesNotContain("Initiator", WebUtility.UrlDecode(link.Link));
            // The valid SID gives its two role keys in this order. A SID as short as "S-1-5" gives
            // no roles at all.
            Assert.Equal(new[] { "a5d7b682-b211-4d94-a96d-8c57eedafdea", Host.ServiceDesk.ToString() }, byValidSid.CountsByRole.Keys);
            Assert.Empty(byShortSid.CountsByRole);
        }

        [Theory]
        [InlineData("nobody@example.local")]
        [InlineData("team@example.local")]
        [InlineData("")]
        public async Task RoleMemberships_without_exactly_one_user_are_empty(string upn)
        {
            // The rows cover a UPN with no user, one that the test name implies matches more than
            // one user, and an empty one. Each gives an empty user id and no roles.
            var info = (UserPermissionsInfo)await Host.Api($"getRoleMemberships?upn={upn}").getRoleMemberships(upn: upn);

            Assert.Equal(Guid.Empty, info.User.Id);
            Assert.Empty(info.Roles);
        }

        [Fact]
        public async Task MyRoleMemberships_without_a_principal_are_refused()
        {
            // No principal is set here, since JobTests restores the previous one, so the action
            // throws instead of answering.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Host.Api("getMyRoleMemberships").getMyRoleMemberships());
        }

        [Fact]
        public async Task Pickup_filters_by_visibility_and_state_group()
        {
            async Task<IEnumerable<int>> Values(EntityEnumerationVisibilityMode mode, int group) =>
                (await Host.Api($"getPickup/SPSActivityPickupState?mode={mode}&group={group}").getPickup("SPSActivityPickupState", mode, group)).Values.Select(value => value.Value);

            // Group -1 applies no state-group filter, as the Default row below shows. OnlyHidden
            // then leaves only 203.
            Assert.Equal(new[] { 203 }, await Values(EntityEnumerationVisibilityMode.OnlyHidden, -1));
            Assert.Equal(new[] { 204 }, await Values(EntityEnumerationVisibilityMode.Default, 2));
            // Default mode keeps visible and hidden values together: 200 and 201 from the
            // OnlyVisible test, plus 203 and 204.
            Assert.Equal(new[] { 200, 201, 203, 204 }, await Values(EntityEnumerationVisibilityMode.Default, -1));
            // An unknown pickup name throws rather than returning an empty list.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Host.Api("getPickup/Missing").getPickup("Missing"));
        }

        [Fact]
        public async Task Log_table_keeps_the_filtered_levels_and_the_last_count()
        {
            // Worked case: the warn,error filter drops the Info entry -4. A count of 2 then keeps
            // the last two of -1, -2 and -3, which are -2 and -3.
            string marker = Guid.NewGuid().ToString();
            var api = Host.Api("log?count=2&filter=warn,error");
            cLogManager.LogEntry(marker + "-1", LogLevels.Warn);
            cLogManager.LogEntry(marker + "-2", LogLevels.Error);
            cLogManager.LogEntry(marker + "-3", LogLevels.Warn);
            cLogManager.LogEntry(marker + "-4");

            string html = await (await api.getLog("0", 2, "warn,error").ExecuteAsync(CancellationToken.None)).Content.ReadAsStringAsync();

            Assert.Equal(new[] { marker + "-2", marker + "-3" }, Regex.Matches(html, marker + "-\\d").Cast<Match>().Select(match => match.Value));
            Assert.Equal(2, Regex.Matches(html, "<tr>").Count);
        }

        [Fact]
        public void Logs_join_continuation_lines_and_match_level_or_theme_in_any_case()
        {
            var logs = Host.Logs();
            int line = Host.LastLogLine();
            string marker = Guid.NewGuid().ToString();
            // The newline inside the message must come back as one entry with its continuation
            // line, not as two entries.
            cLogManager.LogEntry(marker + Environment.NewLine + "second line", LogLevels.Error);
            cLogManager.LogException(new InvalidTimeZoneException(marker));

            var entries = Host.LogAfter(line);
            Assert.Equal(marker + Environment.NewLine + "second line", entries[0].Message);
            // For a logged exception, Theme is the exception's full type name and Message is its
            // message.
            Assert.Equal(("System.InvalidTimeZoneException", marker), (entries[1].Theme, entries[1].Message));
            // The lowercase filter still finds the entry through its theme, and "ERROR" below
            // matches the level, so matching ignores case.
            var byTheme = new ODataQueryOptions<cM42LogEntry> { Filter = "invalidtimezone" };
            Assert.Contains(logs.getLog2(byTheme), entry => entry.LineNumber == entries[1].LineNumber);
            var byLevel = new ODataQueryOptions<cM42LogEntry> { Filter = "ERROR" };
            Assert.Equal(logs.getLog2(byLevel).Count(), logs.Log2Count(byLevel));
            // Error entries from other tests can add to this count, so only a lower bound of the
            // two Error entries written here is checked.
            Assert.True(logs.Log2Count(byLevel) >= 2);
        }

        [Fact]
        public void Log_line_that_does_not_exist_gives_an_empty_entry()
        {
            // A line number that no entry has still returns an entry: it keeps the number, has a
            // null Message, and gets the DisplayName "Line " plus the number.
            var entry = Host.Logs().GetClass(int.MaxValue);

            Assert.Equal((int.MaxValue, null, "Line 2147483647"), (entry.LineNumber, entry.Message, entry.DisplayName));
        }

        [Fact]
        public void Registrator_keeps_an_explorer_the_resolver_has_and_refuses_null()
        {
            var resolver = new DependencyContainer();
            resolver.RegisterInstance(typeof(IApiExplorer), new ApiExplorer(new System.Web.Http.HttpConfiguration()));
            var container = new DependencyContainer();
            var registrator = new F4SDM42DependencyRegistrator();

            registrator.Register(container, resolver);

            // Because the resolver already provides an IApiExplorer, the registrator adds none to
            // the container.
            Assert.Null(container.TryGet(typeof(IApiExplorer)));
            // Each null argument is refused with its own parameter name.
            Assert.Equal("container", Assert.Throws<ArgumentNullException>(() => registrator.Register(null, resolver)).ParamName);
            Assert.Equal("resolver", Assert.Throws<ArgumentNullException>(() => registrator.Register(container, null)).ParamName);
        }
    }
}
