/*
 * Wraps a raw 32-bit USB host status code in which zero means success, with named values for
 * common codes.
 */
namespace RALBENOR.Output.Transport.Platform
{
    public readonly record struct UsbHostStatus(int Code)
    {
        public static readonly UsbHostStatus Success = new(0);
        /// <summary>
        /// The unchecked cast reinterprets the high-bit constant as a negative int.
        /// </summary>
        public static readonly UsbHostStatus Aborted = new(unchecked((int)0xE00002EB));
        public static readonly UsbHostStatus NoDevice = new(unchecked((int)0xE00002C0));

        public bool IsSuccess => this.Code == 0;

        public override string ToString() => $"USB host status 0x{this.Code:X8}";
    }
}
