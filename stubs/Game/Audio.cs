// Stand-in for Risk of Rain 2's networked sound events (RoR2, RoR2.Audio; the game is not available
// here): the catalog gives each loaded NetworkSoundEventDef the next index, and EntitySoundManager
// plays the def's event through Util.PlaySound, which records it.
using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public static class NetworkSoundEventCatalog
    {
        internal static readonly List<NetworkSoundEventDef> defs = new List<NetworkSoundEventDef>();

        internal static void Register(IEnumerable<NetworkSoundEventDef> newDefs)
        {
            foreach (var def in newDefs)
                if (def && def.index == NetworkSoundEventIndex.Invalid)
                {
                    def.index = (NetworkSoundEventIndex)defs.Count;
                    defs.Add(def);
                }
        }
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public static class EntitySoundManager
    {
        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, GameObject entity)
        {
            int i = (int)networkSoundEventIndex;
            if (i >= 0 && i < NetworkSoundEventCatalog.defs.Count) Util.PlaySound(NetworkSoundEventCatalog.defs[i].eventName, entity);
        }
    }
}
