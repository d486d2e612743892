using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using LORDALIX.F4SD;
using LORDALIX.F4SDM;
using Matrix42.Contracts.ServiceManagement.ServiceContracts;
using Matrix42.Hosting.Contracts;
using Matrix42.Pandora.Contracts;
using update4u.SPS.DataLayer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace F4SD.Tests
{
    /// <summary>Does the host's part for the tests: the database from test-data.json, the host's services, controllers with their request.</summary>
    internal static class Host
    {
        public const string AnnaSid = "S-1-5-21-1000-2000-3000-1001";
        public const string BobSid = "S-1-5-21-1000-2000-3000-1002";
        public static readonly Guid Anna = new Guid("a0000000-0000-0000-0000-000000000001");
        public static readonly Guid ServiceDesk = new Guid("5d000000-0000-0000-0000-000000000001");
        public static readonly Guid SecondLevel = new Guid("5d000000-0000-0000-0000-000000000002");
        public static readonly Guid Incident1 = new Guid("e0000000-0000-0000-0000-000000000001");
        public static readonly DependencyContainer Container = new DependencyContainer();

        /// <summary>
        /// Runs once per test run, so all tests share one database and container. They run one at a
        /// time, as the assembly attribute sets.
        /// </summary>
        static Host()
        {
            SPSDatabase.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-data.json"));
            Container.RegisterInstance(typeof(IJournalService), new JournalService());
        }

        /// <summary>
        /// Each call builds a new controller. pathAndQuery only fills Request, so tests pass the
        /// same values again as arguments.
        /// </summary>
        public static F4SDM42WebApiController Api(string pathAndQuery) =>
            new F4SDM42WebApiController(Container, new EnumerationProvider()) { Request = Request(pathAndQuery) };

        public static F4SDM42LogsWebApiController Logs() => new F4SDM42LogsWebApiController { Request = Request("Logs") };

        /// <summary>The log entries written after line <paramref name="lineNumber"/>.</summary>
        public static cM42LogEntry[] LogAfter(int lineNumber) => Logs().getLog2(null).Where(entry => entry.LineNumber > lineNumber).ToArray();

        /// <summary>
        /// Gives 0 for an empty log, so LogAfter(0) then returns every entry.
        /// </summary>
        public static int LastLogLine() => Logs().getLog2(null).LastOrDefault()?.LineNumber ?? 0;

        /// <summary>
        /// Every request is a GET below api/C4ITF4SDWebApi/.
        /// </summary>
        private static HttpRequestMessage Request(string pathAndQuery) =>
            new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/C4ITF4SDWebApi/" + pathAndQuery);
    }
}
