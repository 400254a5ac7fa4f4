using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.Network;
using RALBENOR.Output.ProManaged.StandaloneShow;

namespace RALBENOR.Models.Universe
{
    /// <summary>Class FrameRecorder.</summary>
    /// <seealso cref="IFrameRecorder" />
    /// <seealso cref="IUniverseListener" />
    public class FrameRecorder : IFrameRecorder, IUniverseListener
    {
        /// <summary>
        /// Each frame holds one channel array per universe in the recorded range; the list never
        /// grows past the maximum frame count.
        /// </summary>
        private readonly List<StandaloneShowFrame> _frames;

        private readonly int _maxFrames;
        private readonly ushort _universeId;

        /// <summary>
        /// One past the last recorded universe id, so the accepted range is [_universeId,
        /// _firstPausedUniverseId). With a start id of 10 and a count of 3, ids 10, 11 and 12 are
        /// recorded.
        /// </summary>
        private readonly ushort _firstPausedUniverseId;

        private readonly byte _countOfUniverseInTheFrame;
        private object _frameLock = new();

        /// <summary>Initializes a new instance of the <see cref="FrameRecorder" /> class.</summary>
        /// <param name="maxFrames">The maximum frames.</param>
        /// <param name="universeId">The universe identifier.</param>
        /// <param name="countOfUniverseInTheFrame">The count of universe copies in the frame.</param>
        public FrameRecorder(int maxFrames, ushort universeId, byte countOfUniverseInTheFrame)
        {
            _maxFrames = maxFrames;
            _universeId = universeId;
            _countOfUniverseInTheFrame = countOfUniverseInTheFrame;
            // The sum is an int; Convert.ToUInt16 throws OverflowException if the start id plus
            // the count exceeds 65535.
            var tempVar = _universeId + _countOfUniverseInTheFrame;
            _firstPausedUniverseId = Convert.ToUInt16(tempVar);
            _frames = new List<StandaloneShowFrame>(_maxFrames);

            _recordedUniverses = new List<byte[]>(_countOfUniverseInTheFrame);
            // Every slot starts out holding the shared empty array, so a reference comparison
            // against _emptyChannels marks a slot as not yet filled.
            _prevRecorderUniverses = EmptyUniverse();
            _emptyChannels = new byte[512];

            FillRecordedUniversesList();
        }

        #region IFrameRecorder Members

        private bool _done;

        /// <summary>Gets a value indicating whether this <see cref="FrameRecorder" /> is done.</summary>
        /// <value><c>true</c> if done; otherwise, <c>false</c>.</value>
        public bool Done
        {
            get => _done;
            protected set => _done = value;
        }

        /// <summary>Gets the count of the recorded frames.</summary>
        /// <value>The count.</value>
        public int RecordedFramesCount => _frames.Count;

        /// <summary>Gets the recorded frames.</summary>
        /// <value>The frames.</value>
        public IEnumerable<StandaloneShowFrame> RecordedFrames => _frames;

        #endregion

        #region IUniverseListener Members

        /// <summary>Adds the universe.</summary>
        /// <param name="universe">The universe.</param>
        public virtual void AddUniverse(IUniverse universe)
        {
            Guard.IsNotNull(universe);

            lock (_frameLock)
            {
                // The lock keeps the range check, the change check, the frame append and the Done
                // update atomic when several universes arrive at once. A universe that is
                // unchanged from the last frame is dropped.
                if (universe.Id >= _universeId &&
                    universe.Id < _firstPausedUniverseId &&
                    RecordedFramesCount < _maxFrames &&
                    IsChannelsChanged(universe) &&
                    !Done)
                {
                    UniverseProcess(universe);

                    // Done is latched once the cap is reached, and after that every later universe
                    // is ignored.
                    if (RecordedFramesCount >= _maxFrames)
                    {
                        Done = true;
                    }
                }
            }
        }

        /// <summary>Universe cache is not used, so we can just return a new instance.</summary>
        /// <returns>IUniverse.</returns>
        public IUniverse GetUniverseFromCache() => new Data.Models.Network.Universe();

        /// <inheritdoc />
        public void ReturnUniverseToCache(IUniverse universe)
        {
        }

        #endregion

        #region Private fields

