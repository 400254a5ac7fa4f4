/*
 * Holds a library of oscillator records as an array and gives it value equality. Two libraries are
 * equal when their arrays hold pairwise-equal oscillators in the same order, and the hash folds in
 * each oscillator's hash in that same order.
 */
namespace RALBENOR.Data.Models.Store
{
    public sealed class OscillationLibraryStore : IEquatable<OscillationLibraryStore>
    {
        public OscillatorInLibraryStore[] Oscillators
        {
            get => _oscillators;
            set => _oscillators = value;
        }
        private OscillatorInLibraryStore[] _oscillators = [];

        /// <summary>
        /// Order and length both matter: the same oscillators in another order, or one more or
        /// fewer, make the libraries unequal.
        /// </summary>
        public bool Equals(OscillationLibraryStore? other)
        {
            return
                other != null &&
                (ReferenceEquals(this, other)
                ||
                Oscillators.AsSpan().SequenceEqual(other.Oscillators)
                );
        }
        public override bool Equals(object? obj) =>
            ReferenceEquals(this, obj) || obj is OscillationLibraryStore ah && Equals(ah);
        public override int GetHashCode()
        {
            HashCode hash = new();
            foreach (OscillatorInLibraryStore oscillator in Oscillators)
                hash.Add(oscillator);
            return hash.ToHashCode();
        }
        /// <summary>
        /// The static object.Equals call treats two nulls as equal and a null against a non-null as
        /// unequal, before any instance method runs.
        /// </summary>
        public static bool operator ==(OscillationLibraryStore left, OscillationLibraryStore right) => Equals(left, right);
        public static bool operator !=(OscillationLibraryStore left, OscillationLibraryStore right) => !Equals(left, right);
    }
}
