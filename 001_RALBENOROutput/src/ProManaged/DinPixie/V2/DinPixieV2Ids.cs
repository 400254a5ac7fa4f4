using System.Buffers;
using System.Security.Cryptography;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public static class DinPixieV2Ids
{
    public const byte Magic0 = 0xE7;
    public const byte Magic1 = 0x7E;
    public const byte Version = 2;
    public const int HeaderBytes = 8;
    public const int CrcBytes = 4;
    /// <summary>
    /// 8 + 4 = 12 bytes of framing per frame. For example, 640 - 12 = 628 (DeviceMaxPayload) and
    /// 1152 - 12 = 1140 (DeviceMaxSentPayload).
    /// </summary>
    public const int Overhead = HeaderBytes + CrcBytes;
    public const int PartialTimeoutMs = 100;
    public const int DeviceFrameBytes = 640;
    public const int DeviceMaxPayload = 628;
    public const int DeviceMaxSentPayload = 1140;
    public const int DeviceSentFrameBytes = 1152;
    public const int HeartbeatMs = 1000;
    /// <summary>
    /// 2500 ms allows two missed 1000 ms heartbeats plus some slack before the link is declared
    /// lost.
    /// </summary>
    public const int LinkLostMs = 2500;
    /// <summary>
    /// Used in place of an output index to address the whole device.
    /// </summary>
    public const byte DeviceWideOutput = 0xFF;

    // --- Ops (host -> device) -------------------------------------------
    public const byte OpIdentify = 0x01;
    public const byte OpConfigRead = 0x02;
    public const byte OpConfigSave = 0x03;
    public const byte OpStatsRead = 0x04;
    public const byte OpConfigCheck = 0x05;
    public const byte OpStateRead = 0x06;
    public const byte OpEnterBoot = 0x0F;
    public const byte OpPixelUniverse = 0x20;
    public const byte OpShowWrite = 0x21;
    public const byte OpShowData = 0x22;
    public const byte OpShowDigest = 0x23;
    public const byte OpShowRead = 0x24;
    public const byte OpShowErase = 0x25;
    public const byte OpShowTest = 0x26;

    // --- Events (device -> host) ----------------------------------------
    public const byte EvHeartbeat = 0x80;
    public const byte EvStateChanged = 0x81;
    public const byte EvOpProgress = 0x82;
    public const byte EvOpResult = 0x83;
    public const byte EvShowReadData = 0x84;

    /// <summary>
    /// Op bytes below this value are host requests. Bytes from 0x80 upward are unsolicited or reply
    /// events from the device.
    /// </summary>
    public const byte FirstEvent = EvHeartbeat;

    // --- Status codes ----------------------------------------------------
    public const byte StatusOk = 0;
    public const byte StatusNotSupported = 1;
    public const byte StatusBadPayload = 2;
    public const byte StatusStaleRevision = 3;
    public const byte StatusInvalidValue = 4;
    public const byte StatusBusy = 5;
    public const byte StatusFlashError = 6;
    public const byte StatusOpTimeout = 7;
    public const byte StatusVerifyFailed = 8;
    public const byte StatusShowInvalid = 9;
    public const byte StatusNoShow = 10;

    public static string StatusName(byte status) => status switch
    {
        StatusOk => "ok",
        StatusNotSupported => "not supported",
        StatusBadPayload => "bad payload",
        StatusStaleRevision => "stale config revision",
        StatusInvalidValue => "invalid value",
        StatusBusy => "device busy",
        StatusFlashError => "flash error",
        StatusOpTimeout => "operation timed out",
        StatusVerifyFailed => "show verify failed",
        StatusShowInvalid => "show not valid",
        StatusNoShow => "no stored show",
        _ => $"status {status}"
    };

    // Kinds the device reports in the OpProgress / OpResult kind byte.
    public const byte OpKindNone = 0;
    public const byte OpKindConfigSave = 1;
    public const byte OpKindEnterBoot = 2;
    public const byte OpKindShowWrite = 3;
    public const byte OpKindShowRead = 4;
    public const byte OpKindShowErase = 5;

    // Phases carried by the OpProgress event.
    public const byte PhaseNone = 0;
    public const byte PhaseErasing = 1;
    public const byte PhaseProgramming = 2;
    public const byte PhaseVerifying = 3;

    // Progress events are paced at >= 100 ms while the op streams.
    public const int ProgressMinMs = 100;
    public const int OpConfigSaveWorstMs = 2600;
    public const int OpEnterBootWorstMs = 100;
    // Worst case when a save lands right after a pixel packet started from the
    // streaming deadline: the firmware finishes that packet first (540-pixel
    // universe, measured 494 ms back-to-back), then the slot-0 rewrite. The
    // budget must cover it or the save is declared lost and the host retries
    // into StaleRevision on a save that actually landed.
    public const int OpConfigSaveLateWorstMs = 5504;

    // --- ConfigRead / ConfigCheck reason bytes ---------------------------
    public const byte ReasonConfigured = 0;
    public const byte ReasonFallback = 1;
    public const byte ReasonHostOverride = 2;
    public const byte ReasonAwaitingFirstData = 3;
    public const byte ReasonTest = 4;

    // ShowTest modes.
    public const byte ShowTestRestart = 1;

    // --- StateRead state ids ---------------------------------------------
    public const ushort StateOutputSource = 0x0100;   // +0..1
    public const ushort StateDmxInput = 0x0110;       // +0..1
    public const ushort StateShow = 0x0120;
    public const ushort StateShowImage = 0x0121;
    public const ushort StateUsbStream = 0x0130;      // +0..1
    public const ushort StateOpRunning = 0x0140;
    public const ushort StateOpLast = 0x0141;
    public const ushort StateConfigRevision = 0x0150;
    public const byte ShowImageNone = 0;
    public const byte ShowImageScanning = 1;
    public const byte ShowImageValid = 2;
    public const int StateOutputs = 2;
    public const int StateDmxInputs = 2;

    // --- Heartbeat field ids ---------------------------------------------
    public const ushort HbOutputFps = 0x0200;         // +n * 2
    public const ushort HbDmxRate = 0x0210;           // +n * 2
    public const ushort HbShowPosition = 0x0220;
    // Whole-frame count: never reset, never capped, so monotonic.
    public const ushort HbDroppedFrames = 0x0230;

    // --- Identify field ids ----------------------------------------------
    public const ushort IdProtocolVersion = 0x0001;
    public const ushort IdFirmware = 0x0002;
    public const ushort IdSchemaHash = 0x0003;
    public const ushort IdHardware = 0x0004;
    public const ushort IdSerial = 0x0005;
    public const ushort IdMaxPayload = 0x0006;
    public const ushort IdResetReason = 0x0007;
    public const ushort IdUptime = 0x0008;
    public const ushort IdMaxSentPayload = 0x0009;
    public const ushort IdUniqueId = 0x000A;
    // Named layouts retired in v0.8.46; only the format byte survives.
    public const ushort IdShowLayoutsRetired = 0x000B;
    public const ushort IdShowFormat = 0x000C;
    public const byte ShowFormatBeforeIdentify = 1;

    // --- Stats field ids -------------------------------------------------
    public const ushort StatRxFrames = 0x0300;
    public const ushort StatRxCrcErrors = 0x0301;
    public const ushort StatRxLengthErrors = 0x0302;
    public const ushort StatRxVersionErrors = 0x0303;
    public const ushort StatRxPartialTimeouts = 0x0304;
    public const ushort StatRxDiscardedBytes = 0x0305;
    public const ushort StatRxIgnored = 0x0306;
    public const ushort StatTxTimeouts = 0x0307;
    public const ushort StatUsbGrstctlTimeouts = 0x0308;
    public const ushort StatBootDrainTimeouts = 0x0309;
    public const ushort StatRxBadPayload = 0x030A;
    public const ushort StatRxNotSupported = 0x030B;
    public const ushort StatRxInvalidValue = 0x030C;
    /// <summary>
    /// "+n per input" ids sit at base + input index, so each block of 16 ids leaves room for the
    /// inputs.
    /// </summary>
    public const ushort StatDmxFrames = 0x0310;           // +n per input
    public const ushort StatDmxShortFrames = 0x0320;      // +n per input
    public const ushort StatDmxAborted = 0x0330;          // +n per input
    public const ushort StatDmxOtherStart = 0x0340;       // +n per input
    public const ushort StatDmxOverruns = 0x0350;         // +n per input
    public const ushort StatConfigSaveFailed = 0x0360;
    public const ushort StatConfigSaveRefused = 0x0361;
    public const ushort StatConfigRepaired = 0x0362;
    public const ushort StatConfigBadSlots = 0x0363;
    // Pixel packets evicted unconsumed (latest-wins), per output, across both
    // USB 2 pipeline slots.
    public const ushort StatPipelineDropped = 0x0370;
    public const ushort StatStreamFrames = 0x0380;        // +n per output
    public const ushort StatStreamRefused = 0x0381;
    // Frames slotted before every universe arrived and output as zeros (or
    // after a USB write timeout lost a universe).
    public const ushort StatStreamIncomplete = 0x0382;
    public const ushort StatShowVerifyFailed = 0x0390;
    public const ushort StatShowDataGaps = 0x0391;
    public const ushort StatShowDataRefused = 0x0392;
    public const ushort StatShowInvalid = 0x0393;
    // Playback pauses caused by show-flash read latency, cumulative.
    public const ushort StatShowReadStalls = 0x0394;

    // --- OpResult summary field ids --------------------------------------
    public const ushort OutShowLength = 0x0400;
    public const ushort OutShowCrc32 = 0x0401;
    public const ushort OutShowValid = 0x0402;
    public const ushort OutReadBytes = 0x0403;
    public const ushort OutErasedBytes = 0x0404;

    // --- Pixel universe op -----------------------------------------------
    public const int StreamUniversesPerOutput = 4;
    /// <summary>
    /// When this flag is set, the packet is the last universe of a frame.
    /// </summary>
    public const byte PixelUniverseFlagEnd = 0x01;
    /// <summary>
    /// 2 + 1 + 2 = 5 header bytes, so a universe packet carries at most DeviceMaxSentPayload - 5
    /// value bytes.
    /// </summary>
    public const int PixelUniverseHeaderBytes = 5; // first_pixel u16 + flags u8 + value_count u16

    // --- Show op ---------------------------------------------------------
    public const int ShowDataHeaderBytes = 6; // page u16 + offset u16 + length u16
    public const int ShowPageBytes = 4096;    // columns a page covers
    public const int ShowPages = 508;
    /// <summary>
    /// 64 bytes × 8 bits = 512 bits, enough for one bit per page across all 508 pages.
    /// </summary>
    public const int ShowPageMaskBytes = 64;
    public const int ShowChunkBytes = 512;    // slot staging; <= SchemaMaxLength
    public const int ShowStagingBlocks = 4;
    public const int ShowDataGapMs = 2000;

    // The digest reply must clear the USB 2 pipe inside its 10 ms deadline.
    public const int ShowDigestBudgetMs = 20;

    public const int ShowReadChunkWorstMs = 5;
    public const int ShowScanWorstMs = 31738;
    public const int ShowWriteWorstMs64K = 41328;   // measured v0.8.52, loop on
    public const int ShowWriteWorstMsFull = 449338; // 2,080,512 bytes, measured v0.8.53
    public const int ShowEraseWorstMs = 260160;     // measured v0.8.53 (page 64K; 552160 whole)
    public const int ShowReadWorstMsFull = 22471;
    /// <summary>
    /// 508 pages × 4096 = 2,080,512 bytes, which is the size ShowWriteWorstMsFull was measured at.
    /// </summary>
    public const int FlashMapShowSize = ShowPages * ShowPageBytes;

    /// <summary>
    /// Each entry is a flash address and length in bytes. The lengths add up to FlashMapShowSize:
    /// 0x10000 + 4×0x80000 + 8×0x10000 + 8×0x6000 = 2,080,512. The order is not sorted by address,
    /// so keep it as listed; position in this list is presumably how show bytes map onto flash.
    /// </summary>
    public static readonly IReadOnlyList<(uint Address, uint Length)> ShowSectors = new (uint, uint)[]
    {
        (0x100000, 0x010000),
        (0x110000, 0x080000), (0x190000, 0x080000),
        (0x210000, 0x080000), (0x290000, 0x080000),
        (0x010000, 0x010000), (0x030000, 0x010000), (0x050000, 0x010000), (0x070000, 0x010000),
        (0x090000, 0x010000), (0x0B0000, 0x010000), (0x0D0000, 0x010000), (0x0F0000, 0x010000),
        (0x012000, 0x006000), (0x032000, 0x006000), (0x052000, 0x006000), (0x072000, 0x006000),
        (0x092000, 0x006000), (0x0B2000, 0x006000), (0x0D2000, 0x006000), (0x0F2000, 0x006000),
    };

    public const int ShowDeltaPageErase = 0;

    // --- ConfigCheck result bytes ----------------------------------------
    public const byte CheckOk = 0;
    public const byte CheckBadId = 1;
    public const byte CheckBadOutput = 2;
    public const byte CheckBelowMin = 3;
    public const byte CheckAboveMax = 4;
    public const byte CheckBadWidth = 5;
    public const byte CheckDeviceOwned = 6;

    // ConfigCheck adjustment kinds (only meaningful on Ok).
    public const byte AdjNone = 0;
    public const byte AdjBelowMin = 1;
    public const byte AdjAboveMax = 2;
    public const byte AdjDefaulted = 3;
    public const byte AdjLimited = 4;
}
