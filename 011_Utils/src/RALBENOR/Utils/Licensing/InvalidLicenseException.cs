using System;
using RALBENOR.Data;
using License = RALBENOR.Data.License;

namespace RALBENOR.Utils.Licensing;

/// <summary>
/// Exception thrown if the license is invalid.
/// </summary>
public class InvalidLicenseException : Exception
{
    /// <summary>
    /// Constructs an instance of the license exception.
    /// </summary>
    /// <param name="message">The message to display in the exception details.</param>
    /// <param name="license">The license value from the server.</param>
    public InvalidLicenseException(string message, License license) : base(message)
    {
        // The field is public and not readonly, so code that catches this exception can replace
        // the license after construction; the Message override never reads it.
        License = license;
    }

    /// <summary>
    /// The license value from the server.
    /// </summary>
    public License License;

    /// <summary>
    /// Overridden message to display to the user.
    /// </summary>
    public override string Message => $"{base.Message}\n\nYour license for FEMU did not allow you to use the program." +
                             $"\nPlease make sure you are allowed to run FEMU by contacting the admin." +
                             $"\n\nIf needed, the admin will be prompted for a password.";
}

/// <summary>
/// An exception thrown when there is no internet connection.
/// </summary>
public class NoConnectionLicenseException : Exception
{
    /// <summary>
    /// Constructs an instance of the exception.
    /// </summary>
    /// <param name="message"></param>
    public NoConnectionLicenseException(string message) : base(message)
    {}

    /// <summary>
    /// The message to display to the user.
    /// </summary>
    public override string Message => $"No connection to the server. Please make sure you are connected to the internet and try again.";
}

/// <summary>
/// An exception thrown when the license has expired.
/// </summary>
public class ExpiredLicenseException : Exception
{
    /// <summary>
    /// Constructs an instance of the exception.
    /// </summary>
    /// <param name="expires"></param>
    public ExpiredLicenseException(string expires) : base(expires)
    {}

    /// <summary>
    /// The message to display to the user.
    /// </summary>
    public override string Message => "Your license " + base.Message + "\n\nPlease contact the admin to renew your license before using the program." +
                                      "\nIf you have any questions, please contact the admin.";
}

/// <summary>
/// Used if license is deactivated on a device.
/// </summary>
[Serializable]
public class DeviceLicenseDeactivatedException : Exception
{
    /// <summary>
    /// These constructors add no text of their own, so Message is only what the caller passes in,
    /// or the runtime default when nothing is passed.
    /// </summary>
    public DeviceLicenseDeactivatedException() { }
    public DeviceLicenseDeactivatedException(string message) : base(message) { }
    public DeviceLicenseDeactivatedException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Needed for the binary serialization path enabled by [Serializable]; the info and context are
    /// passed to the base class unchanged.
    /// </summary>
    protected DeviceLicenseDeactivatedException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

/// <summary>
/// Used if license is deactivated on a user.
/// </summary>
[Serializable]
public class UserLicenseDeactivatedException : Exception
{
    /// <summary>
    /// Keeps the caller's message unchanged, unlike the invalid, expired and no-connection types,
    /// which add user guidance to it.
    /// </summary>
    public UserLicenseDeactivatedException() { }
    public UserLicenseDeactivatedException(string message) : base(message) { }
    public UserLicenseDeactivatedException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Same serialization constructor as the device variant; keep it protected so that only the
    /// runtime or subclasses call it.
    /// </summary>
    protected UserLicenseDeactivatedException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

/// <summary>
/// Used if license is deactivated on an admin.
/// </summary>
[Serializable]
public class AdminLicenseDeactivatedException : Exception
{
    /// <summary>
    /// Keeps the caller's message unchanged, the same as the device and user variants.
    /// </summary>
    public AdminLicenseDeactivatedException() { }
    public AdminLicenseDeactivatedException(string message) : base(message) { }
    public AdminLicenseDeactivatedException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Same serialization constructor as the device and user variants.
    /// </summary>
    protected AdminLicenseDeactivatedException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

/// <summary>
/// Used if the voucher is not found in the database.
/// </summary>
[Serializable]
public class VoucherNotFoundException : Exception
{
    /// <summary>
    /// Keeps the caller's message unchanged; any wording that names the voucher has to come from
    /// the caller.
    /// </summary>
    public VoucherNotFoundException() { }
    public VoucherNotFoundException(string message) : base(message) { }
    public VoucherNotFoundException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Same serialization constructor as the deactivation exceptions.
    /// </summary>
    protected VoucherNotFoundException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

/// <summary>
/// Used if the femu program is requested to stop.
/// </summary>
public class FemuProgramStoppedException : Exception
{
    /// <summary>
    /// Program stopped has no serialization constructor and no inner-exception overload, so a stop
    /// request cannot wrap another exception as its cause.
    /// </summary>
    public FemuProgramStoppedException() {}
    public FemuProgramStoppedException(string message) : base(message) {}
}
