/*
 * View model for choosing and sending firmware. It holds a selectable list of firmware
 * descriptions together with a default entry, an optional entry loaded from a file and the
 * firmware chosen for the update. Reactive commands export that firmware as a file, send a
 * firmware file and pick a file. Progress, messages, button texts and the device's major and minor
 * version drive the status properties, and the list is filled by adding to it or setting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using RALBENOR.Utils.Devices.Firmwares;
using ReactiveUI;
using System.Reactive;

namespace RALBENOR.ViewModels;

public interface IFirmwareSelectorViewModel : INotifyPropertyChanged, IDisposable
{
    IFirmwareDescription? FirmwareFromFile { get; set; }
    ReadOnlyObservableCollection<IFirmwareDescription> Firmwares { get; }
    IFirmwareDescription? SelectedFirmware { get; set; }
    IFirmwareDescription DefaultFirmware { get; }
    IFirmwareDescription FirmwareToUpdate { get; }
    ReactiveCommand<Unit, string> GetFirmwareToUpdateAsFileCommand { get; }
    /// <summary>
    /// Takes a string argument and yields a bool result.
    /// </summary>
    ReactiveCommand<string, bool> UpdateFirmwareCommand { get; }
    ReactiveCommand<Unit, IFirmwareDescription?> SelectFirmwareFileCommand { get; }
    string Message { get; set; }
    int UpdatingFirmwareProgress { get; set; }
    bool IsUpdatingFirmware { get; }
    string UpdateButtonText { get; set; }
    string UpdatingMessage { get; set; }
    string UpdateFinishedText { get; set; }
    int DeviceFirmwareMajor { get; set; }
    int DeviceFirmwareMinor { get; set; }
    bool IsLatestFirmware { get; }
    string CurrentVersionText { get; }
    bool ShowUpdateWarning { get; }
    bool CanSendFirmware { get; set; }
    void AddFirmwaresForSelection(IEnumerable<IFirmwareDescription> firmwares);
    void SetFirmwaresForSelection(IEnumerable<IFirmwareDescription> firmwares);
}
