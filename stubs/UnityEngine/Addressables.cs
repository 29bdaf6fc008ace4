// Stand-in of the Unity engine's Addressables package: assets registered under string keys, loads that complete on a later frame.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        // The host registers its content here, as the game's catalog would hold it.
        public static void Register(string key, object asset) => assets[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var operation = new AsyncOperation<T>();
            FrameLoop.frameStart.Add(() =>
            {
                if (key is string k && k.Length > 0 && assets.TryGetValue(k, out var asset) && asset is T typed)
                {
                    operation.Result = typed;
                    operation.Status = AsyncOperationStatus.Succeeded;
                }
                else
                {
                    Debug.LogError("InvalidKeyException: No Location found for Key=" + key + " of type " + typeof(T).Name);
                    operation.Status = AsyncOperationStatus.Failed;
                }
            });
            return new AsyncOperationHandle<T>(operation);
        }
        /// <summary>
        /// Release does nothing in this stub, while Addressables lowers the handle's reference
        /// count and unloads the asset once none remain.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
        public static void Release(AsyncOperationHandle handle) { }
    }

    public class AssetReference
    {
        readonly string key;
        public AssetReference() : this("") { }
        public AssetReference(string guid) { key = guid ?? ""; }
        public string AssetGUID => key;
        public virtual object RuntimeKey => key;
        /// <summary>
        /// Any non-empty key counts as valid here, while Addressables also requires the key to
        /// parse as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
        public override string ToString() => "[" + key + "]";
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);
    }
    public class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal class AsyncOperation<T> : IWaitable
    {
        public T Result;
        public AsyncOperationStatus Status;
        public bool Ready => Status != AsyncOperationStatus.None;
    }

    public struct AsyncOperationHandle<TObject> : IWaitable
    {
        readonly AsyncOperation<TObject> operation;
        internal AsyncOperationHandle(AsyncOperation<TObject> operation) { this.operation = operation; }
        public bool IsDone => operation != null && operation.Ready;
        public bool IsValid() => operation != null;
        public TObject Result => operation != null ? operation.Result : default;
        public AsyncOperationStatus Status => operation != null ? operation.Status : AsyncOperationStatus.None;
        /// <summary>
        /// This jumps straight from 0 to 1 here, while Addressables reports fractional progress
        /// during a load.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        bool IWaitable.Ready => IsDone;
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
            => new AsyncOperationHandle(() => handle.IsDone, () => handle.Result, () => handle.Status);
    }

    public struct AsyncOperationHandle : IWaitable
    {
        readonly Func<bool> done; readonly Func<object> result; readonly Func<AsyncOperationStatus> status;
        internal AsyncOperationHandle(Func<bool> done, Func<object> result, Func<AsyncOperationStatus> status) { this.done = done; this.result = result; this.status = status; }
        public bool IsDone => done != null && done();
        public bool IsValid() => done != null;
        public object Result => result?.Invoke();
        public AsyncOperationStatus Status => status?.Invoke() ?? AsyncOperationStatus.None;
        bool IWaitable.Ready => IsDone;
    }
}
