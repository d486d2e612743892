/*
 * Plain data holders with public get/set properties and no logic: a full ticket record, a journal
 * item type nested in it, a shorter ticket summary and a queue name with its id.
 */
using System;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Text and numeric forms such as Status and StatusId, Priority and PriorityId, or Impact and
    /// ImpactId are separate properties; nothing here derives one from the other or keeps them in
    /// step.
    /// </summary>
    public class cF4SDTicket
    {
        public Guid TicketObjectId { get; set; }
        public string Name { get; set; }
        public string CIName { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public Guid AffectedUserId { get; set; }
        public string AffectedUser { get; set; }
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// Not nullable: if never set it reads as DateTime.MinValue rather than null, just as the
        /// Guid properties default to Guid.Empty.
        /// </summary>
        public DateTime ClosingDate { get; set; }
        /// <summary>
        /// The HTML and plain text of the description, and of the solution below, are set
        /// independently; no conversion happens in this class.
        /// </summary>
        public string DescriptionHtml { get; set; }
        public string Description { get; set; }
        public string SolutionHtml { get; set; }
        public string Solution { get; set; }
        public string Priority { get; set; }
        public int PriorityId { get; set; }
        public int CreationSourceId { get; set; }
        public string CreationSource { get; set; }
        public string CategoryHierarchical { get; set; }
        public Guid CategoryId { get; set; }
        public string Category { get; set; }
        public string DirectLinkPreview { get; set; }
        public string DirectLinkEdit { get; set; }
        public string DirectLinkClose { get; set; }
        public string Urgency { get; set; }
        public int UrgencyId { get; set; }
        public string Impact { get; set; }
        public int ImpactId { get; set; }
        public Guid AssetId { get; set; }
        public string AssetName { get; set; }
        public string AssetDomain { get; set; }
        public Guid AssetCIId { get; set; }
        public string AssetCIName { get; set; }
        public int AssetSKUAssetGroupId { get; set; }
        public string AssetSKUAssetGroup { get; set; }
        public int AssetSKUTypeId { get; set; }
        public string AssetSKUType { get; set; }

        /// <summary>
        /// Only nested as a type: cF4SDTicket has no property that holds these items.
        /// </summary>
        public class cTicketJournalItem
        {
            public Guid JournalId { get; set; }
            public Guid ActivityObjectId { get; set; }
            public string Header { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreationDate { get; set; }
            public string DescriptionHtml { get; set; }
            public string Description { get; set; }
            public bool IsVisibleForUser { get; set; }
        }
    }

    /// <summary>
    /// Shares some fields with cF4SDTicket but is its own class; no code here converts between the
    /// two.
    /// </summary>
    public class cF4SDTicketSummary
    {
        public Guid TicketObjectId { get; set; }
        public string Name { get; set; }
        public string ActivityType { get; set; }
        public string Summary { get; set; }
        public int StatusId { get; set; }
        public string Status { get; set; }
        public Guid ServiceId { get; set; }
        public string ServiceName { get; set; }
        public string AssetName { get; set; }
        public string AssetCIName { get; set; }
        public bool IsPrimaryAccount { get; set; }
    }

    public class cApiM42TicketQueueInfo
    {
        public string QueueName { get; set; }
        public Guid QueueID { get; set; }
    }
}
