/*
 * Keeps a TCP link to the simulation server on a background thread and reconnects until disposed.
 * Start launches Run, which connects, bumps the session counter, sends a greeting and a geometry
 * query, then queues each non-empty received line. The main thread drains that queue through
 * TryDequeue. Send may be called from either thread; it and the worker share the stream field
 * under writeLock, so a message sent while disconnected is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace TrainArchitect
{
    /// <summary>
    /// Background TCP connection to ta-sim. The engine is navigable without a
    /// server: responses only refine it. Reads on a worker thread, queues lines
    /// for the main thread, reconnects with back-off.
    /// </summary>
    public class SimClient : IDisposable
    {
        private readonly string host;
        private readonly int port;

        private Thread thread;
        private volatile bool stop;
        private volatile bool connected;
        private TcpClient client;
        private NetworkStream stream;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private readonly object writeLock = new object();
        /// <summary>
        /// Incremented on each successful connect, so a changed value tells a reader that a new
        /// connection was made.
        /// </summary>
        private volatile int session;

        public SimClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public bool Connected => connected;
        public int Session => session;

        public void Start()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "ta-sim client" };
            thread.Start();
        }

        /// <summary>
        /// Non-blocking; returns false when no line is waiting.
        /// </summary>
        public bool TryDequeue(out string line) => lines.TryDequeue(out line);

        public void Send(string line)
        {
            lock (writeLock)
            {
                // Null between connections; the message is dropped, not buffered.
                if (stream == null) return;
                try
                {
                    byte[] b = Encoding.UTF8.GetBytes(line);
                    stream.Write(b, 0, b.Length);
                }
                catch (Exception e) { Debug.LogWarning("ta-sim send failed: " + e.Message); }
            }
        }

        private void Run()
        {
            while (!stop)
            {
                try
                {
                    client = new TcpClient { NoDelay = true };
                    client.Connect(host, port);
                    lock (writeLock) { stream = client.GetStream(); }
                    connected = true;
                    session++;
                    // Greeting and geometry query go out on every connect, reconnects included.
                    Send(ClientMessages.Hello());
                    Send(ClientMessages.Query("geometry"));
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    string line;
                    // ReadLine returns null when the server closes and throws on a read error;
                    // either way control falls to the cleanup below. stop is only checked between
                    // lines.
                    while (!stop && (line = reader.ReadLine()) != null)
                        if (line.Length > 0) lines.Enqueue(line);
                }
                catch (Exception) { /* unreachable, reconnect below */ }

                connected = false;
                // Cleared under the lock so concurrent Send calls stop writing to this stream.
                lock (writeLock) { stream = null; }
                if (client != null) { client.Close(); client = null; }
                // Sleeps in 100 ms slices so a stop request ends the wait within about 100 ms
                // instead of the full 2 s.
                for (int i = 0; i < 20 && !stop; i++) Thread.Sleep(100); // ~2 s before retry
            }
        }

        public void Dispose()
        {
            stop = true;
            // Closing the socket makes a pending blocking read end, so the worker loop can reach
            // its stop check.
            client?.Close();
        }
    }
}
