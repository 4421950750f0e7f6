/*
 * Runs one SMTP conversation with a single client taken from a shared TcpListener. Connect accepts
 * the socket, sends a 220 banner, then loops, reading CRLF-terminated lines through Read and
 * dispatching on their first four characters. The _Status field works as a state machine that
 * enforces the order HELO/EHLO, MAIL, RCPT, DATA. A MessageEventArgs is built across MAIL, RCPT
 * and DATA and handed out through MessageReceived, while the other events report traffic,
 * connects, disconnects and exceptions. Disconnect is the common exit for QUIT, read failures and
 * exceptions. Because each instance keeps one connection's state, each accepted client needs its
 * own instance, as in the class example.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanreLor.Mail.Smtp
{
    /// <summary>
    /// StickyMailEngine is the core Sticky Mail Server class.
    /// <para>
    /// Example implementation:
    /// </para>
    /// <para>
    ///    1. TcpListener listener = new TcpListener();</para><para>    2. listener.Start();</para><para>    3. while (true)</para><para>    4. {</para><para>    5.    Thread newThread = new Thread(new ThreadStart(new StickyMailEngine(listener).Connect));</para><para>    6.    newThread.Start();</para><para>    7. }
    /// </para>
    /// </summary>
    public class StickyMailEngine
    {
        /// <summary>
        /// Buffer size, in bytes, of the BufferedStream that Read pulls single bytes from.
        /// </summary>
        private const int _ReadCount = 100;
        private const string _LineTerminator = "\r\n";
        private const string _DataTerminator = "\r\n.\r\n";
        /// <summary>
        /// 52428800 is 50 × 1024 × 1024 bytes. It caps any line or message body in Read and is
        /// advertised to the client as SIZE in the EHLO reply.
        /// </summary>
        private const int _MaxReadSize = 52428800;

        private TcpListener _Listener;
        private Socket _Socket;
        private NetworkStream _NetworkStream;
        private BufferedStream _BufferedStream; // Reads _ReadCount bytes at a time and keeps what follows a terminator for the next Read()
        private String _BannerText;
        private String _ConnectedId;
        private IPAddress _RemoteIP;

        /// <summary>
        /// Progress through the SMTP dialogue: HELO, EHLO, RSET or a finished DATA lead to
        /// HostIdentified, MAIL leads to MailerIdentified and RCPT to Addressed. Disconnected also
        /// guards Disconnect against running twice.
        /// </summary>
        private enum enumStatus { Connected = 0, HostIdentified = 1, MailerIdentified = 2, Addressed = 3, Data = 4, Disconnected = 5 };
        private enumStatus _Status;

        /// <summary>
        /// Values are the numeric SMTP reply codes; WriteError prints the number, not the name.
        /// </summary>
        private enum enumError { SyntaxError = 500, ParameterSyntaxError = 501, CommandNotImplemented = 502, BadCommandSequence = 503, CommandParameterNotImplemented = 504 };

        /// <summary>
        /// Constructor: Create an instance of StickyMailEngine attached to a TcpListener
        /// </summary>
        /// <param name="listener">TcpListener object</param>
        public StickyMailEngine(TcpListener listener)
        {
            this._Listener = listener;
            this._ConnectedId = null;
            // Banner used when no text is supplied; it follows "220" in the greeting.
            this._BannerText = "Mail Server";
        }

        /// <summary>
        /// Constructor: Create an instance of StickyMailEngine attached to a TcpListener with a custom Mail Server identification to the SMTP connection
        /// </summary>
        /// <param name="listener">TcpListener object</param>
        /// <param name="BannerText">Description of the mail server to send as the SMTP banner</param>
        public StickyMailEngine(TcpListener listener, String BannerText)
        {
            this._Listener = listener;
            this._ConnectedId = null;
            this._BannerText = BannerText;
        }
        /// <summary>
        /// ConnectedId returns the connected system identification
        /// </summary>
        public String ConnectedId
        {
            // Holds the argument of the last HELO or EHLO; it is null before a greeting and again
            // after Disconnect.
            get { return this._ConnectedId; }
        }

        /// <summary>
        /// Event triggered when data is received from the remote host.
        /// </summary>
        public event EventHandler<DataEventArgs> DataRecieved;

        /// <summary>
        /// Event triggered when data is sent from the local host.
        /// </summary>
        public event EventHandler<DataEventArgs> DataTransmitted;

        /// <summary>
        /// Event triggered when a remote host connects.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Connected;

        /// <summary>
        /// Event triggered when an email is received.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>
        /// Event triggered when the remote host disconnects or otherwise drops the connection
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Disconnected;

        /// <summary>
        /// Event triggered when Main Engine Problem occures.
        /// </summary>
        public event EventHandler<DataEventArgs> InternalProblem;

        /// <summary>
        /// Collects bytes one at a time until the tail of the collected bytes equals the
        /// terminator's UTF-8 bytes. It returns the text with the terminator included, e.g.
        /// "NOOP\r\n". It returns null on end of stream, on a stream exception or on oversize
        /// input; the last two also call Disconnect. Decoding only after the whole run keeps
        /// multi-byte characters that straddle buffer reads intact.
        /// </summary>
        private String Read(string terminator)
        {
            byte[] ending = Encoding.UTF8.GetBytes(terminator);
            MemoryStream bytes = new MemoryStream();
            bool tooLarge = false;

            try
            {
                do
                {
                    int nextByte = this._BufferedStream.ReadByte();

                    if (nextByte < 0)
                    {
                        return null; // The connection closed before the terminator arrived
                    }
                    else
                    {
                        bytes.WriteByte((byte)nextByte);
                        // The limit allows the terminator on top of the body. For the
                        // five-character data terminator, reading stops once more than 52428805
                        // bytes are held; both terminators are ASCII, so chars equal bytes.
                        if (bytes.Length > _MaxReadSize + terminator.Length)
                        {
                            tooLarge = true;
                            break;
                        }
                    }

                } while (bytes.GetBuffer().AsSpan(0, (int)bytes.Length).EndsWith(ending) != true);
            }
            catch (Exception) // Generic problems with the network stream
            {
                this.Disconnect();
                return null;
            }

            if (tooLarge)
            {
                this.Disconnect();
                return null;
            }
            // GetBuffer returns the whole backing array, which can be longer than the data, so the
            // count must be given explicitly.
            return Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
        }
        /// <summary>
        /// Appends CRLF and writes straight to the network stream; the buffered stream is used only
        /// for reading. DataTransmitted receives the text with the CRLF included.
        /// </summary>
        private void WriteLine(string data)
        {
            data += StickyMailEngine._LineTerminator;
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            this._NetworkStream.Write(bytes, 0, bytes.Length);

            if (DataTransmitted != null)
            {
                DataTransmitted(this, new DataEventArgs(((IPEndPoint)this._Socket.RemoteEndPoint).Address, data));
            }
        }
        private void WriteOk()
        {
            WriteLine("250 OK");
        }
        /// <summary>
        /// Internal method to write enumerated SMTP errors to the connected host
        /// </summary>
        /// <param name="error">Error code to send back to the connected host</param>
        /// <param name="description">Brief description of the error code to send back to connected host</param>
        private void WriteError(enumError error, string description)
        {
            // The "D" format turns the enum into its number, so CommandNotImplemented becomes "502
            // Command not implemented".
            WriteLine(String.Format("{0:D} {1}", error, description));
        }
        /// <summary>
        /// Method to execute the SMTP host.
        /// </summary>
        public void Connect()
        {
            // Resetting the status lets a later Disconnect run; if it stayed Disconnected,
            // Disconnect would return at once.
            this._Status = StickyMailEngine.enumStatus.Connected;
            // The message under construction; it lives across loop passes from MAIL until DATA
            // completes or it is discarded.
            MessageEventArgs mea = null;

            try
            {
                // AcceptSocket blocks until a client connects, so each instance waiting on the
                // shared listener takes a different client.
                this._Socket = this._Listener.AcceptSocket();

                this._RemoteIP = ((IPEndPoint)this._Socket.RemoteEndPoint).Address;

                if (Connected != null)
                {
                    Connected(this, new ConnectionEventArgs(this._RemoteIP));
                }

                // The last argument makes the stream own the socket, so closing the stream in
                // Disconnect also closes the socket.
                this._NetworkStream = new NetworkStream(this._Socket, FileAccess.ReadWrite, true);
                this._BufferedStream = new BufferedStream(this._NetworkStream, _ReadCount);

                // The greeting gives the banner, then weekday, day, month name, year, 24-hour time
                // and UTC offset.
                this.WriteLine(String.Format("220 {0} {1:ddd}, {1:dd} {1:MMM} {1:yyyy} {1:HH:mm:ss} {1:zzz}", this._BannerText, DateTime.Now));

                while (this._Socket.Connected)
                {
                    string data = Read(StickyMailEngine._LineTerminator);

                    // Handlers are called before the null check, so they can receive a null Text
                    // when the connection ends.
                    if (DataRecieved != null)
                    {
                        DataRecieved(this, new DataEventArgs(this._RemoteIP, data));
                    }

                    if (data == null) // We've lost the connection...
                    {
                        Disconnect();
                        break;
                    }

                    // This also catches a bare "\r\n" and protects Remove(4), which would throw on
                    // a shorter string. A command that is only padded by leading spaces to four
                    // characters reaches the switch and falls to default.
                    if (data.Trim().Length < 4)
                    {
                        WriteError(enumError.CommandNotImplemented, "Command not implemented");
                        continue;
                    }

                    // Keeps the first four characters, uppercased: "ehlo box1\r\n" gives "EHLO".
                    // Any longer word starting with a known verb is also matched.
                    switch (data.ToUpperInvariant().Remove(4))
                    {
                        case "HELO":
                            {
                                // A new greeting abandons any message in progress, including its
                                // recipients.
                                if (mea != null)
                                {
                                    mea = null;
                                }
                                // Substring and Trim drop the verb, the spacing and the CRLF:
                                // "HELO box1\r\n" gives "box1".
                                this._ConnectedId = data.Substring(4).Trim();

                                this.WriteLine(String.Format("250 Hello {0}", this._ConnectedId));
                                this._Status = StickyMailEngine.enumStatus.HostIdentified;
                                break;
                            }
                        case "EHLO":
                            {
                                if (mea != null)
                                {
                                    mea = null;
                                }
                                this._ConnectedId = data.Substring(4).Trim();

                                // The dash after 250 marks a continuation line; only the last
                                // line, PIPELINING, uses a space, which tells the client the reply
                                // is complete.
                                this.WriteLine(String.Format("250-Hello {0}", this._ConnectedId));
                                this.WriteLine(String.Format("250-SIZE {0}", StickyMailEngine._MaxReadSize));

                                this.WriteLine("250 PIPELINING");
                                this._Status = StickyMailEngine.enumStatus.HostIdentified;
                                break;
                            }
                        case "RSET":
                            {
                                // This returns to HostIdentified even when no greeting was ever
                                // sent, so MAIL is allowed afterwards.
                                this._Status = StickyMailEngine.enumStatus.HostIdentified;
                                mea = null;
                                this.WriteOk();
                                break;
                            }
                        case "NOOP":
                            {
                                this.WriteOk();
                                break;
                            }
                        case "VRFY":
                            {
                                // Answers with 252 without looking up the address.
                                this.WriteLine("252 VRFY Prohibited");
                                break;
                            }
                        case "MAIL":
                            {
                                // MAIL is accepted again after an earlier MAIL, and the new object
                                // discards the recipients gathered so far. Because the object is
                                // created before the syntax check, a malformed MAIL also discards
                                // them while leaving the status unchanged.
                                if (this._Status == enumStatus.HostIdentified || this._Status == enumStatus.MailerIdentified)
                                {
                                    mea = new MessageEventArgs();
                                    mea.CapturedFrom = this._RemoteIP;

                                    // Takes the first run of non-space characters after "from:",
                                    // brackets included: "MAIL FROM:<x> SIZE=10\r\n" gives "<x>".
                                    Match m = Regex.Match(data, @"from:\s*(?<from>\S+)", RegexOptions.IgnoreCase);

                                    if (m.Success)
                                    {
                                        mea.From = m.Groups["from"].Value.Trim();
                                        this._Status = StickyMailEngine.enumStatus.MailerIdentified;
                                        WriteOk();
                                    }
                                    else
                                    {
                                        WriteError(enumError.ParameterSyntaxError, "Parameter Syntax Error");
                                    }
                                }
                                else
                                {
                                    WriteError(enumError.BadCommandSequence, "Command out of sequence");
                                }
                                break;
                            }
                        case "RCPT":
                            {
                                // In these states an earlier MAIL has created mea. Each accepted
                                // RCPT appends one recipient, so several recipients build up in
                                // order.
                                if (this._Status == enumStatus.MailerIdentified || this._Status == enumStatus.Addressed)
                                {
                                    Match m = Regex.Match(data, @"to:\s*(?<to>\S+)", RegexOptions.IgnoreCase);

                                    if (m.Success)
                                    {
                                        mea.To.Add(m.Groups["to"].Value.Trim());
                                        this._Status = StickyMailEngine.enumStatus.Addressed;
                                        WriteOk();
                                    }
                                    else
                                    {
                                        WriteError(enumError.ParameterSyntaxError, "Parameter Syntax Error");
                                    }
                                }
                                else
                                {
                                    WriteError(enumError.BadCommandSequence, "Command out of sequence");
                                }
                                break;
                            }
                        case "DATA":
                            {
                                // DATA needs at least one accepted RCPT.
                                if (this._Status == enumStatus.Addressed || this._Status == enumStatus.Data)
                                {
                                    this.WriteLine("354 Send Data, end with <CRLF>.<CRLF>");
                                    // The body is read up to and including CRLF.CRLF; the text is
                                    // kept exactly as sent, terminator and leading dots included.
                                    String message = Read(_DataTerminator);

                                    // A null result means Read has already called Disconnect, so
                                    // no reply is written.
                                    if (message == null) break; // Lost the connection, or the data was too large
                                    // Assigning Data parses Message-ID and Subject and stamps the
                                    // capture time.
                                    mea.Data = message;

                                    if (this.MessageReceived != null)
                                    {
                                        this.MessageReceived(this, mea);
                                        // The message is cleared only when a handler took it.
                                        mea = null;
                                    }

                                    // Returning to HostIdentified lets the client start another
                                    // message on the same connection with a new MAIL.
                                    this._Status = StickyMailEngine.enumStatus.HostIdentified;
                                    this.WriteOk();
                                }
                                else
                                {
                                    WriteError(enumError.BadCommandSequence, "Command out of sequence");
                                }
                                break;
                            }
                        case "QUIT":
                            {
                                // Disconnect sends 221 and closes the stream together with its
                                // socket.
                                Disconnect();
                                break;
                            }
                        default:
                            {
                                this.WriteError(enumError.CommandNotImplemented, "Command not implemented");
                                break;
                            }
                    }
                }
            }
            catch (Exception e) // Shouldn't happen, but like it says.... it could happen.
            {
                // Any exception from the loop is reported with its message and ends the session.
                if (InternalProblem != null)
                {
                    InternalProblem(this, new DataEventArgs(this._RemoteIP, e.Message));
                }
                Disconnect();
            }
        }
        /// <summary>
        /// Method to Disconnect the SMTP connection.
        /// </summary>
        public void Disconnect()
        {
            // Read, QUIT, the exception handler and outside callers can all reach this, so a
            // second call does nothing.
            if (this._Status == enumStatus.Disconnected) return; // Already ended, by the host, the client or a problem
            this._Status = enumStatus.Disconnected;

            // The goodbye is sent only while the socket still reports a connection.
            if (this._Socket != null && this._Socket.Connected)
            {
                this.WriteLine("221 Good bye");
            }
            if (this._NetworkStream != null)
            {
                this._NetworkStream.Close();
            }

            // ConnectedId is cleared before Disconnected is raised, so handlers see it as null.
            this._ConnectedId = null;
            if (Disconnected != null)
            {
                Disconnected(this, new ConnectionEventArgs(this._RemoteIP));
            }
        }
    }
}
