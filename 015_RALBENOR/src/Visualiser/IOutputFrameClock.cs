/*
 * Read-only clock contract exposing an IsAdvancing flag and the current Frame as an int. It has no
 * setters or events, so consumers can only poll it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Output.Models;
using RALBENOR.Rendering;

namespace RALBENOR.Visualiser;

public interface IOutputFrameClock
{
    bool IsAdvancing { get; }
    int Frame { get; }
}
