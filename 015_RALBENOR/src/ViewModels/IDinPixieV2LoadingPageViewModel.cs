using System;

namespace RALBENOR.ViewModels;

/// <summary>
/// Projection of the device's loading-screen (bank-load) state for the DinPixie
/// V2 status panel, derived from the latest BankStatus frame. Drives the "Device
/// loading" field's "done" colouring and the load checker.
/// </summary>
public interface IDinPixieV2LoadingPageViewModel
{
	/// <summary>
	/// Raw progress bytes taken from the latest BankStatus frame.
	/// </summary>
	ReadOnlyMemory<byte> Progress { get; }
	bool IsLinkLost { get; }
	bool IsFinished { get; }
}
