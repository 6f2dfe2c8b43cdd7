using System.Collections.Generic;
using System.Runtime.Serialization;

namespace StudyGuard
{
    /// <summary>
    /// One message from the parent panel page (assets/ui/app.js) to WebUiWindow. Which members
    /// count depends on Command; the JSON keys are the member names.
    /// </summary>
    [DataContract]
    public sealed class UiRequest
    {
        [DataMember] public string Command;
        /// <summary>Echoed in the reply so the page can match it to its call.</summary>
        [DataMember] public string Id;
        [DataMember] public int Minutes;
        [DataMember] public bool Confirmed;
        [DataMember] public string Value;
        [DataMember] public string Name;
        [DataMember] public string Path;
        [DataMember] public string Kind;
        [DataMember] public bool Enabled;
        /// <summary>-1 keeps the current expiry, 0 means permanent, otherwise minutes from now.</summary>
        [DataMember] public int Expiry;
        [DataMember] public string Host;
        [DataMember] public bool Subdomains;
        [DataMember] public bool Media;
        [DataMember] public string Days;
        [DataMember] public string Start;
        [DataMember] public string End;
        [DataMember] public int Offset;
    }

    /// <summary>
    /// A message from WebUiWindow to the page: Type "reply" answers the request with the same Id,
    /// Type "state" is the background push.
    /// </summary>
    [DataContract]
    public sealed class UiReply
    {
        [DataMember] public string Type;
        [DataMember] public string Id;
        [DataMember] public bool Ok;
        [DataMember] public string Error;
        [DataMember] public string Notice;
        [DataMember] public string Confirm;
        [DataMember] public List<UiCheck> Checks;
        [DataMember] public List<UiInstalledApp> Apps;
        [DataMember] public int UnreadableSources;
        [DataMember] public string PickedPath;
        [DataMember] public string PickedName;
        [DataMember] public UsagePage Usage;
        [DataMember] public GuardSnapshot Snapshot;
        [DataMember] public bool Connected;
        [DataMember] public string Version;
        [DataMember] public string PhoneMasked;
        [DataMember] public bool PhoneBound;
    }

    [DataContract]
    public sealed class UiInstalledApp
    {
        [DataMember] public string Name;
        [DataMember] public string Path;
        [DataMember] public string Publisher;
        [DataMember] public string Origin;
        /// <summary>Already in the allowed list (same path, ignoring case).</summary>
        [DataMember] public bool Added;
    }

    [DataContract]
    public sealed class UiCheck
    {
        [DataMember] public string Level;
        [DataMember] public string Name;
        [DataMember] public string Message;
    }
}
