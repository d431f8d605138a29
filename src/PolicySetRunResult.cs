using System.Collections.Generic;

namespace BLCharacterImport
{
    /// <summary>
    /// Result of one enact/repeal-set run.
    /// </summary>
    public sealed class PolicySetRunResult
    {
        public readonly List<string> Enacted = new List<string>();
        public readonly List<string> Repealed = new List<string>();
        public readonly List<string> Failed = new List<string>();
        public readonly List<string> UnknownIds = new List<string>();
        public int InfluenceSpent;
        /// <summary>Null when the whole set ran; otherwise the reason the run stopped.</summary>
        public string StopReason;
    }
}
