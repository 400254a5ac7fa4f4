/*
 * Translates the managed rendering enums into the integer codes the native renderer expects. It
 * also defines the blittable structs, the fixed-size error record and the callback delegate that
 * cross the native boundary. Each translation method is pure: an enum value goes in and an int
 * comes out, ready to store in an int field of a description struct. The structs use sequential
 * layout, so their field order and field sizes are the contract with the native side.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using RALBENOR.Rendering.Rhi;

internal static unsafe partial class NativeRhi
{
#pragma warning disable CS1591

    /// <summary>
    /// Any value not listed, including enum members added later, maps to 0 instead of throwing.
    /// </summary>
    public static int ToNativeTextureFormat(TextureFormat f) => f switch
    {
        TextureFormat.Bgra8Unorm       => 1,
        TextureFormat.Bgra8UnormSrgb   => 2,
        TextureFormat.Rgba16Float      => 3,
        TextureFormat.Rgba8UnormSrgb   => 4,
        TextureFormat.R8Unorm          => 5,
        TextureFormat.Rg16Float        => 6,
        TextureFormat.Rgba32Float      => 7,
        TextureFormat.R32Float         => 8,
        _                              => 0,
    };

    /// <summary>
    /// Builds the mask one flag at a time, so combined usages survive the conversion: Sampled |
    /// ColorAttachment gives 1 | 4 = 5. Flags outside these five are dropped without error.
    /// </summary>
    public static int ToNativeTextureUsage(TextureUsage usage)
    {
        var native = 0;
        if ((usage & TextureUsage.Sampled) != 0)          native |= 1;
        if ((usage & TextureUsage.ComputeWrite) != 0)     native |= 2;
        if ((usage & TextureUsage.ColorAttachment) != 0)  native |= 4;
        if ((usage & TextureUsage.External) != 0)         native |= 8;
        if ((usage & TextureUsage.HostRead) != 0)         native |= 16;
        return native;
    }

    /// <summary>
    /// The fallback also yields 0, so an unlisted stage reaches the native side looking exactly
    /// like Vertex.
    /// </summary>
    public static int ToNativeShaderStage(ShaderStage s) => s switch
    {
        ShaderStage.Vertex   => 0,
        ShaderStage.Fragment => 1,
        ShaderStage.Compute  => 2,
        _                    => 0,
    };

    public static int ToNativeLoadAction(LoadAction a) => a switch
    {
        LoadAction.Load  => 1,
        LoadAction.Clear => 2,
        _                => 0,
    };

    /// <summary>
    /// Every value other than Store becomes 0, and the filter and present conversions below
    /// collapse to two codes in the same way.
    /// </summary>
    public static int ToNativeStoreAction(StoreAction a) => a is StoreAction.Store ? 1 : 0;

    public static int ToNativeFilterMode(FilterMode f) => f is FilterMode.Linear ? 1 : 0;

    public static int ToNativeAddressMode(AddressMode a) => a switch
    {
        AddressMode.Repeat => 1,
        AddressMode.Mirror => 2,
        _                  => 0,
    };

    public static int ToNativePresentMode(PresentMode p) => p is PresentMode.VSync ? 1 : 0;

    public static int ToNativeBlendMode(BlendMode b) => b switch
    {
        BlendMode.Alpha    => 1,
        BlendMode.Additive => 2,
        _                  => 0,
    };

    public static int ToNativeCompareFunction(CompareFunction c) => c switch
    {
        CompareFunction.Less      => 1,
        CompareFunction.Equal     => 2,
        CompareFunction.LessEqual => 3,
        CompareFunction.Greater   => 4,
        _ => 0,
    };

    public static int ToNativeCullMode(CullMode c) => c switch
    {
        CullMode.Front => 1,
        CullMode.Back  => 2,
        _              => 0,
    };

    /// <summary>Native error result; a zero code means success.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ErrorInfo
    {
        public int Code;
        /// <summary>
        /// A fixed inline buffer keeps the struct blittable, and its 256 bytes are part of the
        /// layout the native side writes into.
        /// </summary>
        public fixed byte Message[256];

        public bool IsSuccess => Code == 0;

        public string GetMessage()
        {
            fixed (byte* ptr = Message)
            {
                var len = 0;
                // Stops at the first zero byte or after 255 bytes, so a message that fills the
                // buffer without a terminator still decodes, and the final byte is never read.
                while (len < 255 && ptr[len] != 0)
                    len++;
                return Encoding.UTF8.GetString(ptr, len);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Texture2dDesc
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArrayLength;
        public int Format;
        public int Usage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BufferDesc2
    {
        public int Size;
        public int Stride;
        public int Usage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SamplerDesc2
    {
        public int MinFilter;
        public int MagFilter;
        public int MipFilter;
        public int AddressU;
        public int AddressV;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PipelineDesc2
    {
        public ulong VertexShader;
        public ulong FragmentShader;
        public int ColorFormat;
        public int DepthFormat;
        public int SampleCount;
        public int CullMode;
        public int FillMode;
        public int Topology;
        public int DepthCompare;
        public int Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AttachmentTarget
    {
        public ulong Texture;
        public int Level;
        public int Slice;
        public float ClearRed;
        public float ClearGreen;
        public float ClearBlue;
        public float ClearAlpha;
        public ulong ResolveTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RenderPassDesc2
    {
        /// <summary>
        /// Embedded by value, so its 40 bytes (two ulongs, two ints and four floats) sit inline at
        /// offsets 0 to 39 of the render pass description.
        /// </summary>
        public AttachmentTarget ColorTarget;
        public ulong DepthTexture;
        public int ColorLoadAction;
        public int ColorStoreAction;
        public float ClearDepth;
        /// <summary>
        /// The four one-byte actions at offsets 60 to 63 fill the gap exactly, so ResolveTexture
        /// lands on offset 64 with no padding and the struct is 80 bytes. Widening any of them
        /// shifts every later field away from the native layout.
        /// </summary>
        public byte DepthLoadAction;
        public byte DepthStoreAction;
        public byte StencilLoadAction;
        public byte StencilStoreAction;
        public ulong ResolveTexture;
        public int Width;
        public int Height;
    }

    /// <summary>Shared preview texture pool.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SharedPreviewPool
    {
        public ulong TextureHandle;
        public ulong BufferHandle;
        public ulong FenceHandle;
        /// <summary>
        /// The plane pointers are native-sized integers, so on a 64-bit process the struct is 48
        /// bytes: three ulong handles followed by three pointers.
        /// </summary>
        public nint Plane0Pointer;
        public nint Plane1Pointer;
        public nint Plane2Pointer;
    }

    /// <summary>
    /// Called through the Cdecl convention, and both string arguments arrive as UTF-8 pointers that
    /// the marshaller converts to managed strings before the handler runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CommandBufferErrorCallback(
        int code,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string message,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string source);

#pragma warning restore CS1591
}
