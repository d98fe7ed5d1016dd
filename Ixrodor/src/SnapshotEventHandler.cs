/*
 * Defines a callback signature that takes a snapshot container and one snapshot.
 */
namespace Ixrodor;

/// <summary>
/// The constraint lets T be only Snapshot or a type derived from it.
/// </summary>
public delegate void SnapshotEventHandler<T>(SnapshotContainer<T> container, T snapshot) where T : Snapshot;
