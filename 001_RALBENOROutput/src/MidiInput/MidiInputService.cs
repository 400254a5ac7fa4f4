/*
 * Keeps the latest value per MIDI channel, id and type group in flat arrays, answers reads of
 * those values, notifies per-slot subscribers of changes and streams every incoming event. Events
 * come from the IMidiMessageSource set by SetSource or through Inject; both reach OnMidiMessage,
 * which publishes the event, records a per-channel timestamp, marks the slot known and, when the
 * stored value changes, runs the slot's callbacks. Subscriptions are immutable arrays swapped
 * under a lock, so notification reads them without locking. A one-second timer turns the timestamp
 * rings into per-channel and total rates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;

using RALBENOR.Data;

using Timer = System.Threading.Timer;

namespace RALBENOR.Output.MidiInput
{
    public sealed class MidiInputService : IMidiInputService, IDisposable, IMidiInputInjector
    {
        private const int CHANNELS           = 16;
        private const int VALUES_PER_CHANNEL = 128;
        private const int TYPE_SLOTS         = 2;

        /// <summary>
        /// Laid out as type group, then channel, then id: 2 × 16 × 128 = 4096 cells, indexed by
        /// GetFlatIndex.
        /// </summary>
        private readonly byte[]            _valueMatrix      = new byte[TYPE_SLOTS * CHANNELS * VALUES_PER_CHANNEL];
        /// <summary>
        /// Parallel to _valueMatrix; a cell turns true on the first matching event even when the
        /// value is 0, which lets HasValue tell a real 0 from no data.
        /// </summary>
        private readonly bool[]            _knownMatrix      = new bool[TYPE_SLOTS * CHANNELS * VALUES_PER_CHANNEL];
        /// <summary>
        /// Keyed by the same flat index as the matrices; a bucket is created on the first
        /// subscription to its slot and is not removed when subscriptions end.
        /// </summary>
        private readonly ConcurrentDictionary<int, BindingBucket> _buckets = [];
        private readonly object                                   _bucketsLock = new();

        private readonly ConcurrentDictionary<byte, ChannelTracker> _channelTrackers = [];
        private double                                               _messagesPerSecond;

        private readonly Subject<MidiEventRalbenor> _subject = new();
        private IMidiMessageSource?            _source;

        private readonly Timer _metricsTimer;
        private volatile bool  _disposed;

        public MidiInputService()
        {
            // Метрики считаются раз в секунду. Отдельный таймер, т.к. 
            // фреймы отдают чаще и в них лезть со счётчиками — лишнее.
            _metricsTimer = new Timer(CalculateMetrics, null, 1000, 1000);
        }

        /// <summary>
        /// Clears the old source's handler before attaching the new one, so only one source feeds
        /// the service; passing null only detaches, which Dispose relies on.
        /// </summary>
        public void SetSource(IMidiMessageSource source)
        {
            if (_source != null)
            {
                _source.MessageHandler = null;
            }

            _source = source;

            if (_source != null)
            {
                _source.MessageHandler = OnMidiMessage;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte GetValue(byte channel, MidiEventType type, byte id)
        {
            // Callers must pass a channel below 16 and an id below 128; the ranges are not checked
            // here, unlike in Subscribe.
            return _valueMatrix[GetFlatIndex(GetTypeIndex(type), channel, id)];
        }

        public bool HasValue(byte channel, MidiEventType type, byte id)
        {
            return _knownMatrix[GetFlatIndex(GetTypeIndex(type), channel, id)];
        }

        public double GetChannelRate(byte channel)
        {
            // Returns the rate stored at the last metrics tick, so it lags by up to a second; a
            // channel never seen gives 0.
            return _channelTrackers.TryGetValue(channel, out var tracker)
                   ? Volatile.Read(ref tracker.LastRate)
                   : 0;
        }

        public double MessagesPerSecond => Volatile.Read(ref _messagesPerSecond);

        public IObservable<MidiEventRalbenor> MessageReceived => _subject.AsObservable();

        public IDisposable Subscribe(
            byte                channel,
            MidiEventType       type,
            byte                id,
            Action<byte, byte>  onChange)
        {
            ArgumentNullException.ThrowIfNull(onChange);

            if (channel >= CHANNELS)
            {
                throw new ArgumentOutOfRangeException(nameof(channel));
            }

            if (id >= VALUES_PER_CHANNEL)
            {
                throw new ArgumentOutOfRangeException(nameof(id));
            }

            // Example: ControlChange on channel 2, id 7 maps to 0 × 2048 + 2 × 128 + 7 = 263.
            int bindingIndex = GetFlatIndex(GetTypeIndex(type), channel, id);
            var handle = new BindingHandle(channel, id, onChange);

            // Копи-на-записи: горячий путь читает слепок без локов.
            lock (_bucketsLock)
            {
                var bucket = _buckets.GetOrAdd(bindingIndex, static _ => new BindingBucket());
                // Replaces the array instead of changing it, so a Notify already looping over the
                // old snapshot finishes over it and a new subscriber may miss that one change.
                bucket.Handles = bucket.Handles.Add(handle);
            }

            return new Subscription(this, bindingIndex, handle);
        }
        
        /// <param name="message">Сообщение.</param>
        /// <inheritdoc/>
        public void Inject(MidiEventRalbenor message)
        {
            OnMidiMessage(message);
        }

        // ============================== ВНУТРЕННЕЕ ==============================

        /// <summary>
        /// Note On и Note Off делят одну ячейку матрицы, остальные типы — другую.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetTypeIndex(MidiEventType type)
        {
            return type is MidiEventType.NoteOn or MidiEventType.NoteOff ? 1 : 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetFlatIndex(int typeIndex, byte channel, byte id)
        {
            return typeIndex * (CHANNELS * VALUES_PER_CHANNEL) + channel * VALUES_PER_CHANNEL + id;
        }

        private void OnMidiMessage(MidiEventRalbenor midiEvent)
        {
            // Every event, including the types skipped by the switch below, reaches
            // MessageReceived subscribers before any filtering.
            _subject.OnNext(midiEvent);

            // Состояние ведём только по тому, что задевает матрицу.
            switch (midiEvent.Type)
            {
                case MidiEventType.NoteOn:
                case MidiEventType.NoteOff:
                case MidiEventType.ControlChange:
                case MidiEventType.ProgramChange:
                case MidiEventType.Offset:
                    break;
                default:
                    return;
            }

            byte channel = midiEvent.Channel;
            byte id      = midiEvent.Id;
            // NoteOff writes 0 into the same cell as NoteOn, so a note on at velocity 100 followed
            // by its NoteOff notifies with 0.
            byte newValue = midiEvent.Type == MidiEventType.NoteOff
                            ? (byte)0
                            : midiEvent.Value;

            int flatIndex = GetFlatIndex(GetTypeIndex(midiEvent.Type), channel, id);

            // Канал учитываем с таймстампом входящего события: метрика
            // должна уметь уснуть, если за окно событий не было.
            var tracker = _channelTrackers.GetOrAdd(channel, static _ => new ChannelTracker());
            tracker.Record(Stopwatch.GetTimestamp());

            // Marked known before the comparison, so an event that leaves the value unchanged
            // still makes HasValue true.
            _knownMatrix[flatIndex] = true;

            byte previous = _valueMatrix[flatIndex];
            // Callbacks fire only on a change: ControlChange 64 after 64 is silent, and a first
            // event with value 0 is silent because cells start at 0.
            if (newValue != previous)
            {
                _valueMatrix[flatIndex] = newValue;
                Notify(flatIndex, id, newValue);
            }
        }

        /// <summary>
        /// Горячий путь: lock-free чтение слепка Bindings из ConcurrentDictionary.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Notify(int bucketIndex, byte id, byte value)
        {
            // No bucket means nobody has ever subscribed to this slot.
            if (!_buckets.TryGetValue(bucketIndex, out var bucket))
            {
                return;
            }

            var handles = bucket.Handles;
            if (handles.IsEmpty)
            {
                return;
            }

            int n = handles.Length;
            for (int i = 0; i < n; i++)
            {
                // Callbacks run synchronously on the thread that delivered the message; an
                // exception from one skips the rest and propagates to that caller.
                handles[i].Callback(id, value);
            }
        }

        private void CalculateMetrics(object? state)
        {
            if (_disposed)
            {
                return;
            }

            double total = 0;

            // Sums the per-channel rates; channels with fewer than two timestamps, or silent for
            // over four seconds, add 0.
            foreach (var kvp in _channelTrackers)
            {
                double rate = kvp.Value.CalculateRate();
                Volatile.Write(ref kvp.Value.LastRate, rate);
                total += rate;
            }

            Volatile.Write(ref _messagesPerSecond, total);
        }

        private void RemoveHandle(int bucketIndex, BindingHandle handle)
        {
            lock (_bucketsLock)
            {
                // Снос пустого бакета без lock'а даёт гонку вставки в
                // GetOrAdd; держим атомарно или прибираем потом. На
                // реинициализации всё это уходит вместе с IMidiInputService.
                if (!_buckets.TryGetValue(bucketIndex, out var bucket))
                {
                    return;
                }

                // Removing a handle not in the array leaves it unchanged; the bucket stays in
                // place even when empty.
                bucket.Handles = bucket.Handles.Remove(handle);
            }
        }
        
        public void Dispose()
        {
            if (_disposed) return;
            // The timer is stopped and the source detached before the subject is disposed, so no
            // new event is published into a disposed subject.
            _disposed = true;

            _metricsTimer.Dispose();
            SetSource(null);
            _subject.Dispose();
            _buckets.Clear();
            _channelTrackers.Clear();
        }

        private sealed class BindingBucket
        {
            public ImmutableArray<BindingHandle> Handles = ImmutableArray<BindingHandle>.Empty;
        }

        /// <summary>
        /// Compared by reference when removed, so each Subscribe call gets its own handle even for
        /// the same callback.
        /// </summary>
        private sealed class BindingHandle(byte channel, byte id, Action<byte, byte> callback)
        {
            public readonly byte Channel = channel;
            public readonly byte Id = id;
            public readonly Action<byte, byte> Callback = callback;
        }

        private sealed class Subscription : IDisposable
        {
            private MidiInputService? _owner;
            private readonly int           _bucketIndex;
            private readonly BindingHandle _handle;

            public Subscription(MidiInputService owner, int bucketIndex, BindingHandle handle)
            {
                this._owner       = owner;
                _bucketIndex      = bucketIndex;
                this._handle      = handle;
            }

            public void Dispose()
            {
                // Атомарный перехват владельца: повторный Dispose без
                // побочных эффектов, потоки не конкурируют в удалении.
                var owner = Interlocked.Exchange(ref this._owner, null);
                owner?.RemoveHandle(_bucketIndex, _handle);
            }
        }

        private sealed class ChannelTracker
        {
            private readonly long[]     _timestamps = new long[ChannelTracker.Capacity];
            /// <summary>
            /// Counts every record ever made; the ring slot is _head masked with Capacity − 1, so
            /// the 129th record overwrites the first.
            /// </summary>
            private long _head;
            public  double LastRate;
            
            /// <summary>
            /// Размер кольцевого буфера отметок времени; степень двойки,
            /// чтобы индекс брался маской.
            /// </summary>
            private const int Capacity = 128;
            /// <summary>
            /// Four seconds in Stopwatch ticks; a channel quiet for longer reports a rate of 0.
            /// </summary>
            private static readonly long _staleTicks = Stopwatch.Frequency * 4;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Record(long timestamp)
            {
                int idx = (int)(_head & (Capacity - 1));
                _timestamps[idx] = timestamp;
                Volatile.Write(ref _head, _head + 1);
            }

            public double CalculateRate()
            {
                long head = Volatile.Read(ref _head);
                // At least two timestamps are needed to form an interval.
                if (head < 2) return 0;

                // Example: after 200 records count is 128, the newest slot is 199 & 127 = 71 and
                // the oldest 72 & 127 = 72; if their timestamps are 2 s apart the rate is 127 / 2
                // = 63.5.
                int count = (int)Math.Min(head, Capacity);

                int newest = (int)((head - 1) & (Capacity - 1));
                int oldest = (int)((head - count) & (Capacity - 1));

                long newestTs = _timestamps[newest];
                long oldestTs = _timestamps[oldest];

                if (Stopwatch.GetTimestamp() - newestTs > _staleTicks)
                {
                    return 0; // Событий давно не было — отдаём честный 0, а не последний рейт.
                }

                if (newestTs <= oldestTs)
                {
                    return 0; // Один пришлый или часы сингулярны.
                }

                double elapsed = (double)(newestTs - oldestTs) / Stopwatch.Frequency;
                return (count - 1) / elapsed;
            }
        }
    }
}
