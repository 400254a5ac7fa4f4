using System;

namespace RALBENOR.Data
{
    /// <summary>
    /// Preferences for the remote-control / DMX surface, kept as a separate record so that
    /// value equality (<see cref="IEquatable{T}"/>) covers all of its settings.
    /// </summary>
    public sealed record RemoteControlPreferences
    {
        /// <summary>
        /// Whether the DMX remote-control surface is enabled.
        /// </summary>
        public bool DmxEnabled { get; init; } = false;

        /// <summary>
        /// DMX universe the remote-control channel mappings are bound to.
        /// </summary>
        public ushort DmxUniverse { get; init; } = 0;

        /// <summary>
        /// DMX channel index (0-based) whose value selects the active program.
        /// </summary>
        public ushort? ProgramSelectChannel { get; init; } = null;

        /// <summary>
        /// DMX channel index (0-based) whose value selects the active program bank.
        /// </summary>
        public ushort? BankSelectChannel { get; init; } = null;

        /// <summary>
        /// DMX channel index (0-based) bound to the master-level control.
        /// </summary>
        public ushort? MasterLevelChannel { get; init; } = null;

        /// <summary>
        /// DMX channel index (0-based) bound to the master-speed control.
        /// </summary>
        public ushort? MasterSpeedChannel { get; init; } = null;

        /// <summary>
        /// DMX-network address (IP) for inbound DMX traffic, or null when none is configured.
        /// </summary>
        public string? DmxNetworkAddress { get; init; } = null;

        /// <summary>
        /// DMX-network subnet mask paired with <see cref="DmxNetworkAddress"/>, or null when
        /// none is configured.
        /// </summary>
        public string? DmxNetworkMask { get; init; } = null;
    }
}
