/*
 * Runs the service in-process through a subclass that exposes its protected start and stop calls.
 * Each test gets a freshly started instance, which is stopped on disposal. The tests cover
 * relaying from a source port to a viewer port, refused viewers and sources, replay of cached
 * chunks to a new viewer, and restarting after stop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WebVideoServer;
using Xunit;

class Host : VideoService
{
    public Host Begin()
    {
        OnStart(null);
        return this;
    }

    public void End()
    {
        OnStop();
    }
}

public class VideoServiceTests : IDisposable
{
    private Host m_Service = new Host().Begin();

    public void Dispose()
    {
        m_Service.End();
    }

    private static TcpClient Connect(int port, string send, string from = "127.0.0.1")
    {
        TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)) { ReceiveTimeout = 5000 };
        client.Connect("127.0.0.1", port);
        client.GetStream().Write(Encoding.ASCII.GetBytes(send), 0, send.Length);
        return client;
    }

    private static string Receive(TcpClient client, string until)
    {
        string text = "";
        // Reads byte by byte until the text ends with the marker or the stream ends; a marker that
        // never arrives, such as "-", returns everything sent before the server closed.
        for (int b; !text.EndsWith(until) && (b = client.GetStream().ReadByte()) >= 0; )
            text += (char)b;
        return text;
    }

    private static void AssertVideoRelayed(string chunk)
    {
        TcpClient viewer = Connect(9101, "GET / HTTP/1.1\r\n\r\n");
        Assert.Equal("HTTP/1.1 200 OK\r\nContent-Type: video/mp2t\r\n\r\n", Receive(viewer, "\n\r\n"));
        // Waiting for the header first means the viewer's queue already exists, because the server
        // creates it before writing the header.
        Connect(9100, chunk);
        Assert.Equal(chunk, Receive(viewer, chunk));
    }

    [Fact]
    public void VideoRelaysFromWhitelistedSourceToGetViewers()
    {
        AssertVideoRelayed("chunk");
        // An empty result means the server closed the socket without a reply, here for a non-GET
        // viewer and for a source from an address not on the whitelist.
        Assert.Equal("", Receive(Connect(9101, "HELLO\r\n\r\n"), "-"));
        Assert.Equal("", Receive(Connect(9100, "", "127.0.0.2"), "-"));
    }

    [Fact]
    public void AudioViewerGetsTheCachedChunkFirst()
    {
        TcpClient source = Connect(9200, "cached");
        // Shutting down the send side makes the server's read return 0, so it closes the source;
        // waiting for that close means the chunk has already been cached.
        source.Client.Shutdown(SocketShutdown.Send);
        Receive(source, "-");
        Assert.EndsWith("audio/mpeg\r\n\r\ncached", Receive(Connect(9201, "GET / HTTP/1.1\r\n\r\n"), "cached"));
    }

    [Fact]
    public void StopClosesThePortsAndStartRelaysAgain()
    {
        m_Service.End();
        // After stop the viewer port refuses connections.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9101));
        m_Service.Begin();
        AssertVideoRelayed("again");
    }
}
