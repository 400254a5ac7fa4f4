/*
 * Implements the rendering hardware interface on Direct3D 11. It owns one device and one immediate
 * context, hands out numeric handles for textures, buffers, samplers, shaders, pipelines, fences,
 * keyed mutexes and swap chains, and keeps the native pointers in per-kind dictionaries guarded by
 * _sync. The constructor sets up an info queue, a default rasterizer state, a constant-buffer ring
 * and six built-in blit pipelines before any caller can create resources. Callers refer to objects
 * only by handle id and free them with the matching Destroy overload, while Dispose releases
 * whatever is still registered and then the context and device. Readbacks copy into pooled staging
 * resources and return tickets, and Present keeps per-swap-chain timing statistics.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Versioning;
using TerraFX.Interop.DirectX;
using TerraFX.Interop.Windows;
using RALBENOR.Utils;
namespace RALBENOR.Rendering.Rhi.D3D11;
[SupportedOSPlatform("windows10.0")]
public sealed partial class D3D11Backend : IRhi, System.IDisposable
{
/// <summary>
/// Every creation method dereferences this pointer, so it must be non-null from the end of the
/// constructor until Dispose nulls it.
/// </summary>
private unsafe ID3D11Device* _device;
/// <summary>
/// The calls made on the immediate context in this file are made while holding _sync: Flush, fence
/// End and GetData, CopyResource, and ClearState in Dispose. This is because a D3D11 immediate
/// context is not free-threaded.
/// </summary>
private unsafe ID3D11DeviceContext* _context;
/// <summary>
/// This stays null when the device does not expose the info-queue interface, and Dispose releases
/// it only if it was set.
/// </summary>
private unsafe ID3D11InfoQueue* _infoQueue;
/// <summary>
/// Guards every handle dictionary, the staging pools, the readback table and the use of the
/// immediate context. It is exposed as SyncRoot so other parts of this partial class can share it.
/// </summary>
private readonly object _sync = new object();
/// <summary>
/// One counter is shared by all handle kinds. NextHandleId pre-increments it, so ids start at 1 and
/// 0 serves as the empty handle that every Destroy overload ignores.
/// </summary>
private long _nextHandleId;
/// <summary>
/// Holds textures created by this backend, keyed by handle id. Swap-chain back buffers are tracked
/// through _backBufferSwapChains instead.
/// </summary>
private readonly Dictionary<ulong, TextureEntry> _textures = new Dictionary<ulong, TextureEntry>();
/// <summary>
/// Holds the raw buffer pointer for every buffer, including storage buffers, which are also entered
/// in _storageBuffers under the same id.
/// </summary>
private readonly Dictionary<ulong, nint> _buffers = new Dictionary<ulong, nint>();
/// <summary>
/// Holds metadata and lazily created raw views for buffers made by CreateStorageBuffer only.
/// </summary>
private readonly Dictionary<ulong, StorageBufferEntry> _storageBuffers = new Dictionary<ulong, StorageBufferEntry>();
private readonly Dictionary<ulong, ShaderEntry> _shaders = new Dictionary<ulong, ShaderEntry>();
private readonly Dictionary<ulong, nint> _samplers = new Dictionary<ulong, nint>();
/// <summary>
/// Holds graphics pipelines, including the built-in blit pipelines registered by the constructor.
/// Removing an entry releases no native object.
/// </summary>
private readonly Dictionary<ulong, PipelineEntry> _pipelines = new Dictionary<ulong, PipelineEntry>();
private readonly Dictionary<ulong, PipelineEntry> _computePipelines = new Dictionary<ulong, PipelineEntry>();
private readonly Dictionary<ulong, p> _swapChains = new Dictionary<ulong, p>();
private readonly Dictionary<ulong, FenceEntry> _fences = new Dictionary<ulong, FenceEntry>();
/// <summary>
/// Maps each swap chain's back-buffer texture id to its swap chain, which lets GetTexture2DSize
/// answer for back buffers that are absent from _textures.
/// </summary>
private readonly Dictionary<ulong, p> _backBufferSwapChains = new Dictionary<ulong, p>();
private const int ConstantBufferRingSize = 6;
private const int ConstantBufferRingBytes = 65536;
/// <summary>
/// Null until CreateConstantBufferRing fills it. It is set back to null when creation fails or when
/// Dispose releases the buffers.
/// </summary>
private unsafe ID3D11Buffer*[]? _constantBufferRing;
private int _constantBufferRingIndex;
private readonly Dictionary<(int, int, DXGI_FORMAT), nint> _stagingTextureCache = new Dictionary<(int, int, DXGI_FORMAT), nint>();
private readonly Dictionary<ulong, KeyedMutexEntry> _keyedMutexes = new Dictionary<ulong, KeyedMutexEntry>();
/// <summary>
/// Free staging textures, with one stack per (width, height, DXGI format), so a readback only
/// reuses a texture of exactly matching shape.
/// </summary>
private readonly Dictionary<(int, int, DXGI_FORMAT), Stack<nint>> _stagingTexturePool = new Dictionary<(int, int, DXGI_FORMAT), Stack<nint>>();
/// <summary>
/// Free staging buffers keyed by exact byte size, so a 4096-byte staging buffer is only reused for
/// another 4096-byte storage buffer.
/// </summary>
private readonly Dictionary<int, Stack<nint>> _stagingBufferPool = new Dictionary<int, Stack<nint>>();
/// <summary>
/// Readbacks that have been started but not yet cancelled, keyed by ticket id. Each entry holds one
/// rented staging resource.
/// </summary>
private readonly Dictionary<ulong, ReadbackEntry> _pendingReadbacks = new Dictionary<ulong, ReadbackEntry>();
/// <summary>
/// Ticket ids start at 1 and are only incremented under _sync, so 0 stays free for the empty ticket
/// that CancelReadback ignores.
/// </summary>
private ulong _nextReadbackId = 1;
private const int DxgiErrorWasStillDrawing = -2005270518;
private const uint MaxStagingBytes = 1048576u;
private unsafe ID3D11RasterizerState* _rasterizerState;
private unsafe ID3D11VertexShader* _blitVertexShader;
private unsafe ID3D11PixelShader* _blitPixelShader;
private PipelineHandle _blitPipeline;
private unsafe ID3D11VertexShader* _scaledBlitVertexShader;
private unsafe ID3D11PixelShader* _scaledBlitPixelShader;
private PipelineHandle _scaledBlitPipeline;
private SamplerHandle _scaledBlitSampler;
private unsafe ID3D11VertexShader* _additiveBlitVertexShader;
private unsafe ID3D11PixelShader* _additiveBlitPixelShader;
private PipelineHandle _additiveBlitPipeline;
private unsafe ID3D11BlendState* _additiveBlendState;
private unsafe ID3D11VertexShader* _lerpBlitVertexShader;
private unsafe ID3D11PixelShader* _lerpBlitPixelShader;
private PipelineHandle _lerpBlitPipeline;
private SamplerHandle _lerpBlitSampler;
private unsafe ID3D11VertexShader* _nv12VertexShader;
private unsafe ID3D11PixelShader* _nv12PixelShader;
private PipelineHandle _nv12Pipeline;
private SamplerHandle _nv12Sampler;
private unsafe ID3D11VertexShader* _nv12ArrayVertexShader;
private unsafe ID3D11PixelShader* _nv12ArrayPixelShader;
private PipelineHandle _nv12ArrayPipeline;
private SamplerHandle _nv12ArraySampler;
/// <summary>
/// Volatile because Present can set it on one thread while IsDeviceLost is read on another. Nothing
/// in this file clears it once set.
/// </summary>
private volatile bool _deviceLost;
/// <summary>
/// Counts Present calls, including device-lost ones. It uses Interlocked because Present runs
/// outside _sync.
/// </summary>
private long _presentCount;
private bool _disposed;
/// <summary>
/// Per-swap-chain timing, kept in a concurrent dictionary so Present can add entries without taking
/// _sync. Each stats object is locked on its own while it is updated.
/// </summary>
private readonly ConcurrentDictionary<ulong, PresentStats> _presentStats = new ConcurrentDictionary<ulong, PresentStats>();
public PipelineHandle BlitPipeline => _blitPipeline;
public PipelineHandle BlitScaledPipeline => _scaledBlitPipeline;
/// <summary>
/// Returns the same pipeline whatever color format is passed.
/// </summary>
public PipelineHandle GetBuiltInBlitPipeline(TextureFormat colorFormat)
=> _blitPipeline;
/// <summary>
/// Pairs the scaled blit pipeline with the sampler made alongside it in CreateScaledBlitPipeline.
/// </summary>
public (PipelineHandle pipeline, SamplerHandle sampler) GetBuiltInScaledBlitPipeline(
TextureFormat colorFormat
) => (_scaledBlitPipeline, _scaledBlitSampler);
/// <summary>
/// Reuses the scaled-blit sampler; only the pipeline, which carries the additive blend state,
/// differs.
/// </summary>
public (PipelineHandle pipeline, SamplerHandle sampler) GetBuiltInAdditiveScaledBlitPipeline(
TextureFormat colorFormat) => (_additiveBlitPipeline, _scaledBlitSampler);
public (PipelineHandle pipeline, SamplerHandle sampler) GetBuiltInLerpBlitPipeline(
TextureFormat colorFormat) => (_lerpBlitPipeline, _lerpBlitSampler);
public (PipelineHandle pipeline, SamplerHandle sampler) GetBuiltInNv12ToRgba16FloatPipeline(
TextureFormat colorFormat) => (_nv12Pipeline, _nv12Sampler);
public (PipelineHandle pipeline, SamplerHandle sampler) GetBuiltInNv12ArrayToRgba16FloatPipeline(
TextureFormat colorFormat) => (_nv12ArrayPipeline, _nv12ArraySampler);
public bool IsDeviceLost => _deviceLost;
/// <summary>
/// Construction order matters: the info queue is fetched before the other objects are built, and
/// the rasterizer state, constant-buffer ring and built-in pipelines all exist before the instance
/// is returned. As a result, their handle ids come before any caller-created id. Any failing step
/// throws, so a half-built backend is never handed out.
/// </summary>
public unsafe D3D11Backend()
{
// The platform check runs before any native call, so other platforms fail immediately.
if (!System.OperatingSystem.IsWindows()) throw new System.PlatformNotSupportedException(
global::au.bh(29153)
);
// The first attempt passes the debug-layer setting. If either pointer is still null afterwards,
// the call is repeated with false before the constructor gives up with an exception.
k(UseDebugLayer());
if (_device == null || _context == null)
{
k(false);
}
if (_device == null || _context == null) throw new System.InvalidOperationException(
global::au.bh(29086)
);
InitializeInfoQueue();
CreateDefaultRasterizerState();
CreateConstantBufferRing();
CreateBlitPipeline();
CreateScaledBlitPipeline();
CreateAdditiveScaledBlitPipeline();
CreateLerpBlitPipeline();
CreateNv12Pipeline();
CreateNv12ArrayPipeline();
DrainDebugMessagesToLog(global::au.bh(28938));
// Logs whether an info queue was obtained, together with the debug-layer setting.
ClaudeDebugLog.Write(
$"{global::au.bh(30449)}{(_infoQueue != null ? global::au.bh(30414) : global::au.bh(30428))}{global::au.bh(30389)}{global::au.bh(30387)}{UseDebugLayer()}{global::au.bh(30373)}"
);
}
/// <summary>
/// Queries the device for the info-queue interface; a failed HRESULT or a null result leaves
/// _infoQueue null without raising an error. When the interface is found, debug output is muted, so
/// messages stay in the queue rather than being echoed to the debugger output.
/// </summary>
private unsafe void InitializeInfoQueue()
{
if (_device == null) return;
System.Guid iid = TerraFX.Interop.Windows.IID.IID_ID3D11InfoQueue;
ID3D11InfoQueue* infoQueue = null;
if ((int)(*_device).QueryInterface(&iid, (void**)&infoQueue) >= 0 && infoQueue != null)
{
_infoQueue = infoQueue;
(*_infoQueue).SetMuteDebugOutput(BOOL.TRUE);
}
}
/// <summary>
/// Builds the shared rasterizer state: solid fill, back faces culled with counterclockwise winding
/// counted as front-facing, depth clipping on, and scissor, multisampling and line antialiasing
/// off. Failure throws with the HRESULT formatted, and the result is exposed through
/// RasterizerState.
/// </summary>
private unsafe void CreateDefaultRasterizerState()
{
D3D11_RASTERIZER_DESC desc = new D3D11_RASTERIZER_DESC()
{
FillMode = D3D11_FILL_MODE.D3D11_FILL_SOLID,
CullMode = D3D11_CULL_MODE.D3D11_CULL_BACK,
FrontCounterClockwise = BOOL.TRUE,
DepthBias = 0,
DepthBiasClamp = global::av.bm(3),
SlopeScaledDepthBias = global::av.bm(3),
DepthClipEnable = BOOL.TRUE,
ScissorEnable = BOOL.FALSE,
MultisampleEnable = BOOL.FALSE,
AntialiasedLineEnable = BOOL.FALSE,
};
ID3D11RasterizerState* state = null;
int hr = (*_device).CreateRasterizerState(&desc, &state);
if (hr < 0 || state == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(2573)}{hr.ToString(global::au.bh(2967))}{global::au.bh(2950)}"
);
}
_rasterizerState = state;
}
internal unsafe ID3D11RasterizerState* RasterizerState => _rasterizerState;
/// <summary>
/// Creates a fixed-size ring of dynamic constant buffers, all from one description. If any creation
/// fails, the buffers made so far are released and the array is dropped before throwing, so a
/// partial ring is never left behind. For example, a failure at index 3 releases indices 0 to 2 and
/// reports 3.
/// </summary>
private unsafe void CreateConstantBufferRing()
{
_constantBufferRing = new ID3D11Buffer*[global::av.bk(9)];
var desc = new D3D11_BUFFER_DESC
{
ByteWidth = (uint)global::av.bk(115),
Usage = D3D11_USAGE.D3D11_USAGE_DYNAMIC,
BindFlags = (uint)D3D11_BIND_FLAG.D3D11_BIND_CONSTANT_BUFFER,
CPUAccessFlags = (uint)global::av.bk(115),
MiscFlags = 0,
StructureByteStride = 0,
};
for (int index = 0; index < global::av.bk(9); index++)
{
ID3D11Buffer* buffer = null;
int hr = (*_device).CreateBuffer(&desc, null, &buffer);
if (hr < 0 || buffer == null)
{
for (int created = 0; created < index; created++)
{
if (_constantBufferRing[created] != null)
{
(*_constantBufferRing[created]).Release();
_constantBufferRing[created] = null;
}
}
_constantBufferRing = null;
throw new System.InvalidOperationException(
$"{global::au.bh(2922)}{index}{global::au.bh(2819)}{hr.ToString(global::au.bh(2265))}{global::au.bh(2246)}"
);
}
_constantBufferRing[index] = buffer;
}
// The next use of the ring starts from slot 0.
_constantBufferRingIndex = 0;
}
/// <summary>
/// Gets vertex and pixel blobs from j for one ASCII source, creates both shaders, and registers
/// them as a pipeline with a B8G8R8A8_UNORM color format and no depth format. The vertex blob is
/// obtained before the try, so a throw while getting the pixel blob still releases it in finally.
/// Both blobs are released on every path because only the shader objects are kept. If the pixel
/// shader fails, the already-created vertex shader is released before throwing.
/// </summary>
private unsafe void CreateBlitPipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(2119));
ID3DBlob* vertexBlob = j(source, global::au.bh(3837), global::au.bh(3787));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(3762), global::au.bh(3771));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(3732)}{hr.ToString(global::au.bh(3675))}{global::au.bh(3627)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(3607)}{hr.ToString(global::au.bh(3675))}{global::au.bh(3627)}"
);
}
// The shaders are kept in fields because Dispose releases them from there; the pipeline entry only
// copies the pointers.
_blitVertexShader = vertexShader;
_blitPixelShader = pixelShader;
var entry = new PipelineEntry(
(nint)_blitVertexShader, (nint)_blitPixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, 0);
ulong id = NextHandleId();
// Only the dictionary write needs the lock, since the id comes from an interlocked counter.
lock (_sync)
{
_pipelines[id] = entry;
}
_blitPipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
}
/// <summary>
/// Follows the same steps as CreateBlitPipeline with a different source. After the blobs are
/// released it adds a sampler built from a default SamplerDesc, which goes through the public
/// CreateSampler and so becomes an ordinary entry in _samplers.
/// </summary>
private unsafe void CreateScaledBlitPipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(3131));
ID3DBlob* vertexBlob = j(source, global::au.bh(519), global::au.bh(522));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(1011), global::au.bh(983));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(985)}{hr.ToString(global::au.bh(860))}{global::au.bh(806)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(218)}{hr.ToString(global::au.bh(860))}{global::au.bh(806)}"
);
}
_scaledBlitVertexShader = vertexShader;
_scaledBlitPixelShader = pixelShader;
var entry = new PipelineEntry(
(nint)_scaledBlitVertexShader, (nint)_scaledBlitPixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, 0);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
_scaledBlitPipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
_scaledBlitSampler = CreateSampler(default(SamplerDesc));
}
/// <summary>
/// Follows the same steps as the other blit builders, but targets R16G16B16A16_FLOAT and adds a
/// blend state. With source and destination factors of one and an add operation, each channel
/// becomes source plus destination: a source of 0.25 over a destination of 0.5 gives 0.75, for
/// alpha as well as color.
/// </summary>
private unsafe void CreateAdditiveScaledBlitPipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(383));
ID3DBlob* vertexBlob = j(source, global::au.bh(1798), global::au.bh(1274));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(1251), global::au.bh(1236));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(1245)}{hr.ToString(global::au.bh(1162))}{global::au.bh(1143)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(1141)}{hr.ToString(global::au.bh(1162))}{global::au.bh(1143)}"
);
}
_additiveBlitVertexShader = vertexShader;
_additiveBlitPixelShader = pixelShader;
// Independent blending is off, so only RenderTarget[0] is read and its settings apply to every
// bound target.
var blendDesc = new D3D11_BLEND_DESC();
blendDesc.AlphaToCoverageEnable = BOOL.FALSE;
blendDesc.IndependentBlendEnable = BOOL.FALSE;
ref D3D11_RENDER_TARGET_BLEND_DESC target = ref blendDesc.RenderTarget[0];
target.BlendEnable = BOOL.TRUE;
target.SrcBlend = D3D11_BLEND.D3D11_BLEND_ONE;
target.DestBlend = D3D11_BLEND.D3D11_BLEND_ONE;
target.BlendOp = D3D11_BLEND_OP.D3D11_BLEND_OP_ADD;
target.SrcBlendAlpha = D3D11_BLEND.D3D11_BLEND_ONE;
target.DestBlendAlpha = D3D11_BLEND.D3D11_BLEND_ONE;
target.BlendOpAlpha = D3D11_BLEND_OP.D3D11_BLEND_OP_ADD;
target.RenderTargetWriteMask =
(byte)(D3D11_COLOR_WRITE_ENABLE.D3D11_COLOR_WRITE_ENABLE_RED |
D3D11_COLOR_WRITE_ENABLE.D3D11_COLOR_WRITE_ENABLE_GREEN |
D3D11_COLOR_WRITE_ENABLE.D3D11_COLOR_WRITE_ENABLE_BLUE |
D3D11_COLOR_WRITE_ENABLE.D3D11_COLOR_WRITE_ENABLE_ALPHA);
ID3D11BlendState* blendState = null;
hr = (*_device).CreateBlendState(&blendDesc, &blendState);
if (hr < 0 || blendState == null)
{
(*vertexShader).Release();
(*pixelShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(1059)}{hr.ToString(global::au.bh(1162))}{global::au.bh(1143)}"
);
}
_additiveBlendState = blendState;
// The blend-state pointer travels in the pipeline entry; the other built-in pipelines pass 0 here.
var entry = new PipelineEntry(
(nint)_additiveBlitVertexShader, (nint)_additiveBlitPixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_R16G16B16A16_FLOAT,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, (nint)_additiveBlendState);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
_additiveBlitPipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
}
/// <summary>
/// Follows the same steps as the scaled blit with its own source, targets B8G8R8A8_UNORM, and
/// creates a dedicated default sampler.
/// </summary>
private unsafe void CreateLerpBlitPipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(6705));
ID3DBlob* vertexBlob = j(source, global::au.bh(6548), global::au.bh(6535));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(6432), global::au.bh(7862));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(7871)}{hr.ToString(global::au.bh(7782))}{global::au.bh(7779)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(7777)}{hr.ToString(global::au.bh(7782))}{global::au.bh(7779)}"
);
}
_lerpBlitVertexShader = vertexShader;
_lerpBlitPixelShader = pixelShader;
var entry = new PipelineEntry(
(nint)_lerpBlitVertexShader, (nint)_lerpBlitPixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, 0);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
_lerpBlitPipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
_lerpBlitSampler = CreateSampler(default(SamplerDesc));
}
/// <summary>
/// Follows the same steps for another source, targets R16G16B16A16_FLOAT, and creates its own
/// default sampler once the blobs are released.
/// </summary>
private unsafe void CreateNv12Pipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(7962));
ID3DBlob* vertexBlob = j(source, global::au.bh(4998), global::au.bh(4926));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(4901), global::au.bh(4324));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(4301)}{hr.ToString(global::au.bh(4219))}{global::au.bh(4216)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(4198)}{hr.ToString(global::au.bh(4219))}{global::au.bh(4216)}"
);
}
_nv12VertexShader = vertexShader;
_nv12PixelShader = pixelShader;
var entry = new PipelineEntry(
(nint)_nv12VertexShader, (nint)_nv12PixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_R16G16B16A16_FLOAT,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, 0);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
_nv12Pipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
_nv12Sampler = CreateSampler(default(SamplerDesc));
}
/// <summary>
/// Mirrors CreateNv12Pipeline with a separate source, shaders, pipeline and default sampler, also
/// targeting R16G16B16A16_FLOAT.
/// </summary>
private unsafe void CreateNv12ArrayPipeline()
{
var source = System.Text.Encoding.ASCII.GetBytes(global::au.bh(5374));
ID3DBlob* vertexBlob = j(source, global::au.bh(11137), global::au.bh(11133));
ID3DBlob* pixelBlob = null;
try
{
pixelBlob = j(source, global::au.bh(11110), global::au.bh(11090));
ID3D11VertexShader* vertexShader = null;
int hr = (*_device).CreateVertexShader((*vertexBlob).GetBufferPointer(), (*vertexBlob).GetBufferSize(), null, &vertexShader);
if (hr < 0 || vertexShader == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(11099)}{hr.ToString(global::au.bh(10484))}{global::au.bh(10481)}"
);
}
ID3D11PixelShader* pixelShader = null;
hr = (*_device).CreatePixelShader((*pixelBlob).GetBufferPointer(), (*pixelBlob).GetBufferSize(), null, &pixelShader);
if (hr < 0 || pixelShader == null)
{
(*vertexShader).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(10495)}{hr.ToString(global::au.bh(10484))}{global::au.bh(10481)}"
);
}
_nv12ArrayVertexShader = vertexShader;
_nv12ArrayPixelShader = pixelShader;
var entry = new PipelineEntry(
(nint)_nv12ArrayVertexShader, (nint)_nv12ArrayPixelShader, System.IntPtr.Zero,
DXGI_FORMAT.DXGI_FORMAT_R16G16B16A16_FLOAT,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
false, 0);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
_nv12ArrayPipeline = new PipelineHandle(id);
}
finally
{
if (vertexBlob != null)
(*vertexBlob).Release();
if (pixelBlob != null)
(*pixelBlob).Release();
}
_nv12ArraySampler = CreateSampler(default(SamplerDesc));
}
/// <summary>
/// Best effort only: a null device, a failed query or any exception leaves the priority unchanged
/// without reporting anything. Because the inner catch swallows a throw from the setter, the
/// queried interface is still released.
/// </summary>
private static unsafe void SetGpuThreadPriority(ID3D11Device* device, int priority)
{
if (device == null) return;
try
{
IDXGIDevice1* dxgiDevice = null;
System.Guid iid = TerraFX.Interop.Windows.IID.IID_IDXGIDevice1;
if ((int)(*device).QueryInterface(&iid, (void**)&dxgiDevice) >= 0 && dxgiDevice != null)
{
try { (*dxgiDevice).SetGPUThreadPriority(priority); }
catch { }
(*dxgiDevice).Release();
}
}
catch { }
}
/// <summary>
/// Fixed at false, so the constructor's first attempt and its log line both use false.
/// </summary>
private static bool UseDebugLayer() => false;
public RhiBackendKind BackendKind => RhiBackendKind.D3D11;
internal unsafe ID3D11Device* Device => _device;
internal unsafe ID3D11DeviceContext* Context => _context;
internal object SyncRoot => _sync;
/// <summary>
/// Each lookup takes _sync because these are plain Dictionary instances that other threads may be
/// changing.
/// </summary>
internal bool TryGetTexture(ulong id, out TextureEntry entry)
{
lock (_sync) return _textures.TryGetValue(id, out entry);
}
internal bool TryGetBuffer(ulong id, out nint buffer)
{
lock (_sync) return _buffers.TryGetValue(id, out buffer);
}
internal bool TryGetSampler(ulong id, out nint sampler)
{
lock (_sync) return _samplers.TryGetValue(id, out sampler);
}
internal bool TryGetPipeline(ulong id, out PipelineEntry entry)
{
lock (_sync) return _pipelines.TryGetValue(id, out entry);
}
internal bool TryGetComputePipeline(ulong id, out PipelineEntry entry)
{
lock (_sync) return _computePipelines.TryGetValue(id, out entry);
}
internal bool TryGetStorageBuffer(ulong id, out StorageBufferEntry entry)
{
lock (_sync) return _storageBuffers.TryGetValue(id, out entry);
}
/// <summary>
/// Creates a raw unordered-access view over the whole buffer on the first request and caches it in
/// the entry; later calls return the cached pointer. Raw views use R32_TYPELESS and count 32-bit
/// elements, so a 12-byte buffer gives 3 elements. All of this happens under _sync, so two threads
/// cannot both create a view for the same buffer.
/// </summary>
internal unsafe ID3D11UnorderedAccessView* GetStorageBufferUav(ulong id)
{
lock (_sync)
{
if (!_storageBuffers.TryGetValue(id, out var entry))
{
throw new System.InvalidOperationException(
$"{global::au.bh(12086)}{id}{global::au.bh(11517)}");
}
if (entry.Uav != System.IntPtr.Zero)
return (ID3D11UnorderedAccessView*)entry.Uav;
var desc = new D3D11_UNORDERED_ACCESS_VIEW_DESC
{
Format = DXGI_FORMAT.DXGI_FORMAT_R32_TYPELESS,
ViewDimension = D3D11_UAV_DIMENSION.D3D11_UAV_DIMENSION_BUFFER,
};
desc.Anonymous.Buffer.FirstElement = 0;
desc.Anonymous.Buffer.NumElements = (uint)(entry.SizeBytes / 4);
desc.Anonymous.Buffer.Flags = (uint)D3D11_BUFFER_UAV_FLAG.D3D11_BUFFER_UAV_FLAG_RAW;
ID3D11UnorderedAccessView* view = null;
int hr = (*_device).CreateUnorderedAccessView(
(ID3D11Resource*)entry.Buffer, &desc, &view);
if (hr < 0 || view == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(11515)}{hr.ToString(global::au.bh(11412))}{global::au.bh(11517)}");
}
// entry is a copy of the struct, so the view must be written back into the dictionary, or the next
// call would create another view.
entry.Uav = (nint)view;
_storageBuffers[id] = entry;
return view;
}
}
/// <summary>
/// Mirrors GetStorageBufferUav with a raw BufferEx shader-resource view, which is likewise created
/// once, cached and written back.
/// </summary>
internal unsafe ID3D11ShaderResourceView* GetStorageBufferSrv(ulong id)
{
lock (_sync)
{
if (!_storageBuffers.TryGetValue(id, out var entry))
{
throw new System.InvalidOperationException(
$"{global::au.bh(11352)}{id}{global::au.bh(11279)}");
}
if (entry.Srv != System.IntPtr.Zero)
return (ID3D11ShaderResourceView*)entry.Srv;
var desc = new D3D11_SHADER_RESOURCE_VIEW_DESC
{
Format = DXGI_FORMAT.DXGI_FORMAT_R32_TYPELESS,
ViewDimension = D3D_SRV_DIMENSION.D3D_SRV_DIMENSION_BUFFEREX,
};
desc.Anonymous.BufferEx.FirstElement = 0;
desc.Anonymous.BufferEx.NumElements = (uint)(entry.SizeBytes / 4);
desc.Anonymous.BufferEx.Flags = (uint)D3D11_BUFFEREX_SRV_FLAG.D3D11_BUFFEREX_SRV_FLAG_RAW;
ID3D11ShaderResourceView* view = null;
int hr = (*_device).CreateShaderResourceView(
(ID3D11Resource*)entry.Buffer, &desc, &view);
if (hr < 0 || view == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(11277)}{hr.ToString(global::au.bh(11687))}{global::au.bh(11279)}"
);
}
entry.Srv = (nint)view;
_storageBuffers[id] = entry;
return view;
}
}
internal int SwapChainCount { get { lock (_sync) return _swapChains.Count; } }
/// <summary>
/// Returns null when the handle is not a registered swap chain.
/// </summary>
internal System.Threading.Thread? GetSwapChainThread(SwapChainHandle handle)
{
lock (_sync)
{
return _swapChains.TryGetValue(handle.Id, out var swapChain) ? swapChain.ax : null;
}
}
// ----- Resource creation -----
public unsafe TextureHandle CreateTexture2D(in TextureDesc desc)
{
// All validation happens before any native call: the format must map to a DXGI format, NV12 needs
// even sizes and sample-only usage, and the usage must produce at least one bind flag.
ThrowIfDisposed();
var format = ToDxgiFormat(desc.Format);
if (format == DXGI_FORMAT.DXGI_FORMAT_UNKNOWN)
throw new System.InvalidOperationException(
$"{global::au.bh(8978)}{desc.Format}{global::au.bh(8407)}{desc.Width}{global::au.bh(8356)}{desc.Height}{global::au.bh(8314)}");
// D3D11 Nv12 textures must have even dimensions and be sample-only.
if (desc.Format == TextureFormat.Nv12)
{
// The low-bit test rejects odd sizes: 1920x1080 passes, while 1921x1080 and 1920x1081 throw.
if ((desc.Width & 1) != 0 || (desc.Height & 1) != 0)
throw new System.InvalidOperationException(
$"{global::au.bh(8255)}{desc.Width}{global::au.bh(8356)}{desc.Height}{global::au.bh(8611)}");
if ((desc.Usage & (TextureUsage.RenderTarget |
TextureUsage.DepthStencil |
TextureUsage.Storage)) != 0)
throw new System.InvalidOperationException(
$"{global::au.bh(8548)}{desc.Usage}{global::au.bh(8314)}");
}
// A usage with none of Sampled, RenderTarget, DepthStencil or Storage yields 0 and is rejected
// here rather than by the device.
var bindFlags = ToBindFlags(desc.Usage);
if (bindFlags == 0)
throw new System.InvalidOperationException(
$"{global::au.bh(9960)}{desc.Width}{global::au.bh(8356)}{desc.Height}{global::au.bh(8314)}");
// Mip levels and sample count below 1 are raised to 1, so a description with zeros makes a
// single-mip, single-sample texture. There is always one array slice, default usage and no CPU
// access.
var textureDesc = new D3D11_TEXTURE2D_DESC
{
Width = (uint)desc.Width,
Height = (uint)desc.Height,
MipLevels = (uint)System.Math.Max(1, desc.MipLevels),
ArraySize = 1,
Format = format,
SampleDesc = new DXGI_SAMPLE_DESC
{
Count = (uint)System.Math.Max(1, desc.SampleCount),
Quality = 0,
},
Usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
BindFlags = bindFlags,
CPUAccessFlags = 0,
MiscFlags = 0,
};
ID3D11Texture2D* texture = null;
int hr = (*_device).CreateTexture2D(&textureDesc, null, &texture);
if (hr < 0 || texture == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(9870)}{hr.ToString(global::au.bh(9822))}{global::au.bh(9819)}{global::au.bh(9816)}{desc.Width}{global::au.bh(8356)}{desc.Height}{global::au.bh(9804)}{desc.Format}{global::au.bh(9802)}{desc.Usage}{global::au.bh(9778)}{desc.MipLevels}{global::au.bh(9787)}{desc.SampleCount}{global::au.bh(8611)}");
}
ulong id = NextHandleId();
// Both the DXGI format and the API format are kept; readback uses the API format for byte sizing
// and the DXGI format for the staging pool key.
var entry = new TextureEntry((nint)texture, desc.Width, desc.Height, format, desc.Usage, true, desc.Format);
lock (_sync)
{
_textures[id] = entry;
}
return new TextureHandle(id);
}
/// <summary>
/// Makes three independent textures from one description, each with its own handle, in creation
/// order.
/// </summary>
public TextureHandle[] CreateRenderTargetTriplet(
in TextureDesc desc
)
{
ThrowIfDisposed();
var handles = new TextureHandle[3];
handles[0] = CreateTexture2D(in desc);
handles[1] = CreateTexture2D(in desc);
handles[2] = CreateTexture2D(in desc);
return handles;
}
/// <summary>
/// Creates a single-sample texture with a constant misc flag, then queries its keyed-mutex and DXGI
/// resource interfaces and returns its shared handle through sharedHandle. Each failure releases
/// whatever has been acquired so far in reverse order. The texture and the mutex are registered
/// under one id, so Destroy on the texture handle releases both.
/// </summary>
public unsafe TextureHandle CreateSharedKeyedMutexTexture2D(
in TextureDesc desc, out nint sharedHandle
)
{
ThrowIfDisposed();
var format = ToDxgiFormat(desc.Format);
if (format == DXGI_FORMAT.DXGI_FORMAT_UNKNOWN)
throw new System.InvalidOperationException(
$"{global::au.bh(9761)}{desc.Format}{global::au.bh(10216)}{desc.Width}{global::au.bh(10197)}{desc.Height}{global::au.bh(10195)}");
var bindFlags = ToBindFlags(desc.Usage);
if (bindFlags == 0)
throw new System.InvalidOperationException(
global::au.bh(10192));
var textureDesc = new D3D11_TEXTURE2D_DESC
{
Width = (uint)desc.Width,
Height = (uint)desc.Height,
MipLevels = (uint)System.Math.Max(1, desc.MipLevels),
ArraySize = 1,
Format = format,
SampleDesc = new DXGI_SAMPLE_DESC
{
Count = 1,
Quality = 0
},
Usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
BindFlags = bindFlags,
CPUAccessFlags = 0,
MiscFlags = (uint)global::av.bk(73)
};
ID3D11Texture2D* texture = null;
int hr = (*_device).CreateTexture2D(&textureDesc, null, &texture);
if (hr < 0 || texture == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(10087)}{hr.ToString(global::au.bh(10006))}{global::au.bh(10003)}{global::au.bh(10000)}{desc.Width}{global::au.bh(10197)}{desc.Height}{global::au.bh(9988)}{desc.Format}{global::au.bh(9986)}{desc.Usage}{global::au.bh(9994)}");
}
IDXGIKeyedMutex* mutex = null;
System.Guid mutexIid = TerraFX.Interop.Windows.IID.IID_IDXGIKeyedMutex;
hr = (*texture).QueryInterface(&mutexIid, (void**)&mutex);
if (hr < 0 || mutex == null)
{
(*texture).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(9992)}{hr.ToString(global::au.bh(10006))}{global::au.bh(9994)}");
}
IDXGIResource* resource = null;
System.Guid resourceIid = TerraFX.Interop.Windows.IID.IID_IDXGIResource;
hr = (*texture).QueryInterface(&resourceIid, (void**)&resource);
if (hr < 0 || resource == null)
{
(*mutex).Release();
(*texture).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(9367)}{hr.ToString(global::au.bh(10006))}{global::au.bh(9994)}");
}
// The DXGI resource interface is only needed to read the handle, so it is released immediately,
// whatever the result.
HANDLE handle = default;
hr = (*resource).GetSharedHandle(&handle);
(*resource).Release();
if (hr < 0 || handle == HANDLE.NULL)
{
(*mutex).Release();
(*texture).Release();
throw new System.InvalidOperationException(
$"{global::au.bh(9288)}{hr.ToString(global::au.bh(10006))}{global::au.bh(9994)}");
}
ulong id = NextHandleId();
var entry = new TextureEntry((nint)texture, desc.Width, desc.Height, format, desc.Usage, true, desc.Format);
lock (_sync)
{
_textures[id] = entry;
_keyedMutexes[id] = new KeyedMutexEntry
{
Mutex = (nint)mutex,
SharedHandle = (nint)handle.Value,
};
}
sharedHandle = (nint)handle.Value;
return new TextureHandle(id);
}
/// <summary>
/// This is the throwing form: a failed acquire whose HRESULT equals one fixed constant becomes a
/// TimeoutException naming the timeout, and any other failure becomes an InvalidOperationException
/// with the HRESULT.
/// </summary>
public void AcquireKeyedMutex(TextureHandle handle, ulong key, uint timeoutMs = 1000)
{
if (!TryAcquireKeyedMutex(handle, key, timeoutMs, out var hr))
{
if (hr == global::av.bk(123))
throw new System.TimeoutException(
$"{global::au.bh(15076)}{key}{global::au.bh(15027)}{timeoutMs}{global::au.bh(14996)}");
throw new System.InvalidOperationException(
$"{global::au.bh(15076)}{key}{global::au.bh(14991)}{hr.ToString(global::au.bh(14950))}{global::au.bh(14954)}");
}
}
/// <summary>
/// Only the pointer is read under _sync, and AcquireSync runs outside the lock, so a long wait does
/// not block other backend calls. A zero result means acquired. A nonzero result returns true only
/// if it equals one fixed constant and false otherwise, with hr left for the caller. An
/// unregistered handle throws rather than returning false.
/// </summary>
public unsafe bool TryAcquireKeyedMutex(
TextureHandle handle, ulong key, uint timeoutMs, out int hr)
{
ThrowIfDisposed();
nint mutexPtr;
lock (_sync)
{
if (!_keyedMutexes.TryGetValue(handle.Id, out var entry) || entry.Mutex == System.IntPtr.Zero)
throw new System.InvalidOperationException(
$"{global::au.bh(14902)}{handle.Id}{global::au.bh(14874)}");
mutexPtr = entry.Mutex;
}
IDXGIKeyedMutex* mutex = (IDXGIKeyedMutex*)mutexPtr;
hr = (int)(*mutex).AcquireSync(key, timeoutMs);
if (hr != 0) return hr == global::av.bk(49);
return true;
}
/// <summary>
/// The key given here is the one a later AcquireSync must ask for. As with acquire, the native call
/// runs outside _sync, and negative results throw.
/// </summary>
public unsafe void ReleaseKeyedMutex(TextureHandle handle, ulong key)
{
ThrowIfDisposed();
nint mutexPtr;
lock (_sync)
{
if (!_keyedMutexes.TryGetValue(handle.Id, out var entry) || entry.Mutex == System.IntPtr.Zero)
throw new System.InvalidOperationException(
$"{global::au.bh(15277)}{handle.Id}{global::au.bh(15220)}");
mutexPtr = entry.Mutex;
}
IDXGIKeyedMutex* mutex = (IDXGIKeyedMutex*)mutexPtr;
int hr = (int)(*mutex).ReleaseSync(key);
if (hr < 0)
throw new System.InvalidOperationException(
$"{global::au.bh(15198)}{key}{global::au.bh(15149)}{hr.ToString(global::au.bh(15128))}{global::au.bh(15109)}");
}
/// <summary>
/// Makes a keyed-mutex texture usable as a render target and for sampling, and describes it as a
/// keyed-mutex-synchronised shared image. The handle is an ordinary texture handle, which is why
/// DestroySharedPreviewTexture can simply call Destroy.
/// </summary>
public SharedPreviewTexture CreateSharedPreviewTexture(
int width, int height, TextureFormat format)
{
var desc = new TextureDesc(
width, height, format,
TextureUsage.RenderTarget | TextureUsage.Sampled, 1, 1);
var handle = CreateSharedKeyedMutexTexture2D(in desc, out var nativeHandle);
return new SharedPreviewTexture
{
Handle = handle,
Width = width,
Height = height,
NativeImageHandle = nativeHandle,
ImageHandleType = global::au.bh(15107),
SyncKind = SharedPreviewSyncKind.KeyedMutex,
};
}
public void DestroySharedPreviewTexture(in SharedPreviewTexture tex)
{
if (!tex.IsValid) return;
Destroy(tex.Handle);
}
/// <summary>
/// This backend offers no preview pools: both pool methods always throw NotSupportedException.
/// </summary>
public SharedPreviewTexture[] CreateSharedPreviewPool(
int width, int height, TextureFormat format)
{
throw new System.NotSupportedException(
global::au.bh(14564));
}
public void DestroySharedPreviewPool(SharedPreviewTexture[] pool)
{
throw new System.NotSupportedException(
global::au.bh(14541));
}
/// <summary>
/// The writer acquires with key 0, and EndSharedWrite releases with key 1, handing the texture to
/// whoever acquires on key 1. An invalid descriptor makes these methods return false or do nothing
/// rather than throw.
/// </summary>
public bool TryBeginSharedWrite(in SharedPreviewTexture tex, uint timeoutMs)
{
if (!tex.IsValid) return false;
return TryAcquireKeyedMutex(tex.Handle, 0, timeoutMs, out _);
}
public void EndSharedWrite(in SharedPreviewTexture tex)
{
if (!tex.IsValid) return;
ReleaseKeyedMutex(tex.Handle, 1);
}
/// <summary>
/// Takes the slot back for writing: acquire on key 1, release on key 0, then acquire on key 0 with
/// a zero timeout. On success the caller holds the mutex under key 0, the same state
/// TryBeginSharedWrite leaves. A failed release returns false, and a failed final acquire is logged
/// with its HRESULT before returning false.
/// </summary>
public bool TryReclaimSharedSlot(in SharedPreviewTexture tex, uint timeoutMs)
{
if (!tex.IsValid) return false;
if (!TryAcquireKeyedMutex(tex.Handle, 1, timeoutMs, out _)) return false;
try { ReleaseKeyedMutex(tex.Handle, 0); }
catch
{
return false;
}
if (!TryAcquireKeyedMutex(tex.Handle, 0, 0, out var hr))
{
ClaudeDebugLog.Write(
$"{global::au.bh(14485)}{global::au.bh(14419)}{tex.Handle.Id}{global::au.bh(14426)}{hr.ToString(global::au.bh(14402))}{global::au.bh(14415)}");
return false;
}
return true;
}
/// <summary>
/// Gives bytes per pixel for the readable formats: 4 for the 8-bit RGBA and BGRA formats, 8 for
/// Rgba16Float and 16 for Rgba32Float. Any other format, NV12 and the depth formats included,
/// throws, and this happens before a staging texture is rented.
/// </summary>
private static int BytesPerPixel(TextureFormat format)
=> format switch
{
TextureFormat.Rgba8Unorm => 4,
TextureFormat.Rgba8UnormSrgb => 4,
TextureFormat.Bgra8Unorm => 4,
TextureFormat.Bgra8UnormSrgb => 4,
TextureFormat.Rgba16Float => 8,
TextureFormat.Rgba32Float => 16,
_ => throw new System.InvalidOperationException(
$"{global::au.bh(16174)}{format}{global::au.bh(15614)}"),
};
/// <summary>
/// Non-positive sizes throw. Bind flags are ORed from the usage bits, and a constant buffer's byte
/// width passes through an add-and-mask step, so its native size may differ from desc.SizeBytes.
/// CPU-writable buffers are dynamic with CPU access; all others use default usage with none. No
/// initial data is supplied.
/// </summary>
public unsafe BufferHandle CreateBuffer(in BufferDesc desc)
{
ThrowIfDisposed();
if (desc.SizeBytes <= 0)
throw new System.InvalidOperationException(
$"{global::au.bh(15433)}{desc.SizeBytes}{global::au.bh(15362)}");
var byteWidth = (uint)desc.SizeBytes;
var bindFlags = 0u;
if ((desc.Usage & BufferUsage.Vertex) != 0)
bindFlags |= (uint)D3D11_BIND_FLAG.D3D11_BIND_VERTEX_BUFFER;
if ((desc.Usage & BufferUsage.Index) != 0)
bindFlags |= (uint)D3D11_BIND_FLAG.D3D11_BIND_INDEX_BUFFER;
if ((desc.Usage & BufferUsage.Constant) != 0)
{
bindFlags |= (uint)D3D11_BIND_FLAG.D3D11_BIND_CONSTANT_BUFFER;
byteWidth = (byteWidth + (uint)global::av.bk(62)) & (uint)global::av.bk(121);
}
if ((desc.Usage & BufferUsage.Storage) != 0)
bindFlags |= (uint)global::av.bk(49);
var usage = desc.CpuWritable
? D3D11_USAGE.D3D11_USAGE_DYNAMIC
: D3D11_USAGE.D3D11_USAGE_DEFAULT;
var cpuAccess = desc.CpuWritable ? (uint)global::av.bk(115) : 0u;
var bufferDesc = new D3D11_BUFFER_DESC
{
ByteWidth = byteWidth,
Usage = usage,
BindFlags = bindFlags,
CPUAccessFlags = cpuAccess,
MiscFlags = 0,
StructureByteStride = 0,
};
ID3D11Buffer* buffer = null;
int hr = (*_device).CreateBuffer(&bufferDesc, null, &buffer);
if (hr < 0 || buffer == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(15360)}{hr.ToString(global::au.bh(15827))}{global::au.bh(15824)}{global::au.bh(15837)}{desc.SizeBytes}{global::au.bh(15809)}{desc.Usage}{global::au.bh(15795)}{desc.CpuWritable}{global::au.bh(15362)}");
}
ulong id = NextHandleId();
lock (_sync)
{
_buffers[id] = (nint)buffer;
}
return new BufferHandle(id);
}
/// <summary>
/// Sizes are rounded up to a multiple of four because the raw views count 32-bit elements: 10 bytes
/// becomes 12, and 12 stays 12. Every storage buffer can be bound as a shader resource, and only
/// the default usage value adds a second bind flag. The buffer is registered in both _buffers and
/// _storageBuffers under one id, with its views left empty until first requested.
/// </summary>
public unsafe BufferHandle CreateStorageBuffer(
int sizeBytes, StorageBufferUsage usage)
{
ThrowIfDisposed();
if (sizeBytes <= 0)
throw new System.InvalidOperationException(
$"{global::au.bh(15641)}{sizeBytes}{global::au.bh(13019)}");
var alignedSize = (sizeBytes + 3) & ~3;
var bindFlags = (uint)D3D11_BIND_FLAG.D3D11_BIND_SHADER_RESOURCE;
if (usage == default)
bindFlags |= (uint)global::av.bk(49);
var bufferDesc = new D3D11_BUFFER_DESC
{
ByteWidth = (uint)alignedSize,
Usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
BindFlags = bindFlags,
CPUAccessFlags = 0,
MiscFlags = (uint)global::av.bk(6),
StructureByteStride = 0,
};
ID3D11Buffer* buffer = null;
int hr = (*_device).CreateBuffer(&bufferDesc, null, &buffer);
if (hr < 0 || buffer == null)
throw new System.InvalidOperationException(
$"{global::au.bh(13017)}{hr.ToString(global::au.bh(12949))}{global::au.bh(12946)}{sizeBytes}{global::au.bh(12959)}{usage}{global::au.bh(13019)}");
var id = NextHandleId();
var entry = new StorageBufferEntry
{
Buffer = (nint)buffer,
Srv = System.IntPtr.Zero,
Uav = System.IntPtr.Zero,
SizeBytes = alignedSize,
Usage = usage,
};
lock (_sync)
{
_buffers[id] = (nint)buffer;
_storageBuffers[id] = entry;
}
return new BufferHandle(id);
}
/// <summary>
/// Converts the filters and address modes, fixes anisotropy at 1 and the comparison function at
/// never, and registers the native sampler. The built-in pipelines call this with a default
/// SamplerDesc.
/// </summary>
public unsafe SamplerHandle CreateSampler(in SamplerDesc desc)
{
ThrowIfDisposed();
var samplerDesc = new D3D11_SAMPLER_DESC
{
Filter = ToFilter(desc.MinFilter, desc.MagFilter),
AddressU = ToAddressMode(desc.AddressU),
AddressV = ToAddressMode(desc.AddressV),
AddressW = ToAddressMode(desc.AddressW),
MipLODBias = global::av.bm(3),
MaxAnisotropy = 1,
ComparisonFunc = D3D11_COMPARISON_FUNC.D3D11_COMPARISON_NEVER,
MinLOD = global::av.bm(3),
MaxLOD = global::av.bm(6),
};
ID3D11SamplerState* sampler = null;
int hr = (*_device).CreateSamplerState(&samplerDesc, &sampler);
if (hr < 0 || sampler == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(13167)}{hr.ToString(global::au.bh(13105))}{global::au.bh(13118)}{global::au.bh(13115)}{desc.MinFilter}{global::au.bh(13094)}{desc.MagFilter}{global::au.bh(13088)}{desc.AddressU}{global::au.bh(13096)}{desc.AddressV}{global::au.bh(13096)}{desc.AddressW}{global::au.bh(13078)}");
}
ulong id = NextHandleId();
lock (_sync)
{
_samplers[id] = (nint)sampler;
}
return new SamplerHandle(id);
}
// ----- Pipelines -----
public PipelineHandle CreatePipeline(in PipelineDesc desc)
{
// The shader lookups happen under _sync, while the stage checks run after it is released. A vertex
// handle that names a fragment shader, or the reverse, throws. The entry stores the same shader
// pointers the shader entries hold, and removing the pipeline later touches neither.
ThrowIfDisposed();
ShaderEntry vertex, fragment;
lock (_sync)
{
if (!_shaders.TryGetValue(desc.VertexShader.Id, out vertex))
throw new System.InvalidOperationException(
$"{global::au.bh(13075)}{desc.VertexShader.Id}{global::au.bh(12480)}");
if (!_shaders.TryGetValue(desc.FragmentShader.Id, out fragment))
throw new System.InvalidOperationException(
$"{global::au.bh(12494)}{desc.FragmentShader.Id}{global::au.bh(12480)}");
}
if (vertex.Stage != ShaderStage.Vertex)
throw new System.InvalidOperationException(
$"{global::au.bh(12409)}{desc.VertexShader.Id}{global::au.bh(12343)}{vertex.Stage}{global::au.bh(12348)}");
if (fragment.Stage != ShaderStage.Fragment)
throw new System.InvalidOperationException(
$"{global::au.bh(12329)}{desc.FragmentShader.Id}{global::au.bh(12343)}{fragment.Stage}{global::au.bh(12773)}");
var entry = new PipelineEntry(
vertex.Shader, fragment.Shader, System.IntPtr.Zero,
ToDxgiFormat(desc.ColorFormat), ToDxgiFormat(desc.DepthFormat),
false, 0);
ulong id = NextHandleId();
lock (_sync)
{
_pipelines[id] = entry;
}
return new PipelineHandle(id);
}
public ComputePipelineHandle CreateComputePipeline(
in ComputePipelineDesc desc)
{
// Uses the same lookup and stage check for a single compute shader. The entry has zero vertex and
// pixel shaders, unknown formats and IsCompute set, and goes into _computePipelines rather than
// _pipelines.
ThrowIfDisposed();
ShaderEntry compute;
lock (_sync)
{
if (!_shaders.TryGetValue(desc.ComputeShader.Id, out compute))
throw new System.InvalidOperationException(
$"{global::au.bh(12752)}{desc.ComputeShader.Id}{global::au.bh(12701)}");
}
if (compute.Stage != ShaderStage.Compute)
throw new System.InvalidOperationException(
$"{global::au.bh(12699)}{desc.ComputeShader.Id}{global::au.bh(12648)}{compute.Stage}{global::au.bh(12637)}");
var entry = new PipelineEntry(
System.IntPtr.Zero, System.IntPtr.Zero, compute.Shader,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
true, 0);
ulong id = NextHandleId();
lock (_sync)
{
_computePipelines[id] = entry;
}
return new ComputePipelineHandle(id);
}
// ----- SwapChains -----
public unsafe SwapChainHandle CreateSwapChain(in SwapChainDesc desc)
{
// Two ids are consumed: one for the swap chain and one for its back-buffer texture handle. The tag
// given to p is the swap chain id masked with a constant. Both maps are updated in one locked
// block, so GetBackBuffer and GetTexture2DSize never see one entry without the other.
ThrowIfDisposed();
ulong id = NextHandleId();
int tag = (int)(((long)id) & (global::av.bk(130)));
var swapChain = new p(_device, in desc, tag);
ulong backBufferId = NextHandleId();
swapChain.j(_device, new TextureHandle(backBufferId));
lock (_sync)
{
_swapChains[id] = swapChain;
_backBufferSwapChains[backBufferId] = swapChain;
}
return new SwapChainHandle(id);
}
public TextureHandle GetBackBuffer(SwapChainHandle swapChain)
{
// Unknown swap chain ids throw instead of returning an empty handle.
ThrowIfDisposed();
lock (_sync)
{
if (!_swapChains.TryGetValue(swapChain.Id, out var entry))
throw new System.InvalidOperationException(
$"{global::au.bh(12546)}{swapChain.Id}{global::au.bh(14021)}");
return entry.bb;
}
}
public (int width, int height) GetTexture2DSize(TextureHandle handle)
{
// Ordinary textures are checked first, then back buffers through _backBufferSwapChains, whose size
// comes from the swap chain. Id 0 and unregistered ids throw.
ThrowIfDisposed();
if (handle.Id == 0)
throw new System.InvalidOperationException(
global::au.bh(13976));
lock (_sync)
{
if (_textures.TryGetValue(handle.Id, out var texture))
return (texture.Width, texture.Height);
if (_backBufferSwapChains.TryGetValue(handle.Id, out var swapChain) && swapChain is not null)
return (swapChain.az, swapChain.ba);
}
throw new System.InvalidOperationException(
$"{global::au.bh(13902)}{handle.Id}{global::au.bh(13837)}" +
global::au.bh(13835));
}
public unsafe nint GetNativeDeviceHandle() => (nint)_device;
public unsafe ICommandEncoder BeginComputePass()
{
// The encoder is given this backend, a null render target view and true.
ThrowIfDisposed();
return new o(this, (ID3D11RenderTargetView*)null, true);
}
public unsafe void Present(SwapChainHandle sc, PresentMode mode)
{
// Only the lookup takes _sync; presenting and timing run outside it. Every call updates the
// per-swap-chain statistics, which are reported and reset once a constant interval has passed. A
// lost device sets _deviceLost and returns without throwing, other negative results log and throw,
// and only a successful present reaches swapChain.k.
ThrowIfDisposed();
p swapChain;
lock (_sync)
{
if (!_swapChains.TryGetValue(sc.Id, out swapChain!))
throw new System.InvalidOperationException(
$"{global::au.bh(13432)}{sc.Id}{global::au.bh(13367)}");
}
var timer = System.Diagnostics.Stopwatch.StartNew();
int hr = swapChain.b(mode, out var deviceLost);
timer.Stop();
var stats = _presentStats.GetOrAdd(sc.Id, static _ => new PresentStats());
lock (stats)
{
stats.Count += 1;
stats.TotalMs += timer.ElapsedMilliseconds;
if (timer.ElapsedMilliseconds > stats.MaxMs) stats.MaxMs = timer.ElapsedMilliseconds;
stats.ThreadId = System.Environment.CurrentManagedThreadId;
var now = System.Environment.TickCount64;
// Environment.TickCount64 counts milliseconds, so this difference is the time in milliseconds
// since the last report. For example, 120 presents totalling 240 ms give averageMs 2 by integer
// division. The counters reset whether or not a line is logged.
if (now - stats.LastReportTick >= global::av.bk(24) && stats.Count > 0)
{
var averageMs = stats.TotalMs / stats.Count;
if (stats.Count < global::av.bk(20) || averageMs > global::av.bk(61) || stats.MaxMs > global::av.bk(20))
{
ClaudeDebugLog.Write(
$"{global::au.bh(13365)}{sc.Id}{global::au.bh(13346)}{stats.Count}{global::au.bh(13353)}{global::au.bh(13331)}{averageMs}{global::au.bh(13340)}{stats.MaxMs}{global::au.bh(13316)}{mode}");
}
stats.Count = 0;
stats.TotalMs = 0;
stats.MaxMs = 0;
stats.LastReportTick = now;
}
}
System.Threading.Interlocked.Increment(ref _presentCount);
// This is checked before hr, so a lost device never throws here, even when hr is negative.
if (deviceLost)
{
_deviceLost = true;
ClaudeDebugLog.Write($"{global::au.bh(13325)}{hr.ToString(global::au.bh(13784))}{global::au.bh(13765)}");
return;
}
if (hr < 0)
{
ClaudeDebugLog.Write($"{global::au.bh(13753)}{hr.ToString(global::au.bh(13784))}{global::au.bh(13316)}{mode}{global::au.bh(13367)}");
throw new System.InvalidOperationException(
$"{global::au.bh(13696)}{hr.ToString(global::au.bh(13784))}{global::au.bh(13672)}{mode}{global::au.bh(13367)}");
}
swapChain.k(_device);
}
public unsafe void FlushCommandQueue()
{
// A null context returns quietly. The flush is made under _sync like every other immediate-context
// call.
ThrowIfDisposed();
lock (_sync)
{
if (_context == null) return;
(*_context).Flush();
}
}
public unsafe FenceHandle CreateFence()
{
// A fence is one event query plus the last value signalled, which starts at 0.
ThrowIfDisposed();
var queryDesc = new D3D11_QUERY_DESC
{
Query = D3D11_QUERY.D3D11_QUERY_EVENT,
MiscFlags = 0,
};
ID3D11Query* query = null;
int hr = (*_device).CreateQuery(&queryDesc, &query);
if (hr < 0 || query == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(13648)}{hr.ToString(global::au.bh(13572))}{global::au.bh(13569)}");
}
ulong id = NextHandleId();
lock (_sync)
{
_fences[id] = new FenceEntry
{
Query = (nint)query,
LastSignaled = 0,
};
}
return new FenceHandle(id);
}
public unsafe void SignalFence(FenceHandle fence, ulong value)
{
// Values must never decrease: signalling 5 after 7 throws, while repeating 7 is allowed. The
// updated struct copy is stored back, and End is issued on the query under _sync, marking the
// current point in the command stream.
ThrowIfDisposed();
lock (_sync)
{
if (!_fences.TryGetValue(fence.Id, out var entry))
throw new System.InvalidOperationException(
$"{global::au.bh(13583)}{fence.Id}{global::au.bh(51935)}");
if (value < entry.LastSignaled)
throw new System.InvalidOperationException(
$"{global::au.bh(51933)}{value}{global::au.bh(51900)}{entry.LastSignaled}{global::au.bh(51869)}");
entry.LastSignaled = value;
_fences[fence.Id] = entry;
nint query = entry.Query;
(*_context).End((ID3D11Asynchronous*)query);
}
}
public unsafe void WaitFence(FenceHandle fence, ulong value, uint timeoutMs)
{
// Asking for a value above the last one signalled throws, since no End has been issued for it.
// Each poll calls GetData with no output buffer under _sync. Zero returns, a negative result
// throws, and anything else yields with Sleep(0) and polls again. With one query per fence,
// waiting for 3 after signalling 5 waits for the point marked by 5.
ThrowIfDisposed();
nint query;
lock (_sync)
{
if (!_fences.TryGetValue(fence.Id, out var entry))
throw new System.InvalidOperationException(
$"{global::au.bh(51835)}{fence.Id}{global::au.bh(51789)}");
if (value > entry.LastSignaled)
throw new System.InvalidOperationException(
$"{global::au.bh(51787)}{value}{global::au.bh(51728)}{entry.LastSignaled}{global::au.bh(52199)}{value}{global::au.bh(52179)}");
query = entry.Query;
}
var timer = System.Diagnostics.Stopwatch.StartNew();
while (true)
{
int hr;
lock (_sync)
{
hr = (*_context).GetData(
(ID3D11Asynchronous*)query, null, 0, 0);
}
if (hr == 0) return;
if (hr < 0)
throw new System.InvalidOperationException(
$"{global::au.bh(52186)}{hr.ToString(global::au.bh(52119))}{global::au.bh(51789)}");
// uint.MaxValue waits indefinitely. Any other timeout makes the method return silently once it
// elapses, so returning does not prove the GPU reached the fence.
if (timeoutMs != uint.MaxValue && timer.ElapsedMilliseconds >= (long)timeoutMs) return;
System.Threading.Thread.Sleep(0);
}
}
public void Destroy(TextureHandle h)
{
// Id 0 and unregistered ids do nothing. A keyed mutex, if present, is released before the texture
// it was queried from.
if (h.Id == 0) return;
lock (_sync)
{
if (_keyedMutexes.Remove(h.Id, out var mutex) && mutex.Mutex != System.IntPtr.Zero) ae(mutex.Mutex);
if (_textures.Remove(h.Id, out var texture)) ae(texture.Resource);
}
}
public void Destroy(BufferHandle h)
{
// Storage-buffer views are released first, then the buffer itself through _buffers, where storage
// buffers are also registered.
if (h.Id == 0) return;
lock (_sync)
{
if (_storageBuffers.Remove(h.Id, out var storage))
{
if (storage.Srv != System.IntPtr.Zero) ae(storage.Srv);
if (storage.Uav != System.IntPtr.Zero) ae(storage.Uav);
}
if (_buffers.Remove(h.Id, out var buffer)) ae(buffer);
}
}
public void Destroy(ShaderHandle h)
{
if (h.Id == 0) return;
lock (_sync)
{
if (_shaders.Remove(h.Id, out var shader)) ae(shader.Shader);
}
}
public void Destroy(PipelineHandle h)
{
// Pipelines hold no native object of their own, so removing the entry is enough; their shaders and
// blend state are released by Destroy(ShaderHandle) or Dispose.
if (h.Id == 0) return;
lock (_sync) { _pipelines.Remove(h.Id); }
}
public void Destroy(ComputePipelineHandle h)
{
if (h.Id == 0) return;
lock (_sync)
{
_computePipelines.Remove(h.Id);
}
}
public void Destroy(SamplerHandle h)
{
if (h.Id == 0) return;
lock (_sync)
{
if (_samplers.Remove(h.Id, out var sampler)) ae(sampler);
}
}
public void Destroy(SwapChainHandle h)
{
// The swap chain and its back-buffer mapping are removed under _sync, but the swap chain's Dispose
// runs after the lock is released.
if (h.Id == 0) return;
p? swapChain;
lock (_sync)
{
if (!_swapChains.Remove(h.Id, out swapChain)) return;
if (swapChain is not null)
{
var backBufferId = swapChain.bb.Id;
if (backBufferId != 0) _backBufferSwapChains.Remove(backBufferId);
}
}
swapChain?.Dispose();
}
public void Destroy(FenceHandle h)
{
if (h.Id == 0) return;
lock (_sync)
{
if (_fences.Remove(h.Id, out var fence)) ae(fence.Query);
}
}
// ----- Readback -----
public unsafe ReadbackTicket BeginReadbackTexture2D(
TextureHandle src)
{
// Only textures in _textures can be read back. For example, a 1920x1080 Rgba16Float texture gives
// 1920 * 1080 * 8 = 16,588,800 bytes. The staging texture is rented by (width, height, DXGI
// format), and the copy and the ticket registration share one lock, so ticket ids follow copy
// order.
ThrowIfDisposed();
if (src.Id == 0)
throw new System.InvalidOperationException(global::au.bh(52370));
TextureEntry texture;
lock (_sync)
{
if (!_textures.TryGetValue(src.Id, out texture))
throw new System.InvalidOperationException(
$"{global::au.bh(52314)}{src.Id}{global::au.bh(52253)}");
}
var bytesPerPixel = BytesPerPixel(texture.Format);
var byteCount = texture.Width * texture.Height * bytesPerPixel;
var key = (texture.Width, texture.Height, texture.DxgiFormat);
lock (_sync)
{
var staging = RentStagingTexture(key);
(*_context).CopyResource(
(ID3D11Resource*)staging, (ID3D11Resource*)texture.Resource);
var ticketId = _nextReadbackId++;
_pendingReadbacks[ticketId] = new ReadbackEntry
{
IsTexture = true,
Staging = (nint)staging,
Width = texture.Width,
Height = texture.Height,
BytesPerPixel = bytesPerPixel,
Format = texture.DxgiFormat,
ByteCount = byteCount,
};
return new ReadbackTicket(ticketId);
}
}
public unsafe ReadbackTicket BeginReadbackStorageBuffer(
BufferHandle buffer, int byteCount)
{
// The staging buffer is sized to the whole storage buffer and the whole resource is copied even
// when byteCount is smaller; byteCount is only recorded. Requests larger than the aligned buffer
// size throw, such as 16 bytes from a 12-byte buffer.
ThrowIfDisposed();
if (buffer.Id == 0)
throw new System.InvalidOperationException(
global::au.bh(57016));
if (byteCount <= 0)
throw new System.ArgumentOutOfRangeException(
global::au.bh(56941), global::au.bh(56915));
nint source;
int bufferSize;
lock (_sync)
{
if (!_storageBuffers.TryGetValue(buffer.Id, out var entry))
throw new System.InvalidOperationException(
$"{global::au.bh(56887)}{buffer.Id}{global::au.bh(57336)}");
source = entry.Buffer;
bufferSize = entry.SizeBytes;
}
if (byteCount > bufferSize)
throw new System.ArgumentOutOfRangeException(global::au.bh(56941),
$"{global::au.bh(57318)}{byteCount}{global::au.bh(57323)}{bufferSize}{global::au.bh(57336)}");
// The rent, the copy and the ticket id are handled in one locked block, just as for textures.
lock (_sync)
{
var staging = RentStagingBuffer(bufferSize);
(*_context).CopyResource((ID3D11Resource*)staging, (ID3D11Resource*)source);
var ticketId = _nextReadbackId++;
_pendingReadbacks[ticketId] = new ReadbackEntry
{
IsTexture = false,
Staging = (nint)staging,
ByteCount = byteCount,
BufferSize = bufferSize,
};
return new ReadbackTicket(ticketId);
}
}
public void CancelReadback(ReadbackTicket ticket)
{
// Cancelling returns the staging resource to its pool rather than releasing it. It does nothing
// for ticket 0, for unknown or already removed tickets, or after Dispose, which has already
// released pending staging resources.
if (ticket.Id == 0) return;
lock (_sync)
{
if (_disposed) return;
if (!_pendingReadbacks.Remove(ticket.Id, out var entry))
return;
if (entry.IsTexture)
ReturnStagingTexture((entry.Width, entry.Height, entry.Format), entry.Staging);
else
ReturnStagingBuffer(entry.BufferSize, entry.Staging);
}
}
private unsafe ID3D11Texture2D* RentStagingTexture(
(int, int, DXGI_FORMAT) key)
{
// Pops a pooled texture of exactly this shape, or otherwise creates a staging texture with one
// mip, one sample and CPU access flags taken from a constant. Callers hold _sync, which protects
// the pool.
if (_stagingTexturePool.TryGetValue(key, out var pool) && pool.Count > 0)
return (ID3D11Texture2D*)pool.Pop();
var desc = new D3D11_TEXTURE2D_DESC
{
Width = (uint)key.Item1,
Height = (uint)key.Item2,
MipLevels = 1,
ArraySize = 1,
Format = key.Item3,
SampleDesc = new DXGI_SAMPLE_DESC
{ Count = 1, Quality = 0 },
Usage = D3D11_USAGE.D3D11_USAGE_STAGING,
BindFlags = 0,
CPUAccessFlags = (uint)global::av.bk(133),
MiscFlags = 0,
};
ID3D11Texture2D* texture = null;
int hr = (*_device).CreateTexture2D(&desc, null, &texture);
if (hr < 0 || texture == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(56417)}{hr.ToString(global::au.bh(56337))}{global::au.bh(56350)}");
}
return texture;
}
private void ReturnStagingTexture((int, int, DXGI_FORMAT) key, nint texture)
{
// Zero pointers never enter a pool, and each stack is created the first time its key is returned.
if (texture == System.IntPtr.Zero) return;
if (!_stagingTexturePool.TryGetValue(key, out var pool))
{
pool = new Stack<nint>();
_stagingTexturePool[key] = pool;
}
pool.Push(texture);
}
private unsafe ID3D11Buffer* RentStagingBuffer(int size)
{
// Follows the same rent pattern for staging buffers, keyed by exact byte size, with callers again
// holding _sync.
if (_stagingBufferPool.TryGetValue(size, out var pool) && pool.Count > 0)
return (ID3D11Buffer*)pool.Pop();
var desc = new D3D11_BUFFER_DESC
{
ByteWidth = (uint)size,
Usage = D3D11_USAGE.D3D11_USAGE_STAGING,
BindFlags = 0,
CPUAccessFlags = (uint)global::av.bk(133),
MiscFlags = 0,
StructureByteStride = 0,
};
ID3D11Buffer* buffer = null;
int hr = (*_device).CreateBuffer(&desc, null, &buffer);
if (hr < 0 || buffer == null)
{
throw new System.InvalidOperationException(
$"{global::au.bh(56348)}{size}{global::au.bh(56786)}{hr.ToString(global::au.bh(56780))}{global::au.bh(56777)}");
}
return buffer;
}
private void ReturnStagingBuffer(int size, nint buffer)
{
if (buffer == System.IntPtr.Zero) return;
if (!_stagingBufferPool.TryGetValue(size, out var pool))
{
pool = new Stack<nint>();
_stagingBufferPool[size] = pool;
}
pool.Push(buffer);
}
public unsafe void Dispose()
{
// Swap chains are copied out and cleared under the lock, then disposed outside it. The second
// locked block re-checks _disposed because another thread may have completed disposal in between.
// Native objects are then released, with keyed mutexes before their textures, storage views before
// buffers, and the context before the device, which goes last.
p[] swapChains;
lock (_sync)
{
if (_disposed) return;
swapChains = _swapChains.Count > 0 ? new p[_swapChains.Count] : System.Array.Empty<p>();
if (swapChains.Length != 0)
{
_swapChains.Values.CopyTo(swapChains, 0);
_swapChains.Clear();
}
}
foreach (var swapChain in swapChains) swapChain.Dispose();
lock (_sync)
{
if (_disposed) return;
// This is set before anything is released, so ThrowIfDisposed rejects new calls and CancelReadback
// stops returning resources to pools.
_disposed = true;
_backBufferSwapChains.Clear();
if (_constantBufferRing != null)
{
for (int index = 0; index < _constantBufferRing.Length; index++)
{
if (_constantBufferRing[index] != null)
{
(*_constantBufferRing[index]).Release();
_constantBufferRing[index] = null;
}
}
_constantBufferRing = null;
}
if (_blitVertexShader != null) { (*_blitVertexShader).Release(); _blitVertexShader = null; }
if (_blitPixelShader != null) { (*_blitPixelShader).Release(); _blitPixelShader = null; }
if (_scaledBlitVertexShader != null) { (*_scaledBlitVertexShader).Release(); _scaledBlitVertexShader = null; }
if (_scaledBlitPixelShader != null) { (*_scaledBlitPixelShader).Release(); _scaledBlitPixelShader = null; }
if (_additiveBlitVertexShader != null) { (*_additiveBlitVertexShader).Release(); _additiveBlitVertexShader = null; }
if (_additiveBlitPixelShader != null) { (*_additiveBlitPixelShader).Release(); _additiveBlitPixelShader = null; }
if (_additiveBlendState != null) { (*_additiveBlendState).Release(); _additiveBlendState = null; }
if (_lerpBlitVertexShader != null) { (*_lerpBlitVertexShader).Release(); _lerpBlitVertexShader = null; }
if (_lerpBlitPixelShader != null) { (*_lerpBlitPixelShader).Release(); _lerpBlitPixelShader = null; }
if (_nv12VertexShader != null) { (*_nv12VertexShader).Release(); _nv12VertexShader = null; }
if (_nv12PixelShader != null) { (*_nv12PixelShader).Release(); _nv12PixelShader = null; }
if (_nv12ArrayVertexShader != null) { (*_nv12ArrayVertexShader).Release(); _nv12ArrayVertexShader = null; }
if (_nv12ArrayPixelShader != null) { (*_nv12ArrayPixelShader).Release(); _nv12ArrayPixelShader = null; }
if (_rasterizerState != null) { (*_rasterizerState).Release(); _rasterizerState = null; }
if (_infoQueue != null) { (*_infoQueue).Release(); _infoQueue = null; }
foreach (var mutex in _keyedMutexes.Values)
{
if (mutex.Mutex != System.IntPtr.Zero)
ae(mutex.Mutex);
}
_keyedMutexes.Clear();
foreach (var texture in _textures.Values)
{
ae(texture.Resource);
}
_textures.Clear();
foreach (var cached in _stagingTextureCache.Values)
{
ae(cached);
}
_stagingTextureCache.Clear();
foreach (var pool in _stagingTexturePool.Values)
{
while (pool.Count > 0) ae(pool.Pop());
}
_stagingTexturePool.Clear();
foreach (var pool in _stagingBufferPool.Values)
{
while (pool.Count > 0) ae(pool.Pop());
}
_stagingBufferPool.Clear();
// Pending readbacks still hold rented staging resources that are in no pool, so they are released
// here separately.
foreach (var readback in _pendingReadbacks.Values)
ae(readback.Staging);
_pendingReadbacks.Clear();
foreach (var storage in _storageBuffers.Values)
{
if (storage.Srv != System.IntPtr.Zero)
ae(storage.Srv);
if (storage.Uav != System.IntPtr.Zero)
ae(storage.Uav);
}
_storageBuffers.Clear();
foreach (var buffer in _buffers.Values)
ae(buffer);
_buffers.Clear();
foreach (var shader in _shaders.Values)
ae(shader.Shader);
_shaders.Clear();
foreach (var sampler in _samplers.Values)
ae(sampler);
_samplers.Clear();
foreach (var fence in _fences.Values)
ae(fence.Query);
_fences.Clear();
// Pipeline entries hold no native objects, so clearing the maps is enough; the built-in shaders
// and blend state were released above from their fields.
_pipelines.Clear();
_computePipelines.Clear();
// ClearState unbinds every pipeline object, and Flush submits pending work before the context
// reference is dropped.
if (_context != null)
{
(*_context).ClearState();
(*_context).Flush();
(*_context).Release();
_context = null;
}
if (_device != null)
{
(*_device).Release();
_device = null;
}
}
}
private ulong NextHandleId()
{
// The interlocked pre-increment starts from 0, so the first id is 1 and concurrent callers never
// receive the same id.
return (ulong)System.Threading.Interlocked.Increment(ref _nextHandleId);
}
private void ThrowIfDisposed()
{
if (_disposed)
throw new System.ObjectDisposedException(global::au.bh(56759));
}
/// <summary>
/// Maps API formats to DXGI formats. Unknown and any unlisted value give DXGI_FORMAT_UNKNOWN, which
/// the texture creators reject.
/// </summary>
internal static DXGI_FORMAT ToDxgiFormat(
TextureFormat format)
=> format switch
{
TextureFormat.Unknown =>
DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
TextureFormat.Rgba8Unorm =>
DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM,
TextureFormat.Rgba8UnormSrgb =>
DXGI_FORMAT.DXGI_FORMAT_R8G8B8A8_UNORM_SRGB,
TextureFormat.Bgra8Unorm =>
DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM,
TextureFormat.Bgra8UnormSrgb =>
DXGI_FORMAT.DXGI_FORMAT_B8G8R8A8_UNORM_SRGB,
TextureFormat.Rgba16Float =>
DXGI_FORMAT.DXGI_FORMAT_R16G16B16A16_FLOAT,
TextureFormat.Rgba32Float =>
DXGI_FORMAT.DXGI_FORMAT_R32G32B32A32_FLOAT,
TextureFormat.Depth24UnormStencil8 =>
DXGI_FORMAT.DXGI_FORMAT_D24_UNORM_S8_UINT,
TextureFormat.Depth32Float =>
DXGI_FORMAT.DXGI_FORMAT_D32_FLOAT,
TextureFormat.Nv12 =>
DXGI_FORMAT.DXGI_FORMAT_NV12,
_ => DXGI_FORMAT.DXGI_FORMAT_UNKNOWN,
};
/// <summary>
/// ORs in one bind flag per usage bit. For example, Sampled | Storage yields the shader-resource
/// flag plus the flag chosen for Storage, and no recognised bit yields 0.
/// </summary>
private static uint ToBindFlags(TextureUsage usage)
{
var flags = 0u;
if ((usage & TextureUsage.Sampled) != 0)
flags |= (uint)D3D11_BIND_FLAG.D3D11_BIND_SHADER_RESOURCE;
if ((usage & TextureUsage.RenderTarget) != 0)
flags |= (uint)global::av.bk(6);
if ((usage & TextureUsage.DepthStencil) != 0)
flags |= (uint)global::av.bk(48);
if ((usage & TextureUsage.Storage) != 0)
flags |= (uint)global::av.bk(49);
return flags;
}
/// <summary>
/// Mip filtering is linear whenever either min or mag is linear. Point/point gives
/// MIN_MAG_MIP_POINT, linear/point gives MIN_LINEAR_MAG_POINT_MIP_LINEAR, point/linear gives
/// MIN_POINT_MAG_MIP_LINEAR, and linear/linear gives MIN_MAG_MIP_LINEAR.
/// </summary>
private static D3D11_FILTER ToFilter(
FilterMode minFilter, FilterMode magFilter)
{
bool minLinear = minFilter == FilterMode.Linear;
bool magLinear = magFilter == FilterMode.Linear;
bool mipLinear = minLinear | magLinear;
if (!minLinear)
{
if (!magLinear)
return mipLinear
? D3D11_FILTER.D3D11_FILTER_MIN_MAG_POINT_MIP_LINEAR
: D3D11_FILTER.D3D11_FILTER_MIN_MAG_MIP_POINT;
return mipLinear
? D3D11_FILTER.D3D11_FILTER_MIN_POINT_MAG_MIP_LINEAR
: D3D11_FILTER.D3D11_FILTER_MIN_POINT_MAG_LINEAR_MIP_POINT;
}
if (!magLinear)
return mipLinear
? D3D11_FILTER.D3D11_FILTER_MIN_LINEAR_MAG_POINT_MIP_LINEAR
: D3D11_FILTER.D3D11_FILTER_MIN_LINEAR_MAG_MIP_POINT;
return mipLinear
? D3D11_FILTER.D3D11_FILTER_MIN_MAG_MIP_LINEAR
: D3D11_FILTER.D3D11_FILTER_MIN_MAG_LINEAR_MIP_POINT;
}
/// <summary>
/// Unlisted modes fall back to clamp.
/// </summary>
private static D3D11_TEXTURE_ADDRESS_MODE ToAddressMode(
AddressMode mode)
=> mode switch
{
AddressMode.ClampToEdge =>
D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_CLAMP,
AddressMode.Repeat =>
D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_WRAP,
AddressMode.MirroredRepeat =>
D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_MIRROR,
_ => D3D11_TEXTURE_ADDRESS_MODE.D3D11_TEXTURE_ADDRESS_CLAMP,
};
/// <summary>
/// Each explicit interface member forwards to the public method of the same name, passing
/// in-parameters through by reference.
/// </summary>
TextureHandle IRhi.CreateTexture2D(in TextureDesc a)
=> CreateTexture2D(in a);
TextureHandle[] IRhi.CreateRenderTargetTriplet(in TextureDesc a)
=> CreateRenderTargetTriplet(in a);
BufferHandle IRhi.CreateBuffer(in BufferDesc a)
=> CreateBuffer(in a);
PipelineHandle IRhi.CreatePipeline(in PipelineDesc a)
=> CreatePipeline(in a);
ComputePipelineHandle IRhi.CreateComputePipeline(in ComputePipelineDesc a)
=> CreateComputePipeline(in a);
SamplerHandle IRhi.CreateSampler(in SamplerDesc a)
=> CreateSampler(in a);
SwapChainHandle IRhi.CreateSwapChain(in SwapChainDesc a)
=> CreateSwapChain(in a);
ICommandEncoder IRhi.BeginRenderPass(in RenderPassDesc a)
=> BeginRenderPass(in a);
void IRhi.DestroySharedPreviewTexture(in SharedPreviewTexture a)
=> DestroySharedPreviewTexture(in a);
bool IRhi.TryBeginSharedWrite(in SharedPreviewTexture a, uint b)
=> TryBeginSharedWrite(in a, b);
void IRhi.EndSharedWrite(in SharedPreviewTexture a)
=> EndSharedWrite(in a);
bool IRhi.TryReclaimSharedSlot(in SharedPreviewTexture a, uint b)
=> TryReclaimSharedSlot(in a, b);
/// <summary>
/// Pairs a native shader pointer with its stage, which CreatePipeline and CreateComputePipeline
/// check before building an entry.
/// </summary>
internal readonly struct ShaderEntry
{
public readonly ShaderStage Stage;
public readonly nint Shader;
public ShaderEntry(ShaderStage stage, nint shader) { Stage = stage; Shader = shader; }
}
/// <summary>
/// Graphics entries fill the vertex and pixel pointers and leave ComputeShader zero, while compute
/// entries do the reverse with IsCompute set. BlendState is zero except for the additive blit
/// pipeline.
/// </summary>
internal readonly struct PipelineEntry
{
public readonly nint VertexShader;
public readonly nint PixelShader;
public readonly nint ComputeShader;
public readonly DXGI_FORMAT ColorFormat;
public readonly DXGI_FORMAT DepthFormat;
public readonly bool IsCompute;
public readonly nint BlendState;
public PipelineEntry(
nint vertexShader, nint pixelShader, nint computeShader,
DXGI_FORMAT colorFormat,
DXGI_FORMAT depthFormat,
bool isCompute, nint blendState = 0)
{
VertexShader = vertexShader; PixelShader = pixelShader; ComputeShader = computeShader; ColorFormat = colorFormat; DepthFormat = depthFormat; IsCompute = isCompute; BlendState = blendState;
}
}
/// <summary>
/// Format is the API format used to size readbacks, and DxgiFormat keys the staging pool. Every
/// texture created in this file passes true for OwnsResource.
/// </summary>
internal readonly struct TextureEntry
{
public readonly nint Resource;
public readonly int Width;
public readonly int Height;
public readonly DXGI_FORMAT DxgiFormat;
public readonly TextureUsage Usage;
public readonly bool OwnsResource;
public readonly TextureFormat Format;
public TextureEntry(
nint resource,
int width,
int height,
DXGI_FORMAT dxgiFormat,
TextureUsage usage,
bool ownsResource = true,
TextureFormat format = TextureFormat.Unknown
)
{
Resource = resource;
Width = width;
Height = height;
DxgiFormat = dxgiFormat;
Usage = usage;
OwnsResource = ownsResource;
Format = format;
}
}
/// <summary>
/// Counters that accumulate between reports in Present, locked per instance and reset after each
/// report interval.
/// </summary>
private sealed class PresentStats
{
public long Count;
public long TotalMs;
public long MaxMs;
public long LastReportTick;
public int ThreadId;
}
/// <summary>
/// A mutable struct: readers get a copy, so changes to Srv or Uav must be stored back into
/// _storageBuffers. SizeBytes holds the 4-byte-aligned size.
/// </summary>
internal struct StorageBufferEntry
{
public nint Buffer;
public nint Srv;
public nint Uav;
public int SizeBytes;
public StorageBufferUsage Usage;
}
/// <summary>
/// SharedHandle is recorded alongside the mutex; Destroy and Dispose release only Mutex.
/// </summary>
private struct KeyedMutexEntry
{
public nint Mutex;
public nint SharedHandle;
}
/// <summary>
/// Texture readbacks use Width, Height and Format to find their pool on cancel, and buffer
/// readbacks use BufferSize. ByteCount is the amount the caller asked for, which for buffers may be
/// smaller than BufferSize.
/// </summary>
private struct ReadbackEntry
{
public bool IsTexture;
public nint Staging;
public int Width;
public int Height;
public int BytesPerPixel;
public DXGI_FORMAT Format;
public int ByteCount;
public int BufferSize;
}
/// <summary>
/// LastSignaled only ever increases; SignalFence and WaitFence both check requested values against
/// it.
/// </summary>
internal struct FenceEntry
{
public nint Query;
public ulong LastSignaled;
}
}
