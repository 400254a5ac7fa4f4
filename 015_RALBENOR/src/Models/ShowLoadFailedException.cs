/*
 * Reports a show that couldn't be opened, keeping the requested and currently open show names and
 * wrapping the cause.
 */
using System;

namespace RALBENOR.Models
{
    public sealed class ShowLoadFailedException : Exception
    {
        private readonly string showName;
        private readonly string openShowName;

        /// <summary>
        /// A null openShowName adds "no show is open." to the message; otherwise the open show's
        /// quoted name is added.
        /// </summary>
        public ShowLoadFailedException(string showName, string? openShowName, Exception cause)
        : base($"The show '{showName}' couldn't be opened; {(openShowName == null ? "no show is open." : $"'{openShowName}' is open.")}", cause)
        {
            this.showName = showName;
            this.openShowName = openShowName;
        }

        public string ShowName => showName;

        public string OpenShowName => openShowName;
    }
}
