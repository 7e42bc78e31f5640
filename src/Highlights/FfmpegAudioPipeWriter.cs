/*
 * Serves raw 32-bit float audio over a single-client, write-only named pipe (a Unix domain socket
 * off Windows) that FFmpeg opens by path as an extra input. Start creates the server and begins an
 * asynchronous wait for the reader. Once the client connects, Tick or the first WriteSamples wraps
 * the stream in a BinaryWriter, and each later sample block is copied byte for byte into it. Stop
 * tears everything down and clears the fields, so Start can be called again afterward.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using UnityEngine;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Named-pipe server (a Unix domain socket off Windows) that feeds raw interleaved float
    /// samples to FFmpeg as its second input.
    /// </summary>
    public class FfmpegAudioPipeWriter : IDisposable
    {
        private readonly string _pipeName;
        private NamedPipeServerStream _pipeStream;
        private BinaryWriter _writer;
        private Task _waitForConnectionTask;
        private bool _isStopping;

        public string PipeName => _pipeName;
        /// <summary>
        /// Off Windows, .NET backs the pipe with a socket file named CoreFxPipe_ plus the pipe name
        /// in the temp directory. The unix: prefix hands FFmpeg that socket as a URL.
        /// </summary>
        public string PipePath => OperatingSystem.IsWindows() ? @"\\.\pipe\" + _pipeName : "unix:" + Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipeName);
        public bool IsRunning => _pipeStream != null && !_isStopping;
        public bool IsConnected => _pipeStream != null && _pipeStream.IsConnected;

        public FfmpegAudioPipeWriter(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            if (_pipeStream != null)
            {
                return;
            }

            _isStopping = false;

            // One instance and the outbound direction mean only one reader can attach, and it can
            // only read.
            _pipeStream = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            _waitForConnectionTask = _pipeStream.WaitForConnectionAsync();
        }

        public void Tick()
        {
            if (_isStopping || _pipeStream == null)
            {
                return;
            }

            // The writer is created once, and only after a client has connected.
            if (_pipeStream.IsConnected && _writer == null)
            {
                _writer = new BinaryWriter(_pipeStream);
            }
        }

        public void WriteSamples(float[] data, int channels)
        {
            if (_isStopping || _pipeStream == null || data == null || data.Length == 0)
            {
                return;
            }

            if (!_pipeStream.IsConnected)
            {
                return;
            }

            try
            {
                if (_writer == null)
                {
                    _writer = new BinaryWriter(_pipeStream);
                }

                // Floats are copied in the machine's native byte order; for example, 1,024
                // interleaved samples become 4,096 bytes.
                int byteCount = data.Length * sizeof(float);
                byte[] bytes = new byte[byteCount];
                Buffer.BlockCopy(data, 0, bytes, 0, byteCount);
                _writer.Write(bytes);
            }
            catch (Exception ex)
            {
                // Write failures are logged and swallowed, so the caller keeps running and each
                // later failing write logs again.
                Debug.LogWarning($"[Highlights] Audio pipe write failed: {ex.Message}");
            }
        }

        public void Stop()
        {
            // This is set first so Tick and WriteSamples stop touching the stream during teardown.
            // Each teardown step swallows its own exception, so the fields below are always
            // cleared.
            _isStopping = true;

            try { _writer?.Flush(); } catch { }
            try { _writer?.Dispose(); } catch { }
            try { _pipeStream?.Dispose(); } catch { }

            _writer = null;
            _pipeStream = null;
            _waitForConnectionTask = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
