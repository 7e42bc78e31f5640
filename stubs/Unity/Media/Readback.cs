// Engine stand-in for UnityEngine.Rendering.AsyncGPUReadback and Unity.Collections.NativeArray:
// a readback returns the texture's pixels (RGBA32, rows bottom-up) to the callback.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_Array;

        internal NativeArray(T[] array) { m_Array = array; }

        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;

        public void CopyTo(T[] array) => Array.Copy(m_Array, array, Length);
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data) { m_Data = data; }

        public bool hasError => m_Data == null;

        public NativeArray<T> GetData<T>() where T : struct
        {
            if (m_Data == null) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(m_Data as T[] ?? MemoryMarshal.Cast<byte, T>(m_Data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        // The data lives only while the callback runs, as in the engine; its buffer then serves the next request.
        private static readonly Stack<byte[]> s_Buffers = new Stack<byte[]>();

        // The pixels are taken now, as the GPU would at this point of the frame; the callback runs on the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = null;
            if (src != null && mipIndex == 0 && dstFormat == TextureFormat.RGBA32 && !(src is RenderTexture rt && !rt.IsCreated()))
            {
                Span<byte> pixels = MemoryMarshal.AsBytes(src.Pixels.AsSpan());
                // A buffer of another size is dropped, so the stack holds no more than the requests in flight.
                lock (s_Buffers)
                    data = s_Buffers.Count > 0 ? s_Buffers.Pop() : null;
                if (data == null || data.Length != pixels.Length) data = new byte[pixels.Length];
                pixels.CopyTo(data);
            }
            var request = new AsyncGPUReadbackRequest(data);
            if (callback != null)
                Engine.RunNextFrame(() =>
                {
                    callback(request);
                    if (data != null) lock (s_Buffers) s_Buffers.Push(data);
                });
            return request;
        }
    }
}
