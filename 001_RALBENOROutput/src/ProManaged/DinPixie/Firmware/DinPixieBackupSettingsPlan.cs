using System.Collections.Generic;
using System.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// The settings a backup would change once written back to a unit.
/// </summary>
/// <param name="Changes">The keys the backup set to a different value.</param>
/// <param name="NotOnThisFirmware">Keys the unit's firmware does not offer.</param>
/// <param name="Unchanged">Keys the backup's values were already in place.</param>
public sealed record DinPixieBackupSettingsPlan(
    IReadOnlyDictionary<DinPixieConfigKey, uint> Changes,
    IReadOnlyList<DinPixieConfigKey> NotOnThisFirmware,
    int Unchanged)
{
    /// <summary>
    /// Computes the plan from the backup's captured values: settings the firmware offers and
    /// accepts are split into those that differ from the unit's current values and those that
    /// are already in place.
    /// </summary>
    public static DinPixieBackupSettingsPlan For(
        DinPixieBackupConfig backup,
        DinPixieConfigSchema schema,
        IReadOnlyDictionary<DinPixieConfigKey, uint> current)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(current);

        var changes = new Dictionary<DinPixieConfigKey, uint>();
        var notOnThisFirmware = new List<DinPixieConfigKey>();
        var unchanged = 0;

        // An unrecognised generation gives nothing to plan from.
        if (backup.Generation != 2)
        {
            // Returning empty lists and a zero count keeps callers on one path: a backup of any
            // other generation plans no changes and reports no keys as unavailable.
            return new(changes, notOnThisFirmware, unchanged);
        }

        foreach (var backupValue in backup.Values)
        {
            var key = new DinPixieConfigKey(backupValue.Id, backupValue.Output);
            var setting = schema.FindSetting(backupValue.Id);
            // A key counts as not on this firmware either when the schema has no such id or when
            // the backup's output does not fit the setting's scope, so a backup from a unit with
            // more outputs reports its extra outputs here.
            if (setting is null || !IsValidForSchema(setting, backupValue.Output, schema.Outputs))
            {
                notOnThisFirmware.Add(key);
                continue;
            }

            // Settings the unit reports but does not accept writes for are left alone.
            if (!setting.IsWireWritable)
            {
                continue;
            }

            // A key the unit has not reported is treated as a change, not as unchanged, so missing
            // current values are always written.
            if (current.TryGetValue(key, out var have) && have == backupValue.Value)
            {
                unchanged++;
                continue;
            }

            // Assignment by index means a duplicate key in the backup keeps the last value rather
            // than throwing.
            changes[key] = backupValue.Value;
        }

        return new(changes, notOnThisFirmware, unchanged);
    }

    private static bool IsValidForSchema(DinPixieSetting setting, byte output, int outputs)
    {
        // Device-scope ids bind any output below the schema's outputs count; all others bind the
        // board capabilities output.
        return setting.Scope == DinPixieSettingScope.Device
            ? output < outputs
            : output == DinPixieWire.Outputs.BoardCapabilities;
    }
}
