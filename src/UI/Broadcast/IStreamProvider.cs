namespace JalriTor.UI.Broadcast
{
    /// <summary>
    /// Pushes the program output to an RTMP address.
    /// </summary>
    public interface IStreamProvider
    {
        bool IsStreaming { get; }
        bool StartStream(string rtmpUrl);
        void StopStream();
        string GetDebugName();
    }
}
