namespace DORMEREL.Devices.Serialization;

public interface IDataSerializer
{
    /// <summary>
    ///     Casts the given data to an array of bytes. Byte order from left to right of data.
    /// </summary>
    /// <typeparam name="S">The value type.</typeparam>
    /// <param name="data">The data to serialize to byte form.</param>
    /// <returns>A byte[] containing byte order left to right of the data object.</returns>
    byte[] ToBytes<S>(S data)
        where S : struct;

    /// <summary>
    ///     Casts the given array of bytes into the given object specification. Byte order from left to right of the
    ///     returned object.
    /// </summary>
    /// <typeparam name="S">The value type.</typeparam>
    /// <param name="data">The byte[] to cast to an object specification.</param>
    /// <returns>An object whose byte arrangement is from left to right of the data source.</returns>
    S ToStruct<S>(byte[] data)
        where S : struct;

    /// <summary>
    ///     Converts a given character array to a string - should be ascii
    /// </summary>
    /// <param name="chars">The array containing the characters.</param>
    /// <returns>Returns all characters in the array until null byte. If no null byte, returns the entire supplied array.</returns>
    string ToString(char[] chars);
}
