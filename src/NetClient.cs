/*
 * Connects to the relay over TCP and moves byte frames between the game thread and two background
 * threads. Start queues the hello frame and launches a thread that connects, starts a writer
 * thread draining the outbound queue, then reads length-prefixed frames into Inbound for the game
 * thread to poll. Connected, Finished and Error are volatile flags the game thread reads, and one
 * shared cancellation source stops both loops whichever side fails first or when Dispose runs.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

namespace NebulaLamb
{
    /// <summary>
    /// Owns the connection to the relay. Two background threads do the socket
    /// work and the game thread never waits on the network.
    /// </summary>
    public class NetClient : IDisposable
    {
        TcpClient tcp;
        NetworkStream stream;
        /// <summary>
        /// Bounded to 16384 frames; Send uses TryAdd with no wait, so when the queue is full the
        /// frame is not queued and the game thread does not block.
        /// </summary>
        readonly BlockingCollection<byte[]> outbound = new BlockingCollection<byte[]>(
            new ConcurrentQueue<byte[]>(), 16384);
        readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public readonly ConcurrentQueue<byte[]> Inbound = new ConcurrentQueue<byte[]>();
        public volatile bool Connected;
        public volatile bool Finished;
        public volatile string Error;
        long bytesIn;
        long bytesOut;
        public long BytesIn { get { return Interlocked.Read(ref bytesIn); } }
        public long BytesOut { get { return Interlocked.Read(ref bytesOut); } }

        public void Start(string host, int port, byte[] hello)
        {
            // Queued before the thread starts, so the hello is the first frame written once the
            // connection is up.
            outbound.Add(hello);
            new Thread(() => Run(host, port)) { IsBackground = true, Name = "NebulaLamb.Net" }.Start();
        }

        public void Send(byte[] frame)
        {
            if (!Finished && !outbound.IsAddingCompleted)
                outbound.TryAdd(frame);
        }

        void Run(string host, int port)
        {
            try
            {
                tcp = new TcpClient { NoDelay = true, ReceiveBufferSize = 1 << 18, SendBufferSize = 1 << 18 };
                var started = tcp.BeginConnect(host, port, null, null);
                // Gives up after eight seconds; the timeout message reaches Error through the
                // catch below.
                if (!started.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                    throw new TimeoutException("could not reach " + host + ":" + port);
                tcp.EndConnect(started);
                stream = tcp.GetStream();
                Connected = true;

                new Thread(WriteLoop) { IsBackground = true, Name = "NebulaLamb.NetWrite" }.Start();
                ReadLoop();
            }
            catch (Exception ex)
            {
                // A failure after Dispose or after the writer has cancelled is not recorded, so
                // Error keeps the first cause.
                if (!stopping.IsCancellationRequested) Error = ex.Message;
            }
            finally
            {
                Connected = false;
                Finished = true;
                // Cancelling here ends the writer's consuming loop, so neither thread outlives the
                // connection.
                stopping.Cancel();
                try { if (tcp != null) tcp.Close(); } catch (Exception) { }
            }
        }

        void ReadLoop()
        {
            var sizeBytes = new byte[4];
            while (!stopping.IsCancellationRequested)
            {
                ReadExact(sizeBytes, 4);
                int size = BitConverter.ToInt32(sizeBytes, 0);
                // The length is checked before allocating, so a bad prefix cannot request an
                // oversized buffer.
                if (size <= 0 || size > Wire.MaxFrame) throw new InvalidOperationException("relay sent a bad frame length " + size);
                var body = new byte[size];
                ReadExact(body, size);
                // Counts the four-byte length prefix as well as the body.
                Interlocked.Add(ref bytesIn, size + 4);
                Inbound.Enqueue(body);
            }
        }

        void ReadExact(byte[] target, int count)
        {
            int got = 0;
            while (got < count)
            {
                // Read may return fewer bytes than asked, so the loop continues until count bytes
                // are in; zero means the relay closed the connection.
                int read = stream.Read(target, got, count - got);
                if (read <= 0) throw new InvalidOperationException("the relay closed the connection");
                got += read;
            }
        }

        void WriteLoop()
        {
            try
            {
                foreach (var frame in outbound.GetConsumingEnumerable(stopping.Token))
                {
                    stream.Write(frame, 0, frame.Length);
                    Interlocked.Add(ref bytesOut, frame.Length);
                }
            }
            catch (Exception ex)
            {
                if (!stopping.IsCancellationRequested)
                {
                    Error = ex.Message;
                    stopping.Cancel();
                    // Closing the socket makes the reader's blocked Read fail, which ends Run and
                    // sets Finished.
                    try { if (tcp != null) tcp.Close(); } catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            // Cancelling first means the errors caused by the close in both loops are not recorded
            // in Error.
            stopping.Cancel();
            outbound.CompleteAdding();
            try { if (tcp != null) tcp.Close(); } catch (Exception) { }
        }
    }
}
