/*
 * Runs a real iUpdWebServer over raw TCP and checks its replies byte for byte, along with the
 * messages it raises. The constructor makes the root folder, picks a port, subscribes a collector
 * to OnMessage, starts the server and waits for its listening message; Dispose stops the server
 * and deletes the temporary tree. Each test writes files under the root, sends a hand-written
 * request through Request, and asserts on the status line, the headers, the body and the collected
 * messages. The expected replies end lines with a bare "\n".
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace iUpdWebSrv.Tests
{
   /// <summary>
   /// Each test gets a real server on a free loopback port, serving a fresh folder "root" inside a
   /// temporary folder, and every OnMessage message collected.
   /// </summary>
   public class iUpdWebServerTests : IDisposable
   {
      // Maps each byte to one char and back, so binary bodies compare exactly as strings.
      private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

      /// <summary>
      /// A GUID-named folder per test instance keeps runs apart, and putting "root" inside it
      /// leaves room for files that sit outside what is served.
      /// </summary>
      private readonly string baseDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      private readonly string rootDir;
      private readonly int port;
      private readonly iUpdWebServer server = new iUpdWebServer();
      private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();

      public iUpdWebServerTests()
      {
         rootDir = Path.Combine(baseDir, "root");
         Directory.CreateDirectory(rootDir);
         // Binding port 0 lets the OS choose a free port; the probe is stopped so the server can
         // bind that port next.
         TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
         probe.Start();
         port = ((IPEndPoint)probe.LocalEndpoint).Port;
         probe.Stop();
         server.Port = port;
         server.RootDir = rootDir;
         server.OnMessage += delegate(iUpdWebServerEventArgs e) { messages.Enqueue(e.Message); };
         // The loop below polls for up to 100 × 50 ms = 5 s and does not fail if the message never
         // comes.
         server.Start();
         // The listener is started before this message is sent.
         for (int i = 0; i < 100 && !messages.Contains("Listening On: " + port); i++)
            Thread.Sleep(50);
      }

      public void Dispose()
      {
         // Dispose also runs after a test has already stopped the server, as
         // StartAndStopRunTheServer does, so Stop gets called twice.
         server.Stop();
         Directory.Delete(baseDir, true);
      }

      // Sends the text, shuts the sending side and returns the whole reply.
      private string Request(string text)
      {
         using (TcpClient client = new TcpClient("127.0.0.1", port))
         {
            client.ReceiveTimeout = 10000;
            NetworkStream stream = client.GetStream();
            byte[] data = Latin1.GetBytes(text);
            stream.Write(data, 0, data.Length);
            // Shutting the send side gives the server end of stream on its read; CopyTo then reads
            // until the server closes, or throws once the 10 s ReceiveTimeout passes.
            client.Client.Shutdown(SocketShutdown.Send);
            MemoryStream reply = new MemoryStream();
            stream.CopyTo(reply);
            return Latin1.GetString(reply.ToArray());
         }
      }

      [Fact]
      public void ServesRootFileWithHeadersAndExactBytes()
      {
         // Larger than one send buffer, which Linux grows on loopback up to tcp_wmem's 4 MB.
         byte[] content = new byte[10000000];
         new Random(1).NextBytes(content);
         File.WriteAllBytes(Path.Combine(rootDir, "big.bin"), content);

         string reply = Request("GET /big.bin HTTP/1.1\r\n\r\n");

         Assert.StartsWith("HTTP/1.1 200 Ok\n", reply);
         // IndexOf finds the first blank line, which ends the header even if the random body holds
         // "\n\n"; the header keeps its last "\n" so each Contains matches a whole line.
         int end = reply.IndexOf("\n\n");
         string header = reply.Substring(0, end + 1);
         Assert.Contains("Content-Length: 10000000\n", header);
         Assert.Contains("Content-Disposition: filename= big.bin\n", header);
         Assert.Equal(Latin1.GetString(content), reply.Substring(end + 2));
      }

      [Fact]
      public void ServesSubfolderFileWithDecodedSpaceAndNoQuery()
      {
         Directory.CreateDirectory(Path.Combine(rootDir, "pkg"));
         File.WriteAllText(Path.Combine(rootDir, "pkg", "new file.zip"), "zip");

         // The 200 with body "zip" shows that the server decodes %20 and drops everything from
         // "?".
         string reply = Request("GET /pkg/new%20file.zip?v=2 HTTP/1.1\r\n\r\n");

         Assert.StartsWith("HTTP/1.1 200 Ok\n", reply);
         Assert.EndsWith("\n\nzip", reply);
      }

      [Fact]
      public void MissingRootAndParentPathsAreNotServed()
      {
         File.WriteAllText(Path.Combine(baseDir, "secret.txt"), "secret");

         // The missing-file message names the file without its leading slash.
         Assert.Equal("HTTP/1.1 404 Not Found\n\n", Request("GET /missing.txt HTTP/1.1\r\n\r\n"));
         Assert.Contains("File not Found: missing.txt", messages);
         Assert.Equal("HTTP/1.1 404 Not Found\n\n", Request("GET / HTTP/1.1\r\n\r\n"));
         // secret.txt lies one level above root; the test only requires that its text is absent,
         // whatever the status.
         Assert.DoesNotContain("secret", Request("GET /../secret.txt HTTP/1.1\r\n\r\n"));
      }

      [Fact]
      public void EmptyConnectionGetsBare200()
      {
         Assert.Equal("HTTP/1.1 200 Ok\n\n", Request(String.Empty));
      }

      [Fact]
      public void RequestWithoutSpaceIsReportedAndServerGoesOn()
      {
         File.WriteAllText(Path.Combine(rootDir, "a.txt"), "a");

         // "GARBAGE" has no space to split at, so the reply is empty and an exception message is
         // raised; the next connection must still be served.
         Assert.Equal(String.Empty, Request("GARBAGE"));
         Assert.Contains(messages, m => m.Contains("IndexOutOfRangeException"));
         Assert.EndsWith("\n\na", Request("GET /a.txt HTTP/1.1\r\n\r\n"));
      }

      [Fact]
      public void ReportsThroughEventAndLogFile()
      {
         // A GUID name keeps the expected line unique in the log file, which lives beside the
         // assembly and is not cleared between runs.
         string name = Guid.NewGuid() + ".txt";
         File.WriteAllText(Path.Combine(rootDir, name), "x");
         int removedCount = 0;
         iUpdWebServer.MessageHandler removed = delegate { removedCount++; };
         server.OnMessage += removed;

         Request("GET /" + name + " HTTP/1.1\r\n\r\n");
         // The counting handler is subscribed only for the first request, so it counts 1 while the
         // collector sees both requests.
         server.OnMessage -= removed;
         Request("GET /" + name + " HTTP/1.1\r\n\r\n");

         string expected = "Client: 127.0.0.1 request File: " + name;
         Assert.Contains("Listening On: " + port, messages);
         Assert.Contains("Directory: " + rootDir, messages);
         Assert.Equal(2, messages.Count(m => m == expected));
         Assert.Equal(1, removedCount);
         string logFile = Path.Combine(Path.GetDirectoryName(typeof(iUpdWebServer).Assembly.Location), "iUpdWebSrvLog.txt");
         string line = File.ReadAllLines(logFile).First(l => l.EndsWith(": " + expected));
         // DateTime.Parse throws, failing the test, unless the text before ": " + expected is a
         // timestamp.
         DateTime.Parse(line.Substring(0, line.Length - expected.Length - 2));
      }

      [Fact]
      public void StartAndStopRunTheServer()
      {
         iUpdWebServer idle = new iUpdWebServer();
         Assert.False(idle.IsRunning());
         // Stop on a server that was never started must not throw.
         idle.Stop();

         Assert.True(server.IsRunning());
         server.Stop();
         // IsRunning may stay true briefly after Stop, so this polls for up to 5 s before
         // expecting connections to be refused.
         for (int i = 0; i < 100 && server.IsRunning(); i++)
            Thread.Sleep(50);
         Assert.False(server.IsRunning());
         Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
      }

      [Fact]
      public void SeveralClientsAtOnceEachGetTheirFile()
      {
         // Six tasks request different seeded files at once, and each checks its own body, so
         // replies crossed between connections fail.
         Task<bool>[] clients = Enumerable.Range(0, 6).Select(i =>
         {
            byte[] content = new byte[100000];
            new Random(i).NextBytes(content);
            File.WriteAllBytes(Path.Combine(rootDir, i + ".bin"), content);
            return Task.Run(() => Request("GET /" + i + ".bin HTTP/1.1\r\n\r\n").EndsWith("\n\n" + Latin1.GetString(content)));
         }).ToArray();

         // Result blocks until each task ends and rethrows any exception from Request wrapped in
         // an AggregateException.
         Assert.All(clients, c => Assert.True(c.Result));
      }
   }
}
