/*
 * Standalone show contract covering recording, device transfer and playback commands. Three
 * EshowParametersViewModel instances hold recording, importing and on-device parameters.
 * GetEshowParameters turns one of them plus a sequence of StandaloneShowFrame into
 * IEshowParameters. Several commands have a read-only flag of matching name ending in Executing.
 * Progress is exposed as ints through ShowRecordingProgress and
 * StandaloneShowManagementOperationProgress.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using RALBENOR.Data.Models;
using RALBENOR.Output.Models;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.ViewModels.Controls
{
    public interface IStandaloneShowControlViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// ChannelValue is a byte, so its full range is 0 to 255; ChannelValueMin and
        /// ChannelValueMax are read-only limits within that range.
        /// </summary>
        byte ChannelValue { get; set; }
        byte ChannelValueMax { get; }
        byte ChannelValueMin { get; }
        ushort DmxChannelsMax { get; set; }
        ushort DmxChannelsMin { get; }
        bool RecordingControl { get; set; }
        bool ShowExistsOnDevice { get; set; }
        /// <summary>
        /// Settable sequence of frames; IEnumerable offers no count or indexing, so callers that
        /// need a count must enumerate it.
        /// </summary>
        IEnumerable<StandaloneShowFrame> ShowRecordedFrames { get; set; }
        bool GetStandaloneShowCommandExecuting { get; }
        bool ShowEraseMemoryCommandExecuting { get; }
        bool ShowImportFromDeviceCommandExecuting { get; }
        bool ShowImportHeaderFromDeviceCommandExecuting { get; }
        ICommand ShowConvertRecordedShowToDeviceBytesCommand { get; }
        ICommand ShowDataParseCommand { get; }
        ICommand ShowEraseMemoryCommand { get; }
        ICommand ShowExportRecordedShowToFileCommand { get; }
        ICommand ShowImportFromDeviceCommand { get; }
        ICommand ShowImportHeaderFromDeviceCommand { get; }
        ICommand ShowImportRecordedShowFromFileCommand { get; }
        ICommand ShowRecordCommand { get; }
        ICommand ShowStartCommand { get; }
        ICommand ShowStopCommand { get; }
        ICommand ShowStopCurrentOperationCommand { get; }
        ICommand ShowWriteShowDataToDeviceCommand { get; }
        ICommand ShowStopRecordingCommand { get; }
        ICommand ShowDiscardRecordedShowCommand { get; }
        EshowParametersViewModel ShowImportingParameters { get; }
        bool ShowIsRecording { get; set; }
        int ShowNameMaxLength { get; }
        EshowParametersViewModel ShowOnDeviceParameters { get; }
        ReadOnlyObservableCollection<LocalizedValue<byte>> ShowOutputPortValues { get; }
        /// <summary>
        /// Play counts are offered as strings, alongside a separate ShowPlayCountForever string and
        /// a ushort ShowPlayCountMax.
        /// </summary>
        string ShowPlayCountForever { get; }
        ushort ShowPlayCountMax { get; }
        ReadOnlyObservableCollection<string> ShowPlayCounts { get; }
        bool ShowPlaying { get; set; }
        bool ShowQueryCommandExecuting { get; }
        bool ShowRecordCommandExecuting { get; }
        EshowParametersViewModel ShowRecordingParameters { get; }
        int ShowRecordingProgress { get; set; }
        ReadOnlyObservableCollection<string> ShowRecordTypes { get; }
        string ShowSelectedRecordType { get; set; }
        bool ShowStandaloneShowManagementOperationProgress { get; set; }
        bool ShowStartCommandExecuting { get; }
        bool ShowStopCommandExecuting { get; }
        /// <summary>
        /// Unlike UniverseId, ShowUniverseId is a bool.
        /// </summary>
        bool ShowUniverseId { get; set; }
        bool ShowWriteShowDataToDeviceExecuting { get; }
        uint StandaloneShowDurationSeconds { get; set; }
        int StandaloneShowManagementOperationProgress { get; set; }
        ushort TriggerChannel { get; set; }
        ushort UniverseId { get; set; }
        ushort UniverseIdMax { get; }
        ushort UniverseIdMin { get; }
        bool HasCapturePendingUpload { get; }
        bool CanActOnCapture { get; }
        bool HasPinnedFooter { get; }
        bool IsCapturingFrames { get; }
        string RecordStatusMessage { get; }

        IEshowParameters GetEshowParameters(EshowParametersViewModel viewModel, IEnumerable<StandaloneShowFrame> universes);
        /// <summary>
        /// Returns a byte, so the count can only be 0 to 255.
        /// </summary>
        byte GetUniverseCountInTheFrame();
        Task ShowMaxFramesCountSetAsync(CancellationToken cancellationToken);
        void UpdateSendingDisabledMessage(bool showOnRecording);
    }
}
