// Stand-in for Risk of Rain 2's networked sound events (RoR2, RoR2.Audio; the game is not available
// here): each NetworkSoundEventDef takes the next index when made, and EntitySoundManager plays the
// def's event through Util.PlaySound, which records it.
using System.Collections.Generic;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        internal static readonly List<NetworkSoundEventDef> all = new List<NetworkSoundEventDef>();
        public string eventName;
        public NetworkSoundEventIndex index;

        public NetworkSoundEventDef()
        {
            index = (NetworkSoundEventIndex)all.Count;
            all.Add(this);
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
            if (i >= 0 && i < NetworkSoundEventDef.all.Count) Util.PlaySound(NetworkSoundEventDef.all[i].eventName, entity);
        }
    }
}
