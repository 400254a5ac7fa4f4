/*
 * Exception that carries a device's raw answer bytes; the single-argument form uses those bytes as
 * dash-separated hex for its message, and shows null as empty.
 */
namespace DORMEREL.Devices.Exceptions
{
    public sealed class InvalidDeviceAnswerException : Exception
    {
        private readonly byte[] _answer;

        public InvalidDeviceAnswerException (byte[] answer) : base (BitConverter.ToString (answer ?? Array.Empty<byte> ())) => _answer = answer;

        public InvalidDeviceAnswerException (byte[] answer, string message) : base (message) => _answer = answer;

        public byte[] Answer => _answer;
    }
}
