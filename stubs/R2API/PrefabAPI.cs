// Small working replacement of R2API's PrefabAPI (R2API not available here): a real copy of a prefab under a new name, kept outside the scene.
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        // registerNetwork: there is no network to register the copy with here.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
            => Engine.ClonePrefab(g, nameToSet);
    }
}
