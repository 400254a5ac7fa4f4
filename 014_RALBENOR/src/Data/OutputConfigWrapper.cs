/*
 * Wraps one output config to manage how RALBENOR universes are bound to output universe offsets,
 * and to turn offsets into output universe numbers and slices of universe data. Most internal
 * calls go through _wrapperWithAssistant, which is either an injected wrapper or this instance, so
 * an injected implementation can take over those steps. GetOutputUniverseNumbers fills the
 * config's empty number list in place, so reading numbers can change the config. Adding a binding
 * can enable the output, and deleting the last binding disables it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Data
{
    public sealed class OutputConfigWrapper : IOutputConfigWrapper
    {
        /// <summary>
        /// Cross-method calls are routed through this field so a substitute wrapper can intercept
        /// them; the constructor falls back to this instance when none is given.
        /// </summary>
        private readonly IOutputConfigWrapper _wrapperWithAssistant;

        private readonly IOutputConfig _outputConfig;

        public IOutputConfig OutputConfig => _outputConfig;

        private readonly ObservableCollection<UniverseBindingDescription> _fallbackBindingDescriptions = new()
        {
            new UniverseBindingDescription { RalbenorUniverseNumber = 1, OutputUniverseOffset =  0 }
        };

        /// <param name="outputConfig">Must not be null.</param>
        /// <param name="selfAssistant">May be null. </param>
        public OutputConfigWrapper(IOutputConfig outputConfig, IOutputConfigWrapper selfAssistant = null)
        {
            Guard.IsNotNull(outputConfig, nameof(outputConfig));
            _outputConfig = outputConfig;
            _wrapperWithAssistant = selfAssistant ?? this;
        }

        public void ClearUniverseBindings()
        {
            OutputConfig.UniverseBindings.Clear();
        }

        public void ReplaceUniverseBindings(IEnumerable<UniverseBindingDescription> newBindings)
        {
            // The clear goes through the assistant, but new bindings are added straight to the
            // config, so Add's duplicate-offset check and auto-enable are skipped here.
            _wrapperWithAssistant.ClearUniverseBindings();

            foreach (UniverseBindingDescription binding in newBindings)
            {
                OutputConfig.UniverseBindings.Add(binding);
            }
        }

        public IEnumerable<UniverseBindingDescription> GetUniverseBindings()
        {
            var bindings = OutputConfig.UniverseBindings;
            // An enabled output with no bindings reports a default binding of RALBENOR universe 1 to
            // offset 0; this default is never written into the config.
            return bindings.Count == 0 && OutputConfig.IsEnabled
                ? _fallbackBindingDescriptions
                : bindings;
        }

        public UniverseBindingDescription GetUniverseBinding(ushort outputUniverseNumber)
        {
            // The index comes from the config's raw list, which is not auto-filled here. Example:
            // numbers [3, 7] and input 7 give offset 1, and the binding with offset 1 is returned,
            // or null if none has it.
            var outputUniverseOffset = OutputConfig.OutputUniverseNumbers.IndexOf(outputUniverseNumber);
            return outputUniverseOffset != -1
                ? _wrapperWithAssistant.GetUniverseBindings().FirstOrDefault(x => x.OutputUniverseOffset == outputUniverseOffset)
                : null;
        }

        /// <summary>
        /// As an iterator this runs only when enumerated. Offsets past the end of the number list
        /// yield 1. Example: numbers [0, 1] and a binding at offset 3 yield 1.
        /// </summary>
        public IEnumerable<ushort> GetBoundOutputUniverses(ushort ralbenorUniverseNumber)
        {
            var outputUniverseOffsets = _wrapperWithAssistant
                .GetUniverseBindings()
                .Where(x => x.RalbenorUniverseNumber == ralbenorUniverseNumber)
                .Select(x => x.OutputUniverseOffset)
                .ToArray();
            var outputUniverseNumbers = _wrapperWithAssistant.GetOutputUniverseNumbers().ToArray();

            foreach (var outputUniverseOffset in outputUniverseOffsets)
            {
                yield return outputUniverseNumbers.Length <= outputUniverseOffset
                    ? (ushort)1
                    : outputUniverseNumbers[outputUniverseOffset];
            }
        }

        public ushort GetOutputUniverseNumber(UniverseBindingDescription binding)
        {
            Guard.IsNotNull(binding, nameof(binding));
            // The same fallback of 1 applies for an offset past the end, but this reads the config
            // list directly without filling it.
            return OutputConfig.OutputUniverseNumbers.Count <= binding.OutputUniverseOffset
                ? (ushort)1
                : OutputConfig.OutputUniverseNumbers.ElementAt(binding.OutputUniverseOffset);
        }

        public IEnumerable<ushort> GetOutputUniverseNumbers()
        {
            var result = OutputConfig.OutputUniverseNumbers;
            // An empty list is filled in the config itself. For Art-Net, UniverseCount 3 gives [0,
            // 1, 2]. Otherwise it gets the single number 1. With Art-Net and UniverseCount 0 it
            // stays empty and is retried on the next call.
            if (result.Any() == false)
            {
                if (_wrapperWithAssistant.IsArtNetConfig())
                {
                    var temp = Enumerable
                        .Range(0, OutputConfig.UniverseCount)
                        .Select(x => (ushort)x)
                        .ToArray();

                    for (int i = 1; i <= temp.Length; i += 1)
                    {
                        result.Add(temp[i - 1]);
                    }
                }
                else
                {
                    result.Add(1);
                }
            }

            return result.ToArray();    // deliberately creating a shallow copy here..
        }

        public IEnumerable<ushort> GetNotBoundOutputUniverseNumbers()
        {
            // Except uses set semantics, so duplicate output numbers also collapse to one. The
            // fallback binding counts as bound when the config has no bindings but is enabled.
            return _wrapperWithAssistant
                .GetOutputUniverseNumbers()
                .Except(_wrapperWithAssistant.GetUniverseBindings().Select(_wrapperWithAssistant.GetOutputUniverseNumber))
                .ToArray();    // deliberately creating a shallow copy here..
        }

        public int GetOutputUniverseOffset(ushort outputUniverseNumber)
        {
            // Returns -1 when the number is absent, and may fill an empty number list first.
            return _wrapperWithAssistant.GetOutputUniverseNumbers().ToList().IndexOf(outputUniverseNumber);
        }

        /// <returns>
        /// Whether this instance is associated with an Art-Net (broadcast/unicast) config or not.
        /// </returns>
        public bool IsArtNetConfig()
        {
            // A null config counts as not Art-Net instead of throwing.
            return OutputConfig is not null
                && OutputConfig.Method is OutputMethod.ArtNetBroadcast or OutputMethod.ArtNetUnicast;
        }

        public byte[] GetUniverseData(ushort universeNumber, byte[] ralbenorUniverses)
        {
            // Byte offset of the universe in the packed buffer is the converted index times
            // UniverseSize; end is exclusive.
            var offset = MidiUtils.ConvertHumanReadableIndexToOffset(universeNumber) * AppConstraints.UniverseSize;
            var end = offset + AppConstraints.UniverseSize;

            // Throws when the buffer is too short to hold the whole universe. The range slice then
            // returns a new array.
            Guard.HasSizeGreaterThanOrEqualTo(ralbenorUniverses, end, nameof(ralbenorUniverses));

            return ralbenorUniverses[offset..end];
        }

        public string DeviceNameWithAddress => $"{OutputConfig.DeviceName} ({OutputConfig.AddressForOutput})";

        public void Add(UniverseBindingDescription bindingDescription)
        {
            Guard.IsNotNull(bindingDescription, nameof(bindingDescription));

            // A binding whose offset is already taken is silently ignored, so the first binding
            // for an offset wins.
            if (OutputConfig.UniverseBindings.Any(x => x.OutputUniverseOffset == bindingDescription.OutputUniverseOffset) == false)
            {
                OutputConfig.UniverseBindings.Add(bindingDescription);

                // Enabling is only forced when the user is allowed to enable this output.
                if (OutputConfig.CanBeEnabledByUser)
                {
                    OutputConfig.IsEnabled = true;
                }
            }
        }

        public void Add(ushort ralbenorUniverseNumber, ushort outputUniverseNumber)
        {
            // An unknown output number gives -1 here, and Convert.ToUInt16 then throws
            // OverflowException.
            var outputUniverseOffset = _wrapperWithAssistant.GetOutputUniverseOffset(outputUniverseNumber);

            _wrapperWithAssistant.Add(new UniverseBindingDescription
            {
                RalbenorUniverseNumber = ralbenorUniverseNumber,
                OutputUniverseOffset = Convert.ToUInt16(outputUniverseOffset)
            });
        }

        public void Delete(UniverseBindingDescription bindingDescription)
        {
            Guard.IsNotNull(bindingDescription, nameof(bindingDescription));
            var bindings = OutputConfig.UniverseBindings;

            // Contains uses the binding type's equality, so a look-alike instance only matches if
            // that type defines value equality.
            if (bindings.Contains(bindingDescription))
            {
                // Removing the last binding disables the output first, so the enabled fallback
                // binding from GetUniverseBindings is not reported afterwards.
                if (bindings.Count == 1)
                {
                    OutputConfig.IsEnabled = false;
                }
                bindings.Remove(bindingDescription);
            }
        }

        public string GetDeviceShortName()
        {
            string deviceName = OutputConfig.Method switch
            {
                OutputMethod.ArtNetBroadcast => "ArtNet Broadcast",
                OutputMethod.ArtNetUnicast => "ArtNet Unicast",
                _ => OutputConfig.DeviceName
            };

            // Uses Address, while DeviceNameWithAddress uses AddressForOutput.
            return $"{deviceName}:{OutputConfig.Address}";
        }
    }
}
