using System;
using System.IO;
using Serilog;

namespace RALBENOR.Output;

/// <summary>
///     interface defining firmware uploading capability for devices
/// </summary>
public interface IFirmware
{
    /// <summary>
    /// Event to monitor failure of the firmware update
    /// </summary>
    event EventHandler<Exception>? FirmwareUpdateFailed;
    /// <summary>
    /// Event to monitor the progress of the firmware update
    /// </summary>
    event EventHandler<FirmwareCompletion>? FirmwareUpdateInProgress;
    /// <summary>
    /// Event to monitor success of the firmware update
    /// </summary>
    event EventHandler? FirmwareUpdateSucceeded;

    /// <summary>
    ///     Method used to update devices with firmware file
    /// </summary>
    /// <param name="firmwareFile">file to use to update device</param>
    void UpdateFirmware(string firmwareFile);

    /// <summary>
    ///     Opens up stream to cpc file
    /// </summary>
    /// <param name="firmwarePath">path to the firmware</param>
    /// <returns>File stream handle</returns>
    FileStream OpenFirmwareFile(string firmwarePath)
    {
        // As a default interface member, this is callable only through an IFirmware reference
        // unless the implementing class defines its own.
        try
        {
            // The caller owns the returned stream and must release it, for example through
            // CloseFirmwareFile.
            return File.OpenRead(firmwarePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            // Only the message is logged. throw; rethrows the original exception with its stack
            // trace.
            throw;
        }
    }

    /// <summary>
    ///     closes the firmware file
    /// </summary>
    /// <param name="firmwareFileStream">file stream</param>
    void CloseFirmwareFile(FileStream firmwareFileStream)
    {
        firmwareFileStream.Dispose();
    }
}

/// <summary>
///     Class used to notify progress of the firmware update
/// </summary>
public class FirmwareCompletion
{
    private ushort _percentage;

    /// <summary>
    ///     Constructor of the firmware completion method
    /// </summary>
    /// <param name="desiredPercentage">value to use in abstraction</param>
    public FirmwareCompletion(ushort desiredPercentage)
    {
        // Values above 100 are clamped, so 150 gives 100. ushort rules out negatives, so
        // Percentage always lies between 0 and 100.
        Percentage = desiredPercentage;
        if (Percentage > 100)
        {
            Percentage = 100;
        }
    }

    /// <summary>
    ///     Value used to show progress
    /// </summary>
    public ushort Percentage
    {
        get => _percentage;
        private set => _percentage = value;
    }
}
