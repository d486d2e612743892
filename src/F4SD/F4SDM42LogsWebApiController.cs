using LORDALIX.Logging;
using LORDALIX.F4SDM;
using Matrix42.WebApi.Contracts;
using Matrix42.WebApi.Contracts.OData;
using Matrix42.Services.Description.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LORDALIX.F4SD
{
    /// <summary>
    /// WebAPI services for reading the log entries.
    /// </summary>
    /// <seealso cref="Matrix42.WebApi.Contracts.ApiController" />
    [RoutePrefix("api/C4ITF4SDWebApi/Logs")]
    public class F4SDM42LogsWebApiController : ApiController
    {
        public static bool IsInitialized { get; private set; } = false;
        private static readonly object initLock = new object();

        #region HelperService
        private readonly F4SDHelperService _f4sdHelperService;

        /// <summary>
        /// Ensures the initialized.
        /// </summary>
        private static void EnsureInitialized()
        {
            // Any failure during logging setup is swallowed so that constructing the controller
            // never throws.
            try
            {
                lock (initLock)
                {
                    // Initialization is skipped when either this controller or
                    // F4SDM42WebApiController has already set up logging, so the log manager is
                    // created only once per process.
                    if (IsInitialized || F4SDM42WebApiController.IsInitialized)
                    {
                        return;
                    }
                    Assembly calledAssembly = Assembly.GetExecutingAssembly();
                    cLogManagerFile.CreateInstance(true, calledAssembly);
                    MethodBase thisMethod = MethodBase.GetCurrentMethod();
                    cLogManager.LogMethodBegin(thisMethod);
                    cLogManager.DefaultLogger.LogAssemblyInfo(calledAssembly,LogLevels.Info);
                    // The flag is set only after the log manager and assembly info succeed; an
                    // exception leaves it false so the next controller instance retries.
                    IsInitialized = true;
                    cLogManager.LogMethodEnd(thisMethod);
                }
            }
            catch { }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="F4SDM42LogsWebApiController"/> class.
        /// </summary>
        public F4SDM42LogsWebApiController()
        {
            this._f4sdHelperService = new F4SDHelperService();
            // Runs on every construction; the lock and flag make repeated calls cheap.
            EnsureInitialized();
        }
        #endregion HelperService
        #region GetLogs
        /// <summary>
        /// Gets the log2. Name must not be "Log" because Log is a grouping in the help.
        /// </summary>
        /// <param name="queryOptions">The query options.</param>
        /// <returns></returns>
        [Route("")]
        [HttpGet]
        public IEnumerable<cM42LogEntry> getLog2(ODataQueryOptions<cM42LogEntry> queryOptions)
        {
            try
            {
                // A null result from the helper service is treated as an empty log rather than an
                // error.
                var rawEntries = this._f4sdHelperService.privGetLogEntries()
                                     ?? Enumerable.Empty<cM42LogEntry>();
                return ApplyLogFilter(rawEntries, queryOptions);
            }
            catch(Exception ex)
            {
                cLogManager.LogException(ex);
                return Enumerable.Empty<cM42LogEntry>();
            }
        }

        /// <summary>
        /// Returns the filtered count for the log stream. This allows OData clients to  
        /// read $count without requesting the entire collection.
        /// </summary>
        /// <param name="queryOptions">The incoming OData options.</param>
        /// <returns>The number of log entries matching the filter.</returns>
        [Route("$count")]
        [HttpGet]
        public int Log2Count(ODataQueryOptions<cM42LogEntry> queryOptions)
        {
            // Unlike getLog2, exceptions here are not caught and reach the caller.
            var rawEntries = this._f4sdHelperService.privGetLogEntries() ?? Enumerable.Empty<cM42LogEntry>();
            // Uses the same filter as getLog2, so the count always matches the number of entries
            // listed for the same $filter.
            return ApplyLogFilter(rawEntries, queryOptions).Count();
        }
        #endregion GetLogs

        #region GetSingle
        /// <summary>
        /// Gets the specified unique key.
        /// </summary>
        /// <param name="id">The uniqueKey.</param>
        /// <returns></returns>
        [Route("{id}")]
        [OperationType(OperationType.Query)]
        public cM42LogEntry GetClass(int id)
        {
            cM42LogEntry wantedObject = this._f4sdHelperService.privGetLogEntry(id);
            // An unknown line number still yields an entry, empty except for the requested
            // LineNumber, instead of null.
            if (wantedObject == null)
            {
                wantedObject = new cM42LogEntry();
                wantedObject.LineNumber = id;
            }
            return wantedObject;
        }
        #endregion GetSingle

        /// <summary>
        /// Applies an OData <c>$filter</c> expression to a collection of log entries. 
        /// The filter is interpreted in a case-insensitive manner and performs a simple 
        /// substring match against the key properties of the log entry.
        /// </summary>
        /// <param name="entries">
        /// The collection of log entries to filter. The caller is responsible for ensuring 
        /// the collection is not <c>null</c>; internally, null values are replaced with an empty sequence.
        /// </param>
        /// <param name="queryOptions">
        /// The OData query options that contain the <c>$filter</c> string. When the filter 
        /// parameter is <c>null</c>, empty, or consists only of whitespace, no filtering is applied.
        /// </param>
        /// <returns>
        /// A filtered <see cref="IEnumerable{T}"/> of <see cref="cM42LogEntry"/> objects where any 
        /// property containing the filter value (logLvl, Theme, or Message) matches the search text. 
        /// If no filter is supplied, the original collection is returned unchanged.
        /// </returns>
        private static IEnumerable<cM42LogEntry> ApplyLogFilter(
            IEnumerable<cM42LogEntry> entries,
            ODataQueryOptions<cM42LogEntry> queryOptions)
        {
            var filtered = entries ?? Enumerable.Empty<cM42LogEntry>();
            var rawFilter = queryOptions?.Filter;

            // The whole $filter text is used as a plain search string, not parsed as an OData
            // expression.
            if (!string.IsNullOrWhiteSpace(rawFilter))
            {
                // An entry matches when any of Message, logLvl or Theme contains the text,
                // ignoring case; null properties never match. For example, "err" matches a logLvl
                // of "Error".
                filtered = filtered.Where(entry =>
                    (entry.Message?.IndexOf(rawFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (entry.logLvl?.IndexOf(rawFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (entry.Theme?.IndexOf(rawFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                );
            }

            // The filter is deferred, so it runs when the caller enumerates or counts the result.
            return filtered;
        }
    }
}
