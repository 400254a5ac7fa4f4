/*
 * Sends one frame with optional extra bytes, asynchronously and cancellably.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output;

internal delegate ValueTask SendFrameHandler( ReadOnlyMemory<byte>      data, ReadOnlyMemory<byte>? extraData, CancellationToken cancellationToken );
