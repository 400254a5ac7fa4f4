/*
 * Aim contract that, given a collection of fixture IDs, returns aim targets and a Vector3 starting
 * point. AimBall is a nullable Vector3 that callers can set or clear with null, paired with an
 * AimBallChanged event. FrameShown is a second event with no arguments.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Output.Models;
using RALBENOR.Rendering;

namespace RALBENOR.Visualiser
{
    public interface IVisualiserAim
    {
        IReadOnlyList<AimTarget> AimTargetsOf(IReadOnlyCollection<Guid> fixtures);
        Vector3 StartingPoint(IReadOnlyCollection<Guid> fixtures);
        Vector3? AimBall { get; set; }
        event Action AimBallChanged;
        bool ShowsTheWire { get; }
        event Action FrameShown;
    }
}
