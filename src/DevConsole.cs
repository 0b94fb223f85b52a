using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace NebulaLamb
{
    // The game has no visible console, so the plugin listens on a loopback socket. Deliberately
    // bound to localhost only: a game instance is a local thing, never something to give the
    // network, and a plain UTF-8 text stream is easy for any tool to speak.
    //
    // Commands are not run on the socket thread - almost everything worth asking (scene state, what
    // is on screen, player data) is only answerable on Unity's main thread.
    public class DevConsole : MonoBehaviour
    {
        private TcpListener listener;
        private Thread acceptThread;
        private volatile bool running;

        private void Start()
        {
            var port = Plugin.Settings.DevConsolePort;
            try
            {
                // Binding to Loopback refuses connections from other machines. If the port is
                // taken, the console stays off and the game carries on.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                running = true;
                // Background threads never keep the game process alive at exit.
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "NebulaLamb.DevConsole" };
                acceptThread.Start();
                Plugin.Log.LogInfo($"Debug console listening on 127.0.0.1:{port}");
            }
            catch (Exception error)
            {
                Plugin.Log.LogError($"Debug console failed to start on port {port}: {error.Message}");
            }
        }

        private void OnDestroy()
        {
            running = false;
            // Stopping the listener makes the blocked AcceptTcpClient throw, which is what ends
            // the accept loop.
            try { listener?.Stop(); } catch (Exception) { }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                // Each client gets its own thread, so one slow or idle connection never blocks new
                // ones.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // One connection can issue many commands. A line is a command and everything up to a line
        // holding only the end-of-transmission character is its output, so the tools side needs no
        // knowledge of how long any answer will be.
        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                while ((line = ReadLine(reader)) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    // A web page can make the browser connect here too, but its request starts with
                    // an HTTP request line, which no command looks like: such a connection is
                    // dropped before any of its lines run.
                    if (Regex.IsMatch(line, @"^[A-Z]+ \S+ HTTP/\d"))
                    {
                        break;
                    }
                    var output = RunOnMainThread(line);
                    try
                    {
                        writer.Write(output);
                        // The end marker must sit on a line of its own, so the output is closed
                        // with a newline first.
                        if (!output.EndsWith("\n"))
                        {
                            writer.Write("\n");
                        }
                        writer.Write("\u0004\n");
                    }
                    catch (IOException)
                    {
                        // The client left while its command ran, so nobody is there to answer.
                        return;
                    }
                }
            }
        }

        private static string ReadLine(StreamReader reader)
        {
            try
            {
                return reader.ReadLine();
            }
            catch (Exception)
            {
                // A read failure is treated as the client disconnecting, which ends this
                // connection.
                return null;
            }
        }

        private static string RunOnMainThread(string line)
        {
            string output = null;
            using (var done = new ManualResetEvent(false))
            {
                MainThread.Post(() =>
                {
                    try
                    {
                        output = Commands.Execute(line);
                    }
                    catch (Exception error)
                    {
                        output = "error: " + Unwrap(error);
                    }
                    finally
                    {
                        // After a timeout the console thread has given up and disposed the event.
                        try { done.Set(); } catch (ObjectDisposedException) { }
                    }
                });
                // After a timeout the posted command may still run later. Its result is then
                // discarded.
                if (!done.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    return "error: main thread did not answer within 30 seconds";
                }
            }
            return output ?? "";
        }

        public static string Unwrap(Exception error)
        {
            // Nested reflective calls can wrap an exception several times, so every layer is
            // peeled off before reporting.
            while (error is System.Reflection.TargetInvocationException && error.InnerException != null)
            {
                error = error.InnerException;
            }
            return error.GetType().Name + ": " + error.Message + "\n" + error.StackTrace;
        }
    }
}
