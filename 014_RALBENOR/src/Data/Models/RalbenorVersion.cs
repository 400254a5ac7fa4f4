using System;
using System.Text.RegularExpressions;

namespace RALBENOR.Data.Models;

public sealed class RalbenorVersion : IComparable<RalbenorVersion>
{
	/// <summary>
	/// Anchored at both ends, so extra text or a fifth part fails the match, and only digits are
	/// accepted, with no sign or spaces.
	/// </summary>
	static readonly Regex VersionRegex = new("^(?<Year>\\d+)\\.(?<Month>\\d+)\\.(?<Day>\\d+)(\\.(?<BuildNumber>\\d+))?$", RegexOptions.Compiled);

	public RalbenorVersion(byte year, byte month, byte day, byte buildNumber)
	{
		Year = year;
		Month = month;
		Day = day;
		BuildNumber = buildNumber;
	}

	public RalbenorVersion(string ralbenorVersion)
	{
		var match = VersionRegex.Match(ralbenorVersion);

		if (!match.Success)
			throw new ArgumentException("Expecting format: 1.2.3 or 1.2.3.4", nameof(ralbenorVersion));

		// byte.Parse throws OverflowException for a part above 255, for example "300.1.1", even
		// though the regex matched.
		Year = byte.Parse(match.Groups["Year"].Value);
		Month = byte.Parse(match.Groups["Month"].Value);
		Day = byte.Parse(match.Groups["Day"].Value);

		// The optional group fails when only three parts are given, and the build number then
		// defaults to 0.
		BuildNumber = (match.Groups["BuildNumber"].Success) ? byte.Parse(match.Groups["BuildNumber"].Value) : (byte)0;
	}

	public byte Year { get; set; }
	public byte Month { get; set; }
	public byte Day { get; set; }
	public byte BuildNumber { get; set; }

	/// <summary>
	/// Compares part by part in the order Year, Month, Day, BuildNumber, and the first part that
	/// differs decides the result, so 2.1.1 is greater than 1.12.31. A null other sorts below any
	/// version.
	/// </summary>
	public int CompareTo(RalbenorVersion? other)
	{
		if (other is null)
			return 1;

		if (ReferenceEquals(this, other))
			return 0;

		if (this.Year > other.Year)
			return 1;
		if (this.Year < other.Year)
			return -1;

		if (this.Month > other.Month)
			return 1;
		if (this.Month < other.Month)
			return -1;

		if (this.Day > other.Day)
			return 1;
		if (this.Day < other.Day)
			return -1;

		if (this.BuildNumber > other.BuildNumber)
			return 1;
		if (this.BuildNumber < other.BuildNumber)
			return -1;

		return 0;
	}

	public static bool operator >(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1!.CompareTo(operand2) > 0;

	public static bool operator <(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1!.CompareTo(operand2) < 0;

	public static bool operator >=(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1!.CompareTo(operand2) >= 0;

	public static bool operator <=(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1!.CompareTo(operand2) <= 0;

	/// <summary>
	/// Two nulls are equal and exactly one null is unequal. With a non-null left side, the
	/// comparison goes through CompareTo.
	/// </summary>
	public static bool operator ==(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1 is null ? operand2 is null : operand1.CompareTo(operand2) == 0;

	public static bool operator !=(RalbenorVersion? operand1, RalbenorVersion? operand2) => operand1 is null ? operand2 is not null : operand1.CompareTo(operand2) != 0;

	public override bool Equals(object? obj)
	{
		if (ReferenceEquals(this, obj))
			return true;

		if (obj is null)
			return false;

		if (obj is RalbenorVersion otherVersion && CompareTo(otherVersion) == 0)
			return true;

		return false;
	}

	/// <summary>
	/// Equal versions always produce the same four-part string, so the hash stays consistent with
	/// Equals.
	/// </summary>
	public override int GetHashCode()
		=> ToString().GetHashCode();

	public override string ToString() => $"{Year}.{Month}.{Day}.{BuildNumber}";
}
