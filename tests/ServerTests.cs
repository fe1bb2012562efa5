/*
 * Starts the score server in-process once and sends it plain-text messages over a local TCP
 * socket, checking the reply strings. Each message is three fields split by '?', with the last
 * field choosing the action. All tests in the class share one fixture, so they talk to one server
 * and one database. Each test therefore uses its own login, and its results do not depend on which
 * tests ran before it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace ShipwarsDataBaseServer.Tests
{
    // Starts the server's own Main once, in a fresh temporary folder, so that database.db starts empty.
    public class ServerFixture
    {
        public ServerFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The working directory is process-wide and must be set before Main runs, so that the
            // server's relative file paths land in the new folder.
            Directory.SetCurrentDirectory(folder);
            MethodInfo main = Assembly.Load("ScoreServer").EntryPoint;
            // A background thread keeps the blocking server from holding the test process open.
            // The outer array is Invoke's argument list, and the inner string array becomes Main's
            // args.
            new Thread(() => main.Invoke(null, new object[] { new[] { "127.0.0.1" } })) { IsBackground = true }.Start();
        }

        // One connection per message, as a game client does; the reply is read until the server closes, or fails after 10 s.
        public string Send(string message)
        {
            TcpClient client = null;
            // Tries 0 to 99 are caught and wait 100 ms while the server starts listening; the
            // 101st failure escapes the filter and fails the test.
            for (int tries = 0; client == null; tries++)
            {
                try { client = new TcpClient("127.0.0.1", 8005); }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
            using (client)
            {
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                // Encoding.Unicode is UTF-16 with two bytes per character, so "bad" is sent as 6
                // bytes.
                byte[] data = Encoding.Unicode.GetBytes(message);
                stream.Write(data, 0, data.Length);
                MemoryStream reply = new MemoryStream();
                stream.CopyTo(reply);
                return Encoding.Unicode.GetString(reply.ToArray());
            }
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void FreshServerShowsNoScoreForUnknownLogin()
        {
            Assert.Equal("failedShow", server.Send("nobody?x?m"));
        }

        [Fact]
        public void ShortMessageGetsNoReplyAndTheServerGoesOn()
        {
            // An empty reply means the server closed the connection without writing. The second
            // call checks that it still accepts new connections afterwards.
            Assert.Equal("", server.Send("bad"));
            Assert.Equal("failedShow", server.Send("nobody?x?m"));
        }

        [Fact]
        public void RegisterTakesANewLoginOnlyOnce()
        {
            Assert.Equal("sucsessReg", server.Send("reg?pw?r"));
            Assert.Equal("failedReg", server.Send("reg?pw?r"));
        }

        [Fact]
        public void LogInNeedsTheRightPassword()
        {
            // Registers the login first; this reply is not checked.
            server.Send("log?pw?r");
            Assert.Equal("sucsessLog", server.Send("log?pw?l"));
            Assert.Equal("failedLog", server.Send("log?bad?l"));
        }

        [Fact]
        public void AddedPointsSumUpInTheShownScore()
        {
            server.Send("sum?pw?r");
            Assert.Equal("sucsessSync", server.Send("sum?10?s"));
            Assert.Equal("sucsessSync", server.Send("sum?5?s"));
            // 10 + 5 gives the expected 15.
            Assert.Equal("15", server.Send("sum?x?m"));
            Assert.Equal("failedSync", server.Send("nosuch?5?s"));
        }
    }
}
