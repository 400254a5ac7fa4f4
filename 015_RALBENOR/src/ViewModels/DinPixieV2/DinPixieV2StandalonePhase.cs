/*
 * Eight phase values; Unavailable is 0 and so is the default value.
 */
namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2StandalonePhase
{
    Unavailable,
    Stored,
    Empty,
    RecordSetup,
    Recording,
    Ready,
    Uploading,
    UploadFailed
}
