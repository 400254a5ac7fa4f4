/*
 * Footswitch actions with explicit numbers 0 to 12: no action, preset and bank navigation, jumping
 * to a specific bank, and tap tempo.
 */
namespace RALBENOR.Data.Footswitch;

public enum ActionType
{
    NoAction = 0,
    LoadFirstPreset = 1,
    LoadLastPreset = 2,
    LoadNextPreset = 3,
    LoadPreviousPreset = 4,
    LoadRandomPreset = 5,
    LoadFirstBank = 6,
    LoadLastBank = 7,
    LoadNextBank = 8,
    LoadPreviousBank = 9,
    LoadRandomBank = 10,
    LoadSpecificBank = 11,
    TapTempo = 12
}
