/*
 * Declares the contract of a media relay server, a hook that accepts or refuses viewer requests,
 * and handlers that supply the HTTP content type for MPEG transport stream or MP3.
 */
using System.Collections.Generic;

namespace SharpBroadcast
{
    public interface IMediaServer
    {
        int InputPort { get; }
        int OutputPort { get; }
        int OutputBufferSize { get; set; }
        int OutputQueueSize { get; set; }
        int CacheQueueSize { get; set; }
        void SetClientValidator(IClientValidator validator);
        void Start(int inputPort, int outputPort, List<string> inputWhitelist);
        bool IsWorking();
        void Stop();
    }

    public interface IClientValidator
    {
        /// <summary>
        /// Receives the viewer's HTTP request line, which is null if the connection closed before
        /// sending any line.
        /// </summary>
        bool Validate(string request);
    }

    public interface IMediaHandler
    {
        string ContentType { get; }
    }

    public class MpegHandler : IMediaHandler
    {
        public string ContentType => "video/mp2t";
    }

    public class Mp3Handler : IMediaHandler
    {
        public string ContentType => "audio/mpeg";
    }
}
