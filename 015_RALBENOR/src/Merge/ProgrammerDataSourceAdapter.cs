/*
 * Converts programmer entries into zero-based DMX snapshots held in a reused buffer. Entries that
 * let-go yields to an oscillator are dropped, and so are entries whose target resolves to no DMX
 * address.
 */
using System;
using System.Linq;
using RALBENOR.Data.Services;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;

namespace RALBENOR.Merge
{
    public sealed class ProgrammerDataSourceAdapter : IProgrammerDataSource, ITransitionAware
    {
        private readonly IProgrammerState _programmerState;
        private readonly IChannelKindResolver _resolver;
        private readonly LetGoFaders? _letGo;
        /// <summary>
        /// The returned memory is a view of this buffer, so the next GetProgrammerFaders call
        /// overwrites what earlier callers hold.
        /// </summary>
        private ProgrammerSnapshot[] _buffer;
        private int _count;
        private const int MaxBuffer = 64;
        private readonly ISecurityContext? _security;
    
        public ProgrammerDataSourceAdapter(IProgrammerState programmerState, IChannelKindResolver resolver, ISecurityContext? securityContext = null, LetGoFaders? letGo = null)
        {
            _programmerState = programmerState ?? throw new ArgumentNullException(nameof(programmerState));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _security = securityContext;
            _letGo = letGo;
            // Starts at 64 slots; EnsureCapacity grows it when more entries arrive.
            _buffer = new ProgrammerSnapshot[MaxBuffer];
            _count = 0;
        }
    
        public ISecurityContext? Security => _security;
    
        public bool HasProgrammerFaders => _programmerState.HasActiveEntries;
    
        public ReadOnlyMemory<ProgrammerSnapshot> GetProgrammerFaders()
        {
            _count = 0;
            foreach (var fader in _programmerState.GetProgrammerFaders())
            {
                // Without let-go, no entry yields.
                if (_letGo?.YieldsToOscillator(in fader) ?? false)
                    continue;

                int? address = _resolver.ResolveDmxAddress(fader.Target);
                if (!address.HasValue)
                    continue;

                EnsureCapacity(_count + 1);
                // The resolved address is made zero-based, so address 1 becomes index 0.
                _buffer[_count++] = new ProgrammerSnapshot
                {
                    DmxAddress = address.Value - 1,
                    Value = fader.Value
                };
            }
            return new ReadOnlyMemory<ProgrammerSnapshot>(_buffer, 0, _count);
        }

        private void EnsureCapacity(int required)
        {
            if (_buffer.Length < required)
            {
                // Growth at least doubles the size, so 64 slots become 128 once the 65th entry
                // arrives.
                int newSize = Math.Max(required, _buffer.Length * 2);
                Array.Resize(ref _buffer, newSize);
            }
        }

        public void Reset()
        {
            // Only the count is cleared; the buffer contents stay until overwritten.
            _count = 0;
        }

        /// <summary>
        /// Transitions need no handling here, because every call rebuilds the buffer from scratch.
        /// </summary>
        public void OnTransitionBegin()
        {
        }

        public void OnTransitionEnd()
        {
        }
    }
}
