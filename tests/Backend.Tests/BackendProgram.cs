/*
 * Runs the built ConsoleApplication1.dll under dotnet as a child process, working in a new
 * temporary folder that holds a copy of Config.ini. Tests drive it by writing lines to its
 * standard input, while its output lines are gathered on another thread into one buffer read under
 * a lock. ChatClient opens a WebSocket to the port named in Config.ini's Server section, retrying
 * while the program starts. It queues each whole message it receives so a test can take them one
 * at a time, with timeouts. Disposing a BackendProgram kills the process if it is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    // The built program, run as a user runs it: a process in a temporary folder holding a copy of the project's Config.ini.
    public sealed class BackendProgram : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        public readonly string Folder = Directory.CreateTempSubdirectory("backend").FullName;
        /// <summary>
        /// Static so that ChatClient can read it without an instance; it comes from the same
        /// Config.ini that is copied into Folder, so the program and the clients agree on the port.
        /// </summary>
        public static readonly string Port = new Helper.IniFile(Path.Combine(AppContext.BaseDirectory, "Config.ini")).IniReadValue("Server", "port");

        public BackendProgram()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Config.ini"), Path.Combine(Folder, "Config.ini"));
            // Input is written as UTF-8 without a byte order mark, so the first command typed does
            // not begin with one.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "ConsoleApplication1.dll") + "\"")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false)
            };
            process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is missed; it runs on
            // another thread, hence the lock shared with TypeUntil.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public void Type(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        // What the program printed after the command, typed again each second until that holds the expected text.
        public string TypeUntil(string command, string expected)
        {
            // Checks every 100 ms for about 10 s in all, retyping the command at steps 0, 10, ...
            // 90, so up to ten times. Before each typing, from moves to the buffer's end, so only
            // output after the latest typing counts. For example, text that appears 2.35 s in is
            // found at step 23, in output after the third typing.
            int from = 0;
            for (int i = 0; i < 100; i++)
            {
                if (i % 10 == 0)
                {
                    lock (output) from = output.Length;
                    Type(command);
                }
                Thread.Sleep(100);
                lock (output)
                    if (output.ToString(from, output.Length - from).Contains(expected))
                        return output.ToString(from, output.Length - from);
            }
            lock (output) Assert.Fail("no '" + expected + "' after '" + command + "' in: " + output);
            return null;
        }

        public bool Exit()
        {
            Type("exit");
            // Waits up to 10 s and gives false if the program is still running then; Dispose will
            // kill it.
            return process.WaitForExit(10000);
        }

        // Ends the console's input; the program's exit code.
        public int CloseConsole()
        {
            // Closing standard input gives the program end of input, and the test then needs it to
            // end within 10 s.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(10000), "the program did not end when its input did");
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kill is skipped once the program has ended. The wait after it makes sure the process
            // is gone before its handle is released.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    public sealed class ChatClient : IDisposable
    {
        private ClientWebSocket socket = new ClientWebSocket();
        private readonly BlockingCollection<object> received = new BlockingCollection<object>();

        // Connects to the program, trying again while it starts.
        public ChatClient()
        {
            // Up to 100 failed attempts are retried 100 ms apart, about 10 s in all; the next
            // failure leaves the constructor as a WebSocketException.
            for (int i = 0; ; i++)
            {
                try
                {
                    socket.ConnectAsync(new Uri("ws://127.0.0.1:" + BackendProgram.Port + "/"), CancellationToken.None).GetAwaiter().GetResult();
                    break;
                }
                catch (WebSocketException) when (i < 100)
                {
                    // A ClientWebSocket cannot connect again after a failed attempt, so each retry
                    // uses a new one.
                    socket.Dispose();
                    Thread.Sleep(100);
                    socket = new ClientWebSocket();
                }
            }
            // The receive loop starts only once connected and is the sole reader of the socket.
            Task.Run(ReceiveAll);
        }

        private async Task ReceiveAll()
        {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                // Text messages are queued as strings and binary ones as byte arrays; the buffer
                // is then emptied for the next message.
                received.Add(result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : message.ToArray());
                message.SetLength(0);
            }
        }

        public void Send(string text)
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Send(byte[] data)
        {
            socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Register(string usersId)
        {
            Send("{\"MsgType\":\"Register\",\"usersId\":\"" + usersId + "\"}");
        }

        // The next message the program sent, text or bytes.
        public object Next()
        {
            // Waits up to 10 s and fails the test if nothing has come.
            Assert.True(received.TryTake(out object message, 10000), "nothing received");
            return message;
        }

        public string NextText()
        {
            return Assert.IsType<string>(Next());
        }

        public bool NothingMore()
        {
            // True when nothing arrives within 500 ms; a message that does arrive is taken off the
            // queue.
            return !received.TryTake(out _, 500);
        }

        public void Close()
        {
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            try
            {
                // The close handshake is sent only on an open socket; errors are ignored because
                // the program may already have ended.
                if (socket.State == WebSocketState.Open)
                    Close();
            }
            catch (Exception)
            {
                // the program has ended
            }
            socket.Dispose();
        }
    }
}
