using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Data
{
    /// <summary>
    /// Base class for value objects whose equality is defined by their equality components.
    /// </summary>
    public abstract class ValueObject
    {
        /// <summary>
        /// This method needs to be implemented in the subclasses of <see cref="ValueObject"/>, so
        /// that the object's properties used in default <see cref="Equals(object)"/> and <see cref="GetHashCode()"/>
        /// can be properly determined.
        /// </summary>
        protected abstract IEnumerable<object> GetEqualityComponents();


        /// <summary>
        /// Compares two value objects for equality; two nulls are considered equal.
        /// </summary>
        protected static bool EqualOperator(ValueObject left, ValueObject right)
        {
            // If exactly one side is null the result is false. Two nulls match through the
            // reference check, which also keeps Equals from being called on null.
            return left == null ^ right == null ? false : left == right || left.Equals(right);
        }

        protected static bool NotEqualOperator(ValueObject left, ValueObject right)
        {
            return (!EqualOperator(left, right));
        }

        public override bool Equals(object obj)
        {
            // The runtime types must be identical, so a derived instance never equals a base
            // instance.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var other = (ValueObject)obj;

            // Components are compared pairwise in the order they are yielded, using their own
            // Equals.
            return this.GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());
        }

        public override int GetHashCode()
        {
            // Aggregate without a seed throws InvalidOperationException when a subclass yields no
            // components.
            return this.GetEqualityComponents()
               .Select(x => x != null ? x.GetHashCode() : 0)
               .Aggregate((x, y) => x ^ y);
        }
    }
}
