/*
 * Relays bytes from source connections on one port to every viewer on another port, as an unending
 * HTTP response. Each accepted socket gets its own background thread. Source threads turn each
 * read into a chunk, add it to a bounded cache and offer it to every viewer's blocking queue,
 * while viewer threads drain their queue to the socket. One lock on the connection dictionary
 * guards both the dictionary and the cache, and Stop completes the queues so viewer threads
 * finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ChunkQueue = System.Collections.Concurrent.BlockingCollection<byte[]>;

namespace SharpBroadcast
{
    /// <summary>
    /// A new T is created for each viewer only to read the content type for the response header.
    /// </summary>
    public class MediaServer<T> : IMediaServer where T : IMediaHandler, new()
    {
        private TextWriter m_Logger;
        private IClientValidator m_Validator;
        private List<TcpListener> m_Listeners = new List<TcpListener>();
        // A viewer's chunks to write; none for a source.
        private Dictionary<TcpClient, ChunkQueue> m_Connections = new Dictionary<TcpClient, ChunkQueue>();
        /// <summary>
        /// Holds the newest chunks, at most CacheQueueSize of them, so that a new viewer starts
        /// with recent data.
        /// </summary>
        private Queue<byte[]> m_Cache = new Queue<byte[]>();

        public int InputPort { get; private set; }
        public int OutputPort { get; private set; }
        public int OutputBufferSize { get; set; }
        public int OutputQueueSize { get; set; }
        public int CacheQueueSize { get; set; }

        public MediaServer(TextWriter logger)
        {
            m_Logger = logger;
        }

        public void SetClientValidator(IClientValidator validator)
        {
            m_Validator = validator;
        }

        public void Start(int inputPort, int outputPort, List<string> inputWhitelist)
        {
            InputPort = inputPort;
            OutputPort = outputPort;
            try
            {
                // If the output port fails after the input listener has started, Stop in the catch
                // closes that listener, so IsWorking then reports false.
                Listen(inputPort, source => ReadSource(source, inputWhitelist));
                Listen(outputPort, ServeViewer);
            }
            catch (SocketException ex)
            {
                m_Logger.WriteLine("Port " + inputPort + " or " + outputPort + ": " + ex.Message);
                Stop();
            }
        }

        public bool IsWorking()
        {
            return m_Listeners.Count > 0;
        }

        public void Stop()
        {
            m_Listeners.ForEach(listener => listener.Stop());
            m_Listeners.Clear();
            lock (m_Connections)
            {
                foreach (TcpClient client in m_Connections.Keys) client.Close();
                // Completing a queue ends the consuming loop in its viewer thread; sources and
                // unvalidated viewers have null queues, so those entries are skipped.
                foreach (ChunkQueue queue in m_Connections.Values) queue?.CompleteAdding();
                m_Cache.Clear();
            }
        }

        private void Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            m_Listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        // Every connection is registered before its thread starts, so Stop can
                        // close it even before it is known to be a source or a viewer.
                        lock (m_Connections) m_Connections.Add(client, null);
                        new Thread(() => Serve(client, serve)) { IsBackground = true }.Start();
                    }
                }
                catch
                {
                    // Stop closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client, Action<TcpClient> serve)
        {
            try
            {
                serve(client);
            }
            catch (Exception ex)
            {
                // Errors caused by Stop closing sockets are not logged, because Stop clears the
                // listeners before closing the clients.
                if (IsWorking()) m_Logger.WriteLine("Connection ended: " + ex.Message);
            }
            lock (m_Connections) m_Connections.Remove(client);
            client.Close();
        }

        private void ReadSource(TcpClient source, List<string> whitelist)
        {
            if (whitelist.Count > 0 && !whitelist.Contains(((IPEndPoint)source.Client.RemoteEndPoint).Address.ToString()))
                return;
            // Each read is copied into a chunk of exactly its length because the buffer is reused;
            // e.g. a 5-byte read into a 4096-byte buffer gives a 5-byte chunk.
            byte[] buffer = new byte[OutputBufferSize];
            int count;
            while ((count = source.GetStream().Read(buffer, 0, buffer.Length)) > 0)
            {
                byte[] chunk = new byte[count];
                Array.Copy(buffer, chunk, count);
                lock (m_Connections)
                {
                    m_Cache.Enqueue(chunk);
                    while (m_Cache.Count > CacheQueueSize) m_Cache.Dequeue();
                    // TryAdd does not wait, so a viewer whose queue is full misses this chunk
                    // rather than stalling the source and the other viewers.
                    foreach (ChunkQueue queue in m_Connections.Values) queue?.TryAdd(chunk);
                }
            }
        }

        private void ServeViewer(TcpClient viewer)
        {
            StreamReader reader = new StreamReader(viewer.GetStream());
            string request = reader.ReadLine();
            // Reads the remaining header lines through the blank line that ends them; only the
            // request line is validated.
            for (string line = request; !string.IsNullOrEmpty(line); line = reader.ReadLine()) { }
            if (!m_Validator.Validate(request))
                return;
            ChunkQueue queue;
            lock (m_Connections)
                m_Connections[viewer] = queue = new ChunkQueue(new ConcurrentQueue<byte[]>(m_Cache), m_Cache.Count + OutputQueueSize);
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + new T().ContentType + "\r\n\r\n");
            viewer.GetStream().Write(header, 0, header.Length);
            // Blocks until a chunk arrives, and ends only when Stop completes the queue or a write
            // fails.
            foreach (byte[] chunk in queue.GetConsumingEnumerable())
                viewer.GetStream().Write(chunk, 0, chunk.Length);
        }
    }
}
