/*
 * Root object holding a list of Emudb entries, which stays null until assigned.
 */
using System.Collections.Generic;

namespace RALBENOR.Utils.Models
{
    public sealed class EmudbRoot
    {
        private List<Emudb>? _databases;

        public List<Emudb>? Databases { get => _databases; set => _databases = value; }
    }
}
