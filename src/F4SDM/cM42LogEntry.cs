/*
 * One log line as served by the logs Web API, identified and displayed by its line number.
 */
using Matrix42.Services.Description.Contracts;
using System;

namespace LORDALIX.F4SDM
{
    [DisplayName(Name = "Log Entry", Type = DisplayNameTypes.Pattern)]
    public class cM42LogEntry
    {
        public string DisplayName => $"Line {this.LineNumber}";
        
        public DateTime date { get; set; }
        public string ProcessId { get; set; }
        public string logLvl { get; set; }
        public string Theme { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Only code inside this assembly can set the line number that identifies the entry.
        /// </summary>
        [Identifier]
        public int LineNumber { get; internal set; }
    }
}
