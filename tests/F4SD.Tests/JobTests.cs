/*
 * Runs each job the way the host would. A test builds a controller through Host.Api or Host.Logs,
 * then calls one action with the same arguments it put in the request path and query. It checks
 * either the returned object or, for actions that return an IHttpActionResult, the response that
 * ExecuteAsync produces. Names, GUIDs and counts come from the test-data.json database that Host
 * loads, so they must change together with that file. Log tests write a fresh GUID marker through
 * cLogManager and search for it, so lines left by earlier tests do not matter.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Description;
using LORDALIX.F4SD;
using LORDALIX.Logging;
using Matrix42.Contracts.Common.Security;
using Matrix42.Contracts.ServiceManagement.EntityContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.WebApi.Contracts.OData;
using Xunit;

namespace F4SD.Tests
{
    /// <summary>One test for each job, through the controllers as the host calls them.</summary>
    public class JobTests
    {
        [Fact]
        public async Task IsAlive_answers_no_content()
        {
            // ExecuteAsync has to run to get the HttpResponseMessage at all. ConnectionClose being
            // true means the action sets a Connection: close header on its empty 204 answer.
            var response = await Host.Api("isAlive").isAlive().ExecuteAsync(CancellationToken.None);

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.True(response.Headers.ConnectionClose);
        }

        [Fact]
        public async Task DirectLinkCreateTicket_presets_user_and_asset()
        {
            var link = await Host.Api($"getDirectLinkCreateTicket?sid={Host.BobSid}&assetname=PC-001").getDirectLinkCreateTicket(Host.BobSid, "PC-001");

            Assert.StartsWith("http://localhost/wm/app-ServiceDesk/notSet/create-object/SPSActivityTypeTicket?", link.Link);
            // The presetParams value is URL-encoded JSON. Initiator is the user that
            // test-data.json gives BobSid, and Asset is the asset named PC-001. The subject and
            // description hold placeholder texts, and SubjectParameter reports the subject's
            // placeholder.
            Assert.EndsWith("presetParams=" + WebUtility.UrlEncode("{\"SPSActivityClassBase\":{\"Subject\":\"PARAM_SUBJECT\",\"DescriptionHTML\":\"PARAM_DESCRIPTION\"," +
                "\"Initiator\":\"b0000000-0000-0000-0000-000000000002\"},\"SPSActivityClassIncident\":{\"Asset\":\"a5500000-0000-0000-0000-000000000001\"}}"), link.Link);
            Assert.Equal("PARAM_SUBJECT", link.SubjectParameter);
        }

        [Fact]
        public async Task DirectLinkF4SD_gives_the_search_command_of_each_type()
        {
            // Parses the same eoid that goes into the query, so the URL and the argument cannot
            // disagree.
            Task<string> Link(string eoid, string type) => Host.Api($"getDirectLinkF4SD?eoid={eoid}&type={type}").getDirectLinkF4SD(Guid.Parse(eoid), type);

            // Each type gives its own command: user gives a SID search, asset gives a computer
            // search with the domain, and ticket gives the ticket's name and id plus its user's
            // name and SID. The display name is form-encoded, so a comma becomes %2C and a space
            // becomes +.
            Assert.Equal("f4sdsend://localhost/?command=UserSidSearch&name=Berger%2C+Bob&sids=" + Host.BobSid,
                await Link("b0000000-0000-0000-0000-0000000000e2", "user"));
            Assert.Equal("f4sdsend://localhost/?command=ComputerDomainSearch&name=PC-001&domain=EXAMPLE",
                await Link("a5500000-0000-0000-0000-0000000000e1", "asset"));
            Assert.Equal($"f4sdsend://localhost/?command=TicketSearch&tname=INC00001&tid={Host.Incident1}&uname=Berger%2C+Bob&sids={Host.BobSid}",
                await Link(Host.Incident1.ToString(), "ticket"));
        }

        [Fact]
        public async Task TicketList_gives_the_users_tickets_newest_number_first()
        {
            // 100000 hours is about 11.4 years (100000 / 8760), which is wide enough to keep the
            // closed INC00003 in the list.
            var tickets = await Host.Api($"getTicketList?sid={Host.BobSid}&hours=100000").getTicketList(Host.BobSid, 100000);

            // The expected order is the names sorted descending as text: TCK sorts above INC, and
            // within each prefix the higher number comes first.
            Assert.Equal(new[] { "TCK00004", "TCK00002", "INC00003", "INC00001" }, tickets.Select(ticket => ticket.Name));
            // tickets[3] is INC00001. Its status comes back both as text and as the numeric id
            // 201, together with its activity type.
            Assert.Equal(("In Progress", 201, "SPSActivityTypeIncident"), (tickets[3].Status, tickets[3].StatusId, tickets[3].ActivityType));
        }

        [Fact]
        public async Task TicketDetails_gives_category_path_asset_state_and_links()
        {
            var ticket = await Host.Api($"getTicketDetails?objectId={Host.Incident1}").getTicketDetails(Host.Incident1);

            Assert.Equal("INC00001", ticket.Name);
            // The category path is joined from the top level down with " > ".
            Assert.Equal("Hardware > Printer", ticket.CategoryHierarchical);
            Assert.Equal("Prints nothing.", ticket.Description);
            Assert.Equal(("PC-001", "EXAMPLE", "SPSComputerType"), (ticket.AssetName, ticket.AssetDomain, ticket.AssetCIName));
            Assert.Equal(("In Progress", "Email"), (ticket.Status, ticket.CreationSource));
            Assert.Equal($"http://localhost/wm/app-ServiceDesk/notSet/edit-object/SPSActivityTypeIncident/{Host.Incident1}", ticket.DirectLinkEdit);
            // Only the prefix is checked, because the view-options part that follows is not fixed
            // by this test.
            Assert.StartsWith($"http://localhost/wm/app-ServiceDesk/notSet/preview-object/SPSActivityTypeIncident/{Host.Incident1}/0/?view-options=", ticket.DirectLinkClose);
        }

        [Fact]
        public async Task TicketHistory_gives_the_journal_as_plain_text()
        {
            var history = await Host.Api($"getTicketHistory?objectId={Host.Incident1}").getTicketHistory(Host.Incident1);

            // Incident1 has exactly one journal entry in test-data.json, so Single also fails if
            // the action returns extra or duplicate entries.
            var entry = Assert.Single(history);
            Assert.Equal(("Created", "Berger, Bob", "Created by email.", true), (entry.Header, entry.CreatedBy, entry.Description, entry.IsVisibleForUser));
        }

        [Fact]
        public async Task OverviewCounts_count_the_users_own_tickets_per_key()
        {
            var result = await Host.Api($"getTicketOverviewCounts?sid={Host.AnnaSid}&scope=personal").getTicketOverviewCounts(Host.AnnaSid);

            // In personal scope all ten keys come back, even those counting 0. Every Tickets key
            // is 0 here, while the role-scope test in RuleTests gets non-zero values for the same
            // user.
            Assert.Equal(new Dictionary<string, int>
            {
                ["TicketsNew"] = 0, ["TicketsActive"] = 0, ["TicketsCritical"] = 0, ["TicketsNewInfo"] = 0,
                ["IncidentNew"] = 1, ["IncidentActive"] = 1, ["IncidentCritical"] = 1, ["IncidentNewInfo"] = 1,
                ["UnassignedTickets"] = 1, ["UnassignedTicketsCritical"] = 1
            }, result.Counts);
        }

        [Fact]
        public async Task OverviewCountsByRoles_count_per_role()
        {
            // RoleGuids and Keys are filled by collection initializers, so the request must create
            // both collections itself. Leaving them null would throw before the call.
            var request = new F4SDM42WebApiController.TicketOverviewCountsByRolesRequest
            {
                RoleGuids = { Host.ServiceDesk, Host.SecondLevel },
                Keys = { "TicketsNew", "TicketsCritical", "IncidentNew" }
            };

            var result = await Host.Api("getTicketOverviewCountsByRoles").getTicketOverviewCountsByRoles(request);

            // Roles are keyed by Guid.ToString(), which is lowercase with hyphens. Only the three
            // asked keys appear for each role.
            Assert.Equal(new Dictionary<string, int> { ["TicketsNew"] = 1, ["TicketsCritical"] = 2, ["IncidentNew"] = 1 }, result.CountsByRole[Host.ServiceDesk.ToString()]);
            Assert.Equal(new Dictionary<string, int> { ["TicketsNew"] = 1, ["TicketsCritical"] = 1, ["IncidentNew"] = 0 }, result.CountsByRole[Host.SecondLevel.ToString()]);
        }

        [Fact]
        public async Task OverviewRelations_give_the_newest_tickets_of_a_key()
        {
            // The role scope holds two critical tickets (see the role-scope count test). A count
            // of 1 keeps just one of them.
            var relations = await Host.Api($"getTicketOverviewRelations?sid={Host.AnnaSid}&scope=role&key=TicketsCritical&count=1")
                .getTicketOverviewRelations(Host.AnnaSid, "role", "TicketsCritical", 1);

            var relation = Assert.Single(relations);
            Assert.Equal(("TCK00002", new Guid("e0000000-0000-0000-0000-000000000002")), (relation.Name, relation.id));
            // Infos holds strings, and its StatusId carries the state name, unlike the numeric
            // StatusId of the ticket list.
            Assert.Equal(("New monitor", "New", "SPSActivityTypeTicket"), (relation.Infos["Summary"], relation.Infos["StatusId"], relation.Infos["ActivityType"]));
        }

        [Fact]
        public async Task Pickup_gives_the_values_with_only_their_position()
        {
            var pickup = await Host.Api("getPickup/SPSActivityPickupState?mode=OnlyVisible&group=1")
                .getPickup("SPSActivityPickupState", EntityEnumerationVisibilityMode.OnlyVisible, 1);

            Assert.Equal(new[] { 200, 201 }, pickup.Values.Select(value => value.Value));
            // The expected value is written as 2L because the dictionary holds objects: a stored
            // long 2 does not equal an int 2, so the literal's type must match.
            Assert.Equal(new Dictionary<string, object> { ["Position"] = 2L }, pickup.Values[1].Extentions);
            Assert.Equal("In Progress", pickup.Values[1].DisplayString);
        }

        [Fact]
        public async Task MyRoleMemberships_give_the_signed_in_user_and_roles()
        {
            var previous = Thread.CurrentPrincipal;
            // getMyRoleMemberships reads the user from Thread.CurrentPrincipal. The finally block
            // puts the previous principal back, so later tests, such as the one in RuleTests that
            // expects a refusal without a principal, see no leftover user.
            Thread.CurrentPrincipal = new M42Principal(Host.Anna);
            try
            {
                // The action's result is cast to UserPermissionsInfo to reach User and Roles.
                var info = (UserPermissionsInfo)await Host.Api("getMyRoleMemberships").getMyRoleMemberships();

                Assert.Equal(("Admin, Anna", true), (info.User.Name, info.User.IsAdmin));
                // This user has two roles, and they are checked in the order the action returns
                // them.
                Assert.Equal(new[] { "Administrators", "Service Desk" }, info.Roles.Select(role => role.Name));
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        [Fact]
        public async Task RoleMemberships_give_user_roles_and_admin_flag()
        {
            var info = (UserPermissionsInfo)await Host.Api($"getRoleMemberships?sid={Host.BobSid}").getRoleMemberships(Host.BobSid);

            Assert.Equal(("Berger, Bob", false, 7), (info.User.Name, info.User.IsAdmin, info.User.LanguageId));
            Assert.Equal(Host.ServiceDesk, Assert.Single(info.Roles).Id);
        }

        [Fact]
        public async Task LogLevel_switches_the_method_begin_and_end_lines()
        {
            // setDebugMode answers with the level now in force: "1" gives Trace and "0" gives
            // Info, which leaves the level at Info for the tests that follow.
            Assert.Equal("Trace", await Host.Api("loglevel?debug=1").setDebugMode("1"));
            // Takes the last line number first so that only entries from the next call are
            // examined.
            int line = Host.LastLogLine();
            await Host.Api($"getTicketHistory?objectId={Host.Incident1}").getTicketHistory(Host.Incident1);
            // At Trace level the helper's GetJournalEntries writes a Begin line.
            Assert.Contains(Host.LogAfter(line), entry => entry.Theme == "F4SDHelperService.GetJournalEntries" && entry.Message == "Begin");

            Assert.Equal("Info", await Host.Api("loglevel?debug=0").setDebugMode("0"));
            line = Host.LastLogLine();
            await Host.Api($"getTicketHistory?objectId={Host.Incident1}").getTicketHistory(Host.Incident1);
            // NotEmpty guards the next check: without it, an empty result would pass
            // DoesNotContain without proving anything.
            Assert.NotEmpty(Host.LogAfter(line));
            Assert.DoesNotContain(Host.LogAfter(line), entry => entry.logLvl == "Trace");
        }

        [Fact]
        public async Task Log_gives_the_last_lines_as_table_or_the_folder_as_zip()
        {
            // The controller is built before the marker is written, so the table must still show
            // the entry written afterwards.
            var api = Host.Api("log?download=0&count=2");
            string marker = Guid.NewGuid().ToString();
            cLogManager.LogEntry(marker);

            var table = await api.getLog("0", 2).ExecuteAsync(CancellationToken.None);
            string html = await table.Content.ReadAsStringAsync();
            Assert.Equal("text/html", table.Content.Headers.ContentType.MediaType);
            // With a count of 2 there are exactly two "<tr>" matches, so each entry gets one row
            // and no header row is written with "<tr>".
            Assert.Equal(2, Regex.Matches(html, "<tr>").Count);
            // LogEntry without a level writes Info, and the marker row is the last one, directly
            // before the table closes.
            Assert.Contains($"<td><nobr>Info</nobr></td><td><nobr>{marker}</nobr></td></tr>{Environment.NewLine}</table>", html);

            // With download "1" the same action returns a zip of the log folder instead of a
            // table.
            var zip = await Host.Api("log?download=1").getLog("1").ExecuteAsync(CancellationToken.None);
            using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            {
                Assert.Contains(archive.Entries, entry => entry.Name == "F4SD.log");
            }
            Assert.Equal("F4SD.zip", zip.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public void Logs_give_parsed_entries_by_filter_count_and_line()
        {
            var logs = Host.Logs();
            string marker = Guid.NewGuid().ToString();
            cLogManager.LogEntry(marker, LogLevels.Warn);
            var filter = new ODataQueryOptions<LORDALIX.F4SDM.cM42LogEntry> { Filter = marker };

            // The marker is a new GUID, so the filter matches only this entry. Theme is empty for
            // an entry written by LogEntry.
            var entry = Assert.Single(logs.getLog2(filter));
            Assert.Equal(("Warn", "", marker), (entry.logLvl, entry.Theme, entry.Message));
            Assert.Equal(1, logs.Log2Count(filter));
            // GetClass finds the same entry again by its line number alone.
            Assert.Equal(marker, logs.GetClass(entry.LineNumber).Message);
        }

        [Fact]
        public void Registrator_registers_an_api_explorer()
        {
            var container = new DependencyContainer();

            // Passing one container as both arguments means the resolver has no IApiExplorer yet,
            // so the registrator adds an ApiExplorer. Compare RuleTests, where the resolver
            // already has one.
            new F4SDM42DependencyRegistrator().Register(container, container);

            Assert.IsType<ApiExplorer>(container.TryGet(typeof(IApiExplorer)));
        }
    }
}
