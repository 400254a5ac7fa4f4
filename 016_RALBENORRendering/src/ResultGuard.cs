using RALBENOR.Rendering.Rhi;

internal static class ResultGuard
{
    public static void ThrowOnFailure(int code, string api)
    {
        // Only device loss is turned into an exception here; every other code returns without
        // throwing.
        if (code == RhiNativeApi.RHI_ERR_DEVICE_LOST)
            throw new InvalidOperationException($"{api} returned {code} (Device_Lost); the device has entered the lost state.");
    }
}
