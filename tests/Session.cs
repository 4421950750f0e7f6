using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanreLor.Mail.Smtp.Tests
{
    /// <summary>
    /// Test host: a StickyMailEngine on a loopback listener, Connect() on its own thread, a TcpClient as the peer,
    /// and every event recorded.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly StickyMailEngine Engine;
        public readonly List<String> Events = new List<String>();
        public readonly List<MessageEventArgs> Messages = new List<MessageEventArgs>();
        public Exception Escaped;
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread _Thread;
        private readonly TcpClient _Client = new TcpClient();
        private readonly StreamReader _Reader;

        public Session(String bannerText = null, EventHandler<MessageEventArgs> onMessage = null)
        {
            this._Listener.Start();
            this.Engine = bannerText == null ? new StickyMailEngine(this._Listener) : new StickyMailEngine(this._Listener, bannerText);
            this.Engine.Connected += (sender, e) => this.Log("connected " + e.RemoteIP);
            this.Engine.Disconnected += (sender, e) => this.Log("disconnected " + e.RemoteIP);
            this.Engine.DataRecieved += (sender, e) => this.Log("C: " + e.Text);
            this.Engine.DataTransmitted += (sender, e) => this.Log("S: " + e.Text);
            this.Engine.InternalProblem += (sender, e) => this.Log("problem " + e.Text);
            this.Engine.MessageReceived += (sender, e) => { lock (this.Events) this.Messages.Add(e); };
            this.Engine.MessageReceived += onMessage;
            this._Thread = new Thread(() => { try { this.Engine.Connect(); } catch (Exception e) { this.Escaped = e; } });
            this._Thread.Start();
            this._Client.Connect((IPEndPoint)this._Listener.LocalEndpoint);
            this._Client.ReceiveTimeout = 20000;
            this._Reader = new StreamReader(this._Client.GetStream(), Encoding.UTF8);
            this.Greeting = this.Reply();
        }

        public String Greeting { get; }

        private void Log(String text)
        {
            lock (this.Events) this.Events.Add(text);
        }

        /// <summary>Writes raw text to the engine.</summary>
        public void Write(String text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            this._Client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads one reply, all lines of a multi-line one joined by "\n"; null once the engine has closed.</summary>
        public String Reply()
        {
            String line = this._Reader.ReadLine(), reply = line;
            while (line != null && line.Length > 3 && line[3] == '-')
            {
                line = this._Reader.ReadLine();
                reply += "\n" + line;
            }
            return reply;
        }

        public String Send(String line)
        {
            this.Write(line + "\r\n");
            return this.Reply();
        }

        /// <summary>Identifies the client and opens a message from a@x.test to b@x.test, up to the 354 reply.</summary>
        public void StartMessage()
        {
            foreach (String line in new[] { "HELO client.test", "MAIL FROM:<a@x.test>", "RCPT TO:<b@x.test>", "DATA" })
            {
                this.Send(line);
            }
        }

        /// <summary>Waits for Connect() to return.</summary>
        public bool Ended()
        {
            return this._Thread.Join(20000);
        }

        /// <summary>Ends the client's side of the connection without QUIT; replies can still be read.</summary>
        public void Hangup()
        {
            this._Client.Client.Shutdown(SocketShutdown.Send);
        }

        public void Dispose()
        {
            this._Client.Close();
            this._Thread.Join(20000);
            this._Listener.Stop();
        }
    }
}
