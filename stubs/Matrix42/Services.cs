// Stand-in for the Matrix42 host's service-management services (enumerations, journal): not the real product.
// Both read the stand-in database that update4u.SPS.DataLayer.SPSDatabase holds.
using System;
using System.Data;
using System.Linq;
using Matrix42.Common;
using Matrix42.Contracts.Platform.Data;
using update4u.SPS.DataLayer;

namespace Matrix42.Contracts.ServiceManagement.EntityContracts
{
    public enum EntityEnumerationVisibilityMode { Default, OnlyVisible, OnlyHidden }

    public class EntityEnumeration
    {
        public string Name { get; set; }
        public EntityEnumerationValue[] Values { get; set; }
    }

    public class EntityEnumerationValue
    {
        public int Value { get; set; }
        public string DisplayString { get; set; }
        public bool Hidden { get; set; }
        public object Extentions { get; set; }
    }
}

namespace Matrix42.Pandora.Contracts
{
    public interface IEnumerationProvider
    {
        DataTable GetEnumeration(string name, bool? hidden);
    }

    /// <summary>Gives the data table of that name, only its hidden or visible rows when <c>hidden</c> has a value.</summary>
    public class EnumerationProvider : IEnumerationProvider
    {
        public DataTable GetEnumeration(string name, bool? hidden)
        {
            DataTable table = SPSDatabase.Data.Tables[name];
            if (table == null || hidden == null || !table.Columns.Contains("Hidden"))
            {
                return table;
            }

            DataTable result = table.Clone();
            foreach (DataRow row in table.Rows)
            {
                if ((ConvertHelper.ParseInt(row["Hidden"], 0) == 1) == hidden.Value)
                {
                    result.ImportRow(row);
                }
            }
            return result;
        }
    }
}

namespace Matrix42.Contracts.Platform.Data
{
    public class JournalEntryInfo
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string Creator { get; set; }
        public string Header { get; set; }
        public bool VisibleInPortal { get; set; }
    }
}

namespace Matrix42.Contracts.ServiceManagement.ServiceContracts
{
    public interface IJournalService
    {
        JournalEntryInfo[] GetJournalList(Guid objectId);
    }

    /// <summary>Reads the entries of one object from the <c>Journal</c> table.</summary>
    public class JournalService : IJournalService
    {
        public JournalEntryInfo[] GetJournalList(Guid objectId)
        {
            DataTable journal = SPSDatabase.Data.Tables["Journal"];
            return (journal?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                .Where(row => string.Equals(Convert.ToString(row["ObjectId"]), objectId.ToString(), StringComparison.OrdinalIgnoreCase))
                .Select(row => new JournalEntryInfo
                {
                    Id = Guid.Parse(Convert.ToString(row["Id"])),
                    Text = row["Text"] as string,
                    CreatedDate = row["CreatedDate"] as DateTime?,
                    Creator = row["Creator"] as string,
                    Header = row["Header"] as string,
                    VisibleInPortal = row["VisibleInPortal"] is true
                })
                .ToArray();
        }
    }
}
