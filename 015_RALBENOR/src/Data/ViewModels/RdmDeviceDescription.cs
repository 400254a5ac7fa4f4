/*
 * Wraps the UniqueBranchDescription of an RDM device together with a hex UID string and reactive
 * text and selection fields. The UID is computed once in the constructor and cannot change
 * afterwards.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.ViewModels;
using RALBENOR.Models;

using DORMEREL.Devices.Data.Rdm;

using ReactiveUI;
using ReactiveUI.SourceGenerators;
namespace RALBENOR.Data.ViewModels
{
    public sealed partial class RdmDeviceDescription : ReactiveObject, IRdmDeviceDescription
    {
        private readonly UniqueBranchDescription m_branchDescription;
        private readonly String m_uid;

        [Reactive]
        private bool m_isSelected;

        [Reactive]
        private String m_description = String.Empty;

        [Reactive]
        private String m_softwareVersion = String.Empty;

        [Reactive]
        private String m_bootSoftwareVersion = String.Empty;

        public RdmDeviceDescription(UniqueBranchDescription branchDescription)
        {
            // Throws before any field is set.
            Guard.IsNotNull(branchDescription);
            m_branchDescription = branchDescription;

            // BitConverter gives uppercase hex pairs joined by dashes, e.g. bytes 0x12, 0xAB
            // become "12-AB"; the next line strips the dashes to give "12AB".
            var uid = BitConverter.ToString(branchDescription.ToBytes());
            uid = uid.Replace("-", String.Empty);
            m_uid = uid;
        }

        /// <inheritdoc />
        public UniqueBranchDescription BranchDescription => m_branchDescription;

        /// <inheritdoc />
        public String Uid => m_uid;
    }
}
