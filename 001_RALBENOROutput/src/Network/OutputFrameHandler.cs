/*
 * Callback signature that receives an output snapshot with the UTC time it was sent.
 */
using RALBENOR.Merge;

namespace RALBENOR.Output.Network;
public delegate void OutputFrameHandler(IOutputSnapshot frame, DateTimeOffset sentAtUtc);
