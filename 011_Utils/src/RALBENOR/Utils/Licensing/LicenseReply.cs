/*
 * Holds the outcome of a license check as an immutable value with init-only properties, and gives
 * it value semantics: ToString, equality and hashing all walk the same four members in the same
 * order. The public constructor sets the three strings to empty so a fresh reply has no null text,
 * while Success starts false. Clone goes through the private copy constructor, which copies all
 * four properties, so a copy compares equal to its source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace RALBENOR.Utils.Licensing
{
    public sealed class LicenseReply : IEquatable<LicenseReply>
    {
        /// <summary>
        /// Fixed to this sealed type, so two replies always match on it; it is still the first
        /// input to both Equals and GetHashCode.
        /// </summary>
        private Type EqualityContract => typeof(LicenseReply);
        public string Error { get; init; }

        public string ErrorCode { get; init; }

        public bool Success { get; init; }

        public string DeactivatedFlag { get; init; }

        /// <summary>
        /// Empty strings rather than null keep ToString output readable; an initializer can still
        /// set any string to null, which Equals and GetHashCode both accept.
        /// </summary>
        public LicenseReply()
        {
            Error = string.Empty;
            ErrorCode = string.Empty;
            DeactivatedFlag = string.Empty;
        }

        /// <summary>
        /// Copies the properties one by one, so a new property must also be added here, in Equals,
        /// GetHashCode and PrintMembers, or copies and comparisons will ignore it.
        /// </summary>
        private LicenseReply(LicenseReply original)
        {
            Error = original.Error;
            ErrorCode = original.ErrorCode;
            Success = original.Success;
            DeactivatedFlag = original.DeactivatedFlag;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // For a default reply the result is "LicenseReply(Error = , ErrorCode = , Success =
            // False, DeactivatedFlag = )".
            builder.Append(@"LicenseReply");
            builder.Append('(');
            if (!PrintMembers(builder))
            {
                builder.Append("");
            }
            builder.Append(')');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
            // instead of letting it overflow.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(@"Error");
            builder.Append(" = ");
            builder.Append(Error);
            builder.Append(", ");
            builder.Append(@"ErrorCode");
            builder.Append(" = ");
            builder.Append(ErrorCode);
            builder.Append(", ");
            builder.Append(@"Success");
            builder.Append(" = ");
            var success = Success;
            builder.Append(success.ToString());
            builder.Append(", ");
            builder.Append(@"DeactivatedFlag");
            builder.Append(" = ");
            builder.Append(DeactivatedFlag);
            return true;
        }

        public static bool operator !=(LicenseReply left,LicenseReply right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Same reference, including both null, gives true; a null left with a non-null right gives
        /// false; otherwise Equals handles a null right.
        /// </summary>
        public static bool operator ==(LicenseReply left,LicenseReply right)
        {
            if ((object)left == (object)right)
            {
                return true;
            }

            if ((object)left == null)
            {
                return false;
            }

            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Mixes the hashes in the same order Equals compares members, so equal replies hash
            // alike; a null string hashes to 0, and in an unchecked context the multiplications
            // wrap instead of throwing.
            return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Error)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ErrorCode)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Success)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DeactivatedFlag));
        }

        public override bool Equals(object obj)
        {
            // A non-LicenseReply argument becomes null through the as cast, so the typed overload
            // returns false.
            return Equals(obj as LicenseReply);
        }

        public bool Equals(LicenseReply other)
        {
            if ((object)this == other)
            {
                return true;
            }

            if ((object)other == null)
            {
                return false;
            }

            if (EqualityContract != other.EqualityContract)
            {
                return false;
            }

            // The default string comparer is ordinal and case-sensitive, so "E1" and "e1" are
            // different errors.
            if (!EqualityComparer<string>.Default.Equals(Error,other.Error))
            {
                return false;
            }

            if (!EqualityComparer<string>.Default.Equals(ErrorCode,other.ErrorCode))
            {
                return false;
            }

            if (!EqualityComparer<bool>.Default.Equals(Success,other.Success))
            {
                return false;
            }

            if (!EqualityComparer<string>.Default.Equals(DeactivatedFlag,other.DeactivatedFlag))
            {
                return false;
            }

            return true;
        }

        public LicenseReply Clone()
        {
            return new LicenseReply(this);
        }
    }
}
