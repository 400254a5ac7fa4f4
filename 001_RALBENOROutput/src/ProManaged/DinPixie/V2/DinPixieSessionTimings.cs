namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>Per-session timing tunables.</summary>
public sealed record DinPixieSessionTimings(int StepMs = 250, int QueryMs = 250,
    int LinkLostMs = 2500, int OperationMarginMs = 500,
    int ConfigSaveLateWorstMs = 5504, int HeartbeatLateMs = 1500,
    int ShowScanWorstMs = 31738);
