using RALBENOR.Rendering.Rhi;

internal static class ResultGuard
{
    public static void ThrowOnFailure(int code, string api)
    {
        // Device loss gets its own message; every other failure code (negative) also throws.
        if (code == RhiNativeApi.RHI_ERR_DEVICE_LOST)
            throw new InvalidOperationException($"{api} returned {code} (Device_Lost); the device has entered the lost state.");
        if (code < 0)
            throw new InvalidOperationException($"{api} failed with code {code}.");
    }
}