        /// <summary>
        /// This one instance is the sentinel for every empty slot; replacing it with a new array
        /// per slot would break all of the reference checks.
        /// </summary>
        private readonly byte[] _emptyChannels;

        private List<byte[]>? _prevRecorderUniverses;
        private List<byte[]> _recordedUniverses;

        #endregion

        #region Private Methods

        private List<byte[]> EmptyUniverse()
        {
            var universeList = new List<byte[]>(_countOfUniverseInTheFrame);
            for (int i = 0; i < _countOfUniverseInTheFrame; i++)
            {
                universeList.Add(_emptyChannels);
            }

            return universeList;
        }

        private void FillRecordedUniversesList()
        {
            for (int i = 0; i < _countOfUniverseInTheFrame; i++)
            { 
                _recordedUniverses.Add(_emptyChannels);
            }
        }

        private bool HasData()
        {
            // True once any slot in the pending frame holds a received array instead of the
            // sentinel.
            return _recordedUniverses.Where(PredicateIsEmptyChannels).Any();
        }

        private bool PredicateIsEmptyChannels(byte[]? x) => x != _emptyChannels;
        private void UniverseProcess(IUniverse universe)
        {
            int normalizedId = NormalizeId(universe);

            // The timestamp of a frame is taken from the first universe that lands in it, not from
            // the last one.
            if (!HasData())
            {
                _data = universe.ReceivedAtUtc;
            }

            //
            // Stable
            //
            if (_prevRecorderUniverses!.Count > normalizedId
                && _prevRecorderUniverses[normalizedId] == _emptyChannels)
            {
                //
                // Very first universe heandling
                // Or getting into stable state
                //
                _prevRecorderUniverses[normalizedId] = universe.Channels;
            }
            else
            {
                // Only the first array for a slot is kept. However, FrameProcess runs on every
                // call, so each universe accepted on this path closes a frame, and the other slots
                // stay as the sentinel.
                if (_recordedUniverses![normalizedId] == _emptyChannels)
                {
                    _recordedUniverses[normalizedId] = universe.Channels;
                }

                FrameProcess();
            }
        }

        private int NormalizeId(IUniverse universe)
        {
            return universe.Id - _universeId;
        }

        private DateTimeOffset _data = DateTimeOffset.MinValue;

        private void FrameProcess()
        {
            var processedFrame = new StandaloneShowFrame()
            {
                ReceivedAtUtc = _data,
                Universes = _recordedUniverses!
            };

            _frames.Add(processedFrame);

            // The finished list becomes the previous one and a fresh list is started. The frame
            // just stored and _prevRecorderUniverses share the same list.
            _prevRecorderUniverses = _recordedUniverses;

            _recordedUniverses = new List<byte[]>(_countOfUniverseInTheFrame);
            FillRecordedUniversesList();
        }

        private bool IsChannelsChanged(IUniverse universe)
        {
            // No recorded data - so first one should be recorded
            var result = false;
            // With no frames yet, every universe counts as changed, so the first one is always
            // accepted.
            if (!_frames.Any())
            {
                result = true;
            }
            else if (!HasChannelsDataEqualToRecordedTail(universe))
            {
                result = true;
            }

            return result;
        }

        private bool HasChannelsDataEqualToRecordedTail(IUniverse universe)
        {
            Guard.IsNotNull(universe);

            var lastRecordedFrame = _frames.Last();
            var nodeId = NormalizeId(universe);
            // The normalized id indexes the slot for this universe in the last frame. This relies
            // on the range check in AddUniverse having already run.
            IEnumerable<byte> nodeUniverse = lastRecordedFrame.Universes.ElementAt(nodeId);
            var nodeUniverseCount = nodeUniverse.Count();

            var isEqual = true;
            // A difference in length counts as a change, so an empty 512-byte sentinel compared
            // with a shorter received array never matches.
            if (nodeUniverseCount != universe.Channels.Length)
            {
                isEqual = false;
            }
            else for (var index = 0; index < nodeUniverseCount; index++)
                {
                    var standaloneShowFrameValue = nodeUniverse.ElementAt(index);
                    var receivedUniverseValue = universe.Channels[index];
                    if (standaloneShowFrameValue != receivedUniverseValue)
                    {
                        isEqual = false;
                        break;
                    }
                }

            return isEqual;
        }

        #endregion
    }
}
