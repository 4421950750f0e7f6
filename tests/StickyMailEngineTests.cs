/*
 * xUnit tests that drive the engine over loopback through Session, sending raw SMTP lines and
 * reading the replies. They then check the recorded events and the captured messages. AssertEnded
 * is the shared final check that Connect returned with nothing escaping, the socket closed,
 * Disconnected fired once and ConnectedId was cleared.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanreLor.Mail.Smtp.Tests
{
    public class StickyMailEngineTests
    {
        [Fact]
        public void OpensASession()
        {
            using (Session session = new Session())
            {
                // The trailing space in the expected prefix shows that more text follows the
                // banner on the greeting line.
                Assert.StartsWith("220 Mail Server ", session.Greeting);
            }
            using (Session session = new Session("Test Banner"))
            {
                Assert.StartsWith("220 Test Banner ", session.Greeting);
                // ConnectedId tracks the most recent HELO or EHLO name, so the later EHLO replaces
                // "client.test".
                Assert.Equal("250 Hello client.test", session.Send("HELO client.test"));
                Assert.Equal("client.test", session.Engine.ConnectedId);
                // Reply joins the continuation lines with "\n", so this is the whole EHLO reply,
                // which advertises SIZE 52428800 and PIPELINING.
                Assert.Equal("250-Hello other.test\n250-SIZE 52428800\n250 PIPELINING", session.Send("EHLO other.test"));
                Assert.Equal("other.test", session.Engine.ConnectedId);
                session.Send("QUIT");
                Assert.True(session.Ended());

                Assert.Equal("connected 127.0.0.1", session.Events[0]);
                // Events[0] is the connection, logged before the greeting is sent. Logged texts
                // keep their CRLF.
                Assert.Equal("S: " + session.Greeting + "\r\n", session.Events[1]);
                // Each line of a multi-line reply is raised as its own DataTransmitted event.
                // Take(7) stops before the reply to QUIT.
                Assert.Equal(new[] { "C: HELO client.test\r\n", "S: 250 Hello client.test\r\n", "C: EHLO other.test\r\n",
                    "S: 250-Hello other.test\r\n", "S: 250-SIZE 52428800\r\n", "S: 250 PIPELINING\r\n", "C: QUIT\r\n" },
                    session.Events.Skip(2).Take(7));
            }
        }

        [Fact]
        public void ReceivesMessagesOverOneConnection()
        {
            using (Session session = new Session())
            {
                session.Send("EHLO client.test");
                Assert.Equal("250 OK", session.Send("MAIL FROM:<a@x.test> SIZE=160"));
                Assert.Equal("250 OK", session.Send("RCPT TO:<b@x.test>"));
                // Lower-case verbs and a space after the colon are accepted, and a second RCPT
                // adds to the recipient list.
                Assert.Equal("250 OK", session.Send("rcpt to: <c@x.test>"));
                Assert.StartsWith("354 ", session.Send("DATA"));
                // Send appends CRLF, so the final "." becomes the terminating line.
                Assert.Equal("250 OK", session.Send("Message-ID: <1@x.test>\r\nSubject: First\r\n\r\nHello\r\n."));
                // After a message is accepted, a new MAIL works on the same connection without
                // RSET.
                Assert.Equal("250 OK", session.Send("mail from: <d@x.test>"));
                Assert.Equal("250 OK", session.Send("RCPT TO:<e@x.test>"));
                Assert.StartsWith("354 ", session.Send("DATA"));
                Assert.Equal("250 OK", session.Send("Subject: Second\r\n\r\nHello again\r\n."));
                session.Send("QUIT");
                Assert.True(session.Ended());

                Assert.Equal(2, session.Messages.Count);
                MessageEventArgs first = session.Messages[0], second = session.Messages[1];
                Assert.Equal("<a@x.test>", first.From);
                // From and To keep the angle brackets given in the commands.
                Assert.Equal(new[] { "<b@x.test>", "<c@x.test>" }, first.To.Cast<String>());
                Assert.Equal("First", first.Subject.Trim());
                // The Message-ID header's angle brackets are stripped.
                Assert.Equal("1@x.test", first.MessageId);
                Assert.Equal("127.0.0.1", first.CapturedFrom.ToString());
                Assert.Equal("<d@x.test>", second.From);
                Assert.Equal(new[] { "<e@x.test>" }, second.To.Cast<String>());
                Assert.Equal("Second", second.Subject.Trim());
                // Without a Message-ID header, the engine supplies a GUID.
                Assert.True(Guid.TryParse(second.MessageId, out _));
                Assert.DoesNotContain(session.Events, e => e.StartsWith("problem"));
            }
        }

        [Fact]
        public void AnswersErrorsInTheDialogue()
        {
            using (Session session = new Session())
            {
                session.Send("HELO client.test");
                // A MAIL without "FROM:" gets 501. RCPT before an accepted MAIL, and DATA before
                // any recipient, get 503.
                Assert.StartsWith("501 ", session.Send("MAIL <a@x.test>"));
                Assert.StartsWith("503 ", session.Send("RCPT TO:<b@x.test>"));
                Assert.StartsWith("503 ", session.Send("DATA"));
                session.Send("MAIL FROM:<a@x.test>");
                // RSET drops the sender, so the RCPT that follows is refused again.
                Assert.Equal("250 OK", session.Send("RSET"));
                Assert.StartsWith("503 ", session.Send("RCPT TO:<b@x.test>"));
                session.StartMessage();
                Assert.Equal("250 OK", session.Send("Subject: Hi\r\n\r\nHi\r\n."));
                // An accepted message ends the transaction, so RCPT and DATA need a fresh MAIL
                // first.
                Assert.StartsWith("503 ", session.Send("RCPT TO:<b@x.test>"));
                Assert.StartsWith("503 ", session.Send("DATA"));
                Assert.Equal("250 OK", session.Send("NOOP"));
                Assert.StartsWith("252 ", session.Send("VRFY b@x.test"));
                Assert.StartsWith("502 ", session.Send("XYZW"));
                // Unknown verbs get 502, including one shorter than four letters.
                Assert.StartsWith("502 ", session.Send("HI"));
                Assert.Equal("221 Good bye", session.Send("QUIT"));
                // Only the message sent after StartMessage was captured.
                Assert.Single(session.Messages);
            }
        }

        [Fact]
        public void EndsSessions()
        {
            using (Session session = new Session())
            {
                Assert.Equal("221 Good bye", session.Send("QUIT"));
                AssertEnded(session);
            }
            using (Session session = new Session())
            {
                session.StartMessage();
                // The peer stops sending in the middle of DATA. The engine still says goodbye and
                // discards the partial message.
                session.Write("Subject: Cut\r\n\r\nHalf a mess");
                session.Hangup();
                Assert.Equal("221 Good bye", session.Reply());
                AssertEnded(session);
                Assert.Empty(session.Messages);
            }
            using (Session session = new Session())
            {
                session.Send("HELO client.test");
                // Disconnect runs on the test thread while Connect is blocked on the session
                // thread.
                session.Engine.Disconnect();
                Assert.Equal("221 Good bye", session.Reply());
                AssertEnded(session);
            }
            // A MessageReceived handler that throws does not escape Connect. Its message text
            // arrives as an InternalProblem event, and the session ends with 221 instead of 250.
            using (Session session = new Session(null, (sender, e) => throw new InvalidOperationException("handler failed")))
            {
                session.StartMessage();
                Assert.Equal("221 Good bye", session.Send("Subject: Hi\r\n\r\nHi\r\n."));
                AssertEnded(session);
                Assert.Contains("problem handler failed", session.Events);
            }
        }

        [Fact]
        public void TakesPipelinedCommandsAndLimitsData()
        {
            // There are 20000 lines of 998 "x" characters plus CRLF, giving 20,000,000 characters
            // plus the 16-character header. That stays under the advertised 52428800 limit.
            String body = "Subject: Big\r\n\r\n" + String.Concat(Enumerable.Repeat(new String('x', 998) + "\r\n", 20000));
            using (Session session = new Session())
            {
                session.Send("EHLO client.test");
                // Four pipelined commands go out in one write, and the replies come back in order,
                // one per command.
                session.Write("MAIL FROM:<a@x.test>\r\nRCPT TO:<b@x.test>\r\nRCPT TO:<c@x.test>\r\nDATA\r\n");
                Assert.Equal(new[] { "250 OK", "250 OK", "250 OK" }, new[] { session.Reply(), session.Reply(), session.Reply() });
                Assert.StartsWith("354 ", session.Reply());
                // The body, its terminator and QUIT all arrive in one write, and the engine
                // answers both the end of data and QUIT.
                session.Write(body + ".\r\nQUIT\r\n");
                Assert.Equal("250 OK", session.Reply());
                Assert.Equal("221 Good bye", session.Reply());
                Assert.True(session.Ended());
                // Data holds the full received text, including the ".\r\n" terminator.
                Assert.Equal(body + ".\r\n", session.Messages.Single().Data);
                Assert.Equal(new[] { "<b@x.test>", "<c@x.test>" }, session.Messages.Single().To.Cast<String>());
            }
            using (Session session = new Session())
            {
                session.StartMessage();
                try
                {
                    // This is 100 characters over the size limit, with no line break. The engine
                    // closes the connection, so the write can fail midway.
                    session.Write(new String('x', 52428800 + 100));
                }
                catch (IOException) // The engine closes the connection while the client still writes
                {
                }
                Assert.True(session.Ended());
                Assert.Null(session.Escaped);
                Assert.Empty(session.Messages);
                // A clean end means exactly one Disconnected event, no problem event and no
                // captured message.
                Assert.Single(session.Events, e => e == "disconnected 127.0.0.1");
                Assert.DoesNotContain(session.Events, e => e.StartsWith("problem"));
            }
        }

        /// <summary>Connect() has returned with nothing escaping, the connection is closed and Disconnected was raised once.</summary>
        private static void AssertEnded(Session session)
        {
            // ReadLine returns null at end of stream, so a null reply means the engine closed the
            // connection.
            Assert.Null(session.Reply());
            Assert.True(session.Ended());
            Assert.Null(session.Escaped);
            Assert.Single(session.Events, e => e == "disconnected 127.0.0.1");
            // Ending the session clears the client's name.
            Assert.Null(session.Engine.ConnectedId);
        }
    }
}
