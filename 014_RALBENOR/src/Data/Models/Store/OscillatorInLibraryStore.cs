/*
 * Stores one oscillator's settings (five numbers, a name and a function kind) as mutable
 * properties, and compares two instances field by field so that copies with identical settings
 * count as equal. Equals(object) and the operators route to the typed Equals. The hash code
 * combines the same seven values that the typed Equals compares, so equal instances hash alike.
 */
namespace RALBENOR.Data.Models.Store
{
    public sealed class OscillatorInLibraryStore : IEquatable<OscillatorInLibraryStore>
    {
        public double Amount
        {
            get => _amount;
            set => _amount = value;
        }
        private double _amount;
        public double Chase
        {
            get => _chase;
            set => _chase = value;
        }
        private double _chase;
        public string Name
        {
            get => _name;
            set => _name = value;
        }
        private string _name = string.Empty;
        public double Phase
        {
            get => _phase;
            set => _phase = value;
        }
        private double _phase;
        public double Shape
        {
            get => _shape;
            set => _shape = value;
        }
        private double _shape;
        public double Speed
        {
            get => _speed;
            set => _speed = value;
        }
        private double _speed;
        public OscillationFunc Func
        {
            get => _func;
            set => _func = value;
        }
        private OscillationFunc _func;

        /// <summary>
        /// double.Equals, unlike ==, treats two NaN values as equal, so an oscillator with a NaN
        /// setting still equals its copy. Name is compared ordinally, so names that differ only in
        /// case make the instances unequal.
        /// </summary>
        public bool Equals(OscillatorInLibraryStore? other)
        {
            // check null condition
            if (other == null)
                return false;

            // check reference equality
            if (ReferenceEquals(this, other))
                return true;

            // check the rest of the properties
            return
                Amount.Equals(other.Amount) &&
                Chase.Equals(other.Chase) &&
                Name == other.Name &&
                Phase.Equals(other.Phase) &&
                Shape.Equals(other.Shape) &&
                Speed.Equals(other.Speed) &&
                Func.Equals(other.Func);
        }

        public override bool Equals(object? obj) =>
            ReferenceEquals(this, obj) || obj is OscillatorInLibraryStore ah && Equals(ah);

        public override int GetHashCode() => HashCode.Combine(Amount, Chase, Name, Phase, Shape, Speed, Func);

        /// <summary>
        /// Static object.Equals handles null on either side first, then calls the overridden
        /// Equals(object), which reaches the typed Equals.
        /// </summary>
        public static bool operator ==(OscillatorInLibraryStore left, OscillatorInLibraryStore right) => Equals(left, right);
        public static bool operator !=(OscillatorInLibraryStore left, OscillatorInLibraryStore right) => !Equals(left, right);
    }
}
