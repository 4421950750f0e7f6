/*
 * Serves SMTP sessions on the loopback address, one after another, printing every event to the
 * console. The port comes from the first argument (default 2525) and the banner from the second.
 * Each pass of the endless loop builds a fresh engine on the shared listener, attaches the
 * printing handlers, then blocks in Connect until that client's session ends.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LanreLor.Mail.Smtp.Example
{
    /// <summary>
    /// Console host for StickyMailEngine: listens on 127.0.0.1 and serves one session after another until Ctrl+C,
    /// printing every event. Arguments: [port (default 2525)] [banner text]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // A first argument that is not a number makes int.Parse throw before anything listens.
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 2525);
            listener.Start();
            Console.WriteLine("Listening on {0}, Ctrl+C to stop", listener.LocalEndpoint);

            while (true)
            {
                // A new engine per pass means no per-session state is carried into the next
                // client's session.
                StickyMailEngine engine = args.Length > 1 ? new StickyMailEngine(listener, args[1]) : new StickyMailEngine(listener);

                engine.Connected += (sender, e) => Console.WriteLine("Connected: {0}", e.RemoteIP);
                engine.Disconnected += (sender, e) => Console.WriteLine("Disconnected: {0}", e.RemoteIP);
                engine.DataRecieved += (sender, e) => Console.WriteLine("C: {0}", e.Text?.TrimEnd());
                // Event texts end in CRLF, as the tests' recorded events show, so TrimEnd keeps
                // the console to one line per event.
                engine.DataTransmitted += (sender, e) => Console.WriteLine("S: {0}", e.Text.TrimEnd());
                engine.InternalProblem += (sender, e) => Console.WriteLine("Problem: {0}", e.Text);
                engine.MessageReceived += (sender, e) =>
                {
                    Console.WriteLine("Message from {0}", e.From);
                    foreach (String to in e.To)
                    {
                        Console.WriteLine("  To: {0}", to);
                    }
                    Console.WriteLine("  Subject: {0}", e.Subject);
                    Console.WriteLine("  MessageId: {0}", e.MessageId);
                    Console.WriteLine("  DateCaptured: {0}", e.DateCaptured);
                    Console.WriteLine("  CapturedFrom: {0}", e.CapturedFrom);
                    Console.WriteLine("  Data:");
                    // Write rather than WriteLine, because Data already ends with the ".\r\n"
                    // terminator.
                    Console.Write(e.Data);
                };

                engine.Connect();
            }
        }
    }
}
