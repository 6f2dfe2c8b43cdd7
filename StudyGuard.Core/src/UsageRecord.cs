/*
 * Data-contract shapes for usage history. UsageRecord holds one aggregated opening of an app or a
 * site, and UsagePage wraps one slice of those records with the total, offset, limit and an error
 * message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StudyGuard
{
    [DataContract]
    public sealed class UsageRecord
    {
        [DataMember] public string Id;
        [DataMember] public string Day;
        [DataMember] public string Kind;
        [DataMember] public string Target;
        [DataMember] public string Identifier;
        [DataMember] public string FirstAtUtc;
        [DataMember] public string LastAtUtc;
        [DataMember] public int Count;
        [DataMember] public string Source;
    }

    [DataContract]
    public sealed class UsagePage
    {
        [DataMember] public int Total;
        [DataMember] public int Offset;
        [DataMember] public int Limit;
        [DataMember] public string Error;
        /// <summary>
        /// Starts as an empty list, so a page returned with an error still carries a non-null
        /// collection.
        /// </summary>
        [DataMember] public List<UsageRecord> Records = new List<UsageRecord>();
    }
}
