// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets and
// UnityEngine.ResourceManagement.AsyncOperations; the engine is not available here): an asset is
// read from the stand-in game's asset registry (RoR2.GameAssets) by its address; the handle is an
// IEnumerator that completes on its first MoveNext.
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        // Shared by every copy of the handle, as the game's handles share their operation.
        sealed class Operation
        {
            internal object key;
            internal bool done;
            internal TObject result;
        }

        readonly Operation operation;

        internal AsyncOperationHandle(object key) { operation = new Operation { key = key }; }

        public TObject Result => WaitForCompletion();

        public TObject WaitForCompletion()
        {
            if (!operation.done)
            {
                operation.done = true;
                if (RoR2.GameAssets.Find(operation.key as string) is TObject found) operation.result = found;
            }
            return operation.result;
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() { WaitForCompletion(); return false; }
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => new AsyncOperationHandle<TObject>(key);
    }
}
