/*
 * Checks that a GL context can draw at all by filling a viewport of w by h with solid red.
 * DebugSanityDraw loads Silk.NET bindings through Avalonia's loader, resets state that could hide
 * the fill, and clears to black. It then compiles and links a pass-through shader pair, draws one
 * quad, and deletes every object it created.
 */
using System;
using Silk.NET.OpenGL;

namespace RALBENOR.Avalonia.Utils.OpenGL;

internal static class GlSanity
{
    const string VS = @"#version 330 core
layout(location=0) in vec2 aPos;
void main(){ gl_Position = vec4(aPos,0.0,1.0); }";
    const string FS_RED = @"#version 330 core
out vec4 FragColor;
void main(){ FragColor = vec4(1.0,0.0,0.0,1.0); }";

    public static unsafe void DebugSanityDraw(global::Avalonia.OpenGL.GlInterface gl, int w, int h)
    {
        // Bindings come from the caller's context loader, so that context must be current on this
        // thread.
        var g = GL.GetApi(gl.GetProcAddress);
        // Culling, depth and scissor state left by a caller could discard or clip the quad.
        g.Disable(EnableCap.CullFace);
        g.Disable(EnableCap.DepthTest);
        g.Disable(EnableCap.ScissorTest);
        g.PolygonMode(GLEnum.FrontAndBack, PolygonMode.Fill);
        g.Viewport(0, 0, (uint)w, (uint)h);
        g.ClearColor(0, 0, 0, 1);
        g.Clear(ClearBufferMask.ColorBufferBit);

        uint vs = g.CreateShader(ShaderType.VertexShader);
        g.ShaderSource(vs, VS); g.CompileShader(vs);
        g.GetShader(vs, ShaderParameterName.CompileStatus, out int ok);
        if (ok == 0) throw new Exception("VS:" + g.GetShaderInfoLog(vs));

        uint fs = g.CreateShader(ShaderType.FragmentShader);
        g.ShaderSource(fs, FS_RED); g.CompileShader(fs);
        g.GetShader(fs, ShaderParameterName.CompileStatus, out ok);
        if (ok == 0) throw new Exception("FS:" + g.GetShaderInfoLog(fs));

        uint prog = g.CreateProgram(); g.AttachShader(prog, vs); g.AttachShader(prog, fs); g.LinkProgram(prog);
        g.GetProgram(prog, ProgramPropertyARB.LinkStatus, out ok);
        if (ok == 0) throw new Exception("LINK:" + g.GetProgramInfoLog(prog));

        // Corners (-1,-1), (1,-1), (1,1), (-1,1) in clip space; as a four-vertex fan they make two
        // triangles covering the viewport.
        float[] verts = { -1f, -1f, 1f, -1f, 1f, 1f, -1f, 1f };
        uint vao = g.GenVertexArray(), vbo = g.GenBuffer();
        g.BindVertexArray(vao);
        g.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        fixed (float* p = verts) g.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(verts.Length * 4), p, BufferUsageARB.StaticDraw);
        g.EnableVertexAttribArray(0);
        // Stride 8 bytes is two floats per vertex, feeding aPos at location 0.
        g.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * 4, (void*)0);

        g.UseProgram(prog);
        g.DrawArrays(PrimitiveType.TriangleFan, 0, 4);

        g.BindVertexArray(0); g.UseProgram(0);
        g.DeleteBuffer(vbo); g.DeleteVertexArray(vao); g.DeleteProgram(prog); g.DeleteShader(vs); g.DeleteShader(fs);
        // Reads and discards one pending error flag so it does not surface in the caller's later
        // checks.
        _ = g.GetError();
    }
}
