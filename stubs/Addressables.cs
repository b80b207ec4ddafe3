// Plain stand-in for Unity's Addressables: assets the game's content registers under a key,
// loaded on a later frame than the one they were asked in.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public AssetReference(string guid) { RuntimeKey = guid; }
        public object RuntimeKey { get; }
        public bool RuntimeKeyIsValid()
        {
            var key = RuntimeKey as string;
            return key != null && key.Length == 32 && key.All(System.Uri.IsHexDigit);
        }
    }

    public class AssetReferenceT<T> : AssetReference
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> Assets = new Dictionary<object, Object>();
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            Object asset;
            // A key with no registered asset gives a handle whose Result is null here, while
            // Unity's Addressables fails the operation with an invalid-key error.
            Assets.TryGetValue(key, out asset);
            return new AsyncOperationHandle<T>(new AsyncOperation { Asset = asset, Frame = Time.frameCount });
        }
        public static void Release(AsyncOperationHandle handle) { if (handle.IsValid()) handle.Operation.Released = true; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal sealed class AsyncOperation
    {
        public Object Asset;
        public int Frame;
        public bool Released;
    }

    public struct AsyncOperationHandle
    {
        internal AsyncOperation Operation;
        public bool IsValid() { return Operation != null && !Operation.Released; }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly AsyncOperation operation;
        internal AsyncOperationHandle(AsyncOperation operation) { this.operation = operation; }
        public bool IsValid() { return operation != null && !operation.Released; }
        // Done on any frame after the one the load was asked in.
        public bool IsDone { get { return Time.frameCount > operation.Frame; } }
        public T Result { get { return IsDone && operation.Asset is T asset ? asset : default(T); } }
        public T WaitForCompletion() { operation.Frame = int.MinValue; return Result; }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) { return new AsyncOperationHandle { Operation = handle.operation }; }
    }
}
