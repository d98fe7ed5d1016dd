/*
 * Keeps a short history of timestamped results for an object that can refresh them.
 * SnapshotCollection holds up to ten snapshots, newest first, remembers the latest one and raises
 * an event when one is added. SnapshotContainer owns a collection. Subclasses supply a callback
 * and a blocking CreateSnapshotImpl, and the container stores only successful results in the
 * collection. QueryLatestSnapshot reuses the latest stored snapshot when there is one and
 * otherwise creates a new one.
 */
using System;
using System.Collections.Generic;

namespace Ixrodor {
    public abstract class Snapshot {
        /// <summary>
        /// Set to the current UTC time when the snapshot object is constructed.
        /// </summary>
        public readonly DateTime Timestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Changes to list happen under a lock on the list itself.
    /// </summary>
    public class SnapshotCollection<T> where T : Snapshot {
        private readonly SnapshotContainer<T> container;
        private readonly LinkedList<T> list = new LinkedList<T>();
        /// <summary>
        /// Written under the list lock but read without it by HasSnapshot and Latest.
        /// </summary>
        private T latest;

        public SnapshotCollection(SnapshotContainer<T> container) {
            this.container = container;
        }

        public bool HasSnapshot {
            get { return latest != null; }
        }

        public int Count {
            get { return list.Count; }
        }

        public T Latest {
            get { return latest; }
        }

        /// <summary>
        /// Index 0 is the newest snapshot. The walk assumes index is below Count.
        /// </summary>
        public T this[int index] {
            get {
                if (index < 0) throw new ArgumentOutOfRangeException();
                lock (list) {
                    var node = list.First;
                    while (index-- > 0) node = node.Next;
                    return node.Value;
                }
            }
        }

        public T[] GetSnapshots() {
            return Utility.ToArrayLocked(list);
        }

        public void AddSnapshot(T snapshot) {
            lock (list) {
                // The newest snapshot goes first and only the ten newest are kept.
                list.AddFirst(snapshot);
                // When an eleventh snapshot is added, the oldest one is dropped, so Count never
                // exceeds ten.
                if (list.Count > 10) list.RemoveLast();
                latest = snapshot;
            }
            // The event fires after the list update, outside the lock.

            if (OnUpdatedLatestSnapshot != null) OnUpdatedLatestSnapshot(container, snapshot);
        }

        /// <summary>
        /// Handlers receive the owning container, not this collection, as the sender.
        /// </summary>
        public event SnapshotEventHandler<T> OnUpdatedLatestSnapshot;
    }

    public abstract class SnapshotContainer<T> where T : Snapshot {
        protected readonly SnapshotCollection<T> snapshots;

        public SnapshotContainer() {
            // Passes itself so the collection's event can name the container as sender.
            this.snapshots = new SnapshotCollection<T>(this);
        }

        protected abstract void CreateSnapshotImpl(SnapshotHandler<T> handler);

        protected abstract T CreateSnapshotImpl();

        public bool HasSnapshot {
            get { return this.snapshots.HasSnapshot; }
        }

        public int SnapshotCount {
            get { return this.snapshots.Count; }
        }

        public T LatestSnapshot {
            get { return this.snapshots.Latest; }
        }

        public T[] GetSnapshots() {
            return this.snapshots.GetSnapshots();
        }

        public T GetSnapshot(int index) {
            return this.snapshots[index];
        }

        /// <summary>
        /// Subscribes directly to the collection's event, so handlers fire for snapshots from both
        /// CreateSnapshot forms.
        /// </summary>
        public event SnapshotEventHandler<T> OnUpdated {
            add { this.snapshots.OnUpdatedLatestSnapshot += value; }
            remove { this.snapshots.OnUpdatedLatestSnapshot -= value; }
        }

        public void CreateSnapshot(SnapshotHandler<T> handler) {
            this.CreateSnapshotImpl(delegate(T result, Exception error) {
                // Only error-free, non-null results are stored, but the handler always receives
                // what came back.
                if (error == null && result != null) this.snapshots.AddSnapshot(result);
                handler(result, error);
            });
        }

        public void QueryLatestSnapshot(SnapshotHandler<T> handler) {
            // A stored snapshot is returned at once, without checking its age.
            if (this.snapshots.HasSnapshot) {
                handler(this.snapshots.Latest, null);
                return;
            } else {
                this.CreateSnapshot(handler);
            }
        }

        public T CreateSnapshot() {
            var snapshot = this.CreateSnapshotImpl();
            // Unlike the callback form, exceptions from CreateSnapshotImpl propagate to the caller
            // here.
            if (snapshot != null) this.snapshots.AddSnapshot(snapshot);
            return snapshot;
        }

        public T QueryLatestSnapshot() {
            if (this.snapshots.HasSnapshot) return this.snapshots.Latest;
            else {
                // Any failure while creating becomes a null result instead of an exception.
                try {
                    return this.CreateSnapshot();
                } catch (Exception) {
                    return default(T);
                }
            }
        }
    }
}
