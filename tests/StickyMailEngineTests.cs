using System;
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
                Assert.StartsWith("220 Mail Server ", session.Greeting);
            }
            using (Session session = new Session("Test Banner"))
            {
                Assert.StartsWith("220 Test Banner ", session.Greeting);
                Assert.Equal("250 Hello client.test", session.Send("HELO client.test"));
                Assert.Equal("client.test", session.Engine.ConnectedId);
                Assert.Equal("250-Hello other.test\n250-SIZE 52428800\n250 PIPELINING", session.Send("EHLO other.test"));
                Assert.Equal("other.test", session.Engine.ConnectedId);
                session.Send("QUIT");
                Assert.True(session.Ended());

                Assert.Equal("connected 127.0.0.1", session.Events[0]);
                Assert.Equal("S: " + session.Greeting + "\r\n", session.Events[1]);
                Assert.Equal(new[] { "C: HELO client.test\r\n", "S: 250 Hello client.test\r\n", "C: EHLO other.test\r\n",
                    "S: 250-Hello other.test\r\n", "S: 250-SIZE 52428800\r\n", "S: 250 PIPELINING\r\n", "C: QUIT\r\n" },
                    session.Events.Skip(2).Take(7));
            }
        }
    }
}
