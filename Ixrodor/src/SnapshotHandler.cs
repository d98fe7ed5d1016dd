/*
 * Defines a generic callback that receives a result value along with an exception.
 */
using System;

namespace Ixrodor;

/// <summary>
/// Unlike SnapshotEventHandler, T has no constraint here, so any result type fits.
/// </summary>
public delegate void SnapshotHandler<T>(T result, Exception error);
