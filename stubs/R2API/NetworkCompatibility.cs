// Stand-in for R2API.Utils' NetworkCompatibility attribute (R2API not available here): marks how the mod must match between players; nothing reads it here.
using System;

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }

    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
