// Unity engine stand-in for BrasaVia: the Addressables operation handle that Localization hands out
// (InitializationOperation, GetTableAsync). A coroutine can yield it; it reports IsDone and Result.
using System;
using System.Collections;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal sealed class Operation
        {
            public TObject Result;
            public AsyncOperationStatus Status;
            public bool Done;
            public Action<AsyncOperationHandle<TObject>> Completed;
            public readonly TaskCompletionSource<TObject> Source = new TaskCompletionSource<TObject>();
        }

        private readonly Operation _op;
        private AsyncOperationHandle(Operation op) { _op = op; }

        /// <summary>A handle that is already finished with the given result.</summary>
        internal static AsyncOperationHandle<TObject> Done(TObject result, bool succeeded = true)
        {
            var h = new AsyncOperationHandle<TObject>(new Operation());
            h.Finish(result, succeeded);
            return h;
        }

        internal void Finish(TObject result, bool succeeded)
        {
            if (_op == null || _op.Done) return;
            _op.Result = result;
            _op.Status = succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            _op.Done = true;
            _op.Source.TrySetResult(result);
            var callbacks = _op.Completed;
            _op.Completed = null;
            callbacks?.Invoke(this);
        }

        public bool IsValid() => _op != null;
        public bool IsDone => _op == null || _op.Done;
        public TObject Result => _op == null ? default : _op.Result;
        public AsyncOperationStatus Status => _op?.Status ?? AsyncOperationStatus.None;
        public float PercentComplete => IsDone ? 1f : 0f;
        public Task<TObject> Task => _op?.Source.Task ?? System.Threading.Tasks.Task.FromResult(default(TObject));

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (IsDone) value(this); else _op.Completed += value; }
            remove { if (_op != null) _op.Completed -= value; }
        }

        /// <summary>The stand-in's operations finish when they are made; this only hands back the result.</summary>
        public TObject WaitForCompletion() => Result;

        // A coroutine that yields the handle waits until it is done.
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
