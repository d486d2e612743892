/*
 * Enums for a search result's class and status and for two information classes, and an entry
 * pairing one information class with a Guid.
 */
using System;

namespace LORDALIX.FASD.Base
{
    public enum enumF4sdSearchResultClass
    {
        Ticket
    }

    public enum enumF4sdSearchResultStatus
    {
        Unknown,
        Ok
    }

    public enum enumFasdInformationClass
    {
        SystemCenterActivity,
        SystemCenterUser
    }

    public class cF4sdIdentityEntry
    {
        public enumFasdInformationClass Class { get; set; }
        public Guid Id { get; set; }
    }
}
