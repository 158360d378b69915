/*
 * Runs the built native host as a child process with redirected stdio and checks three things: the
 * manifest it writes, its exit code when no agent listens, and how it relays length-prefixed
 * messages through a local WebSocket echo agent. Start launches every process, and Built derives
 * each executable's path. The relay test starts the agent, waits for port 9001 and kills the agent
 * in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BCR_NativeHost.Tests
{
   // Runs the built apphost as Chrome does. One class: the tests share port 9001 and run one at a time.
   public class NativeHostTests
   {
      static string Built(string project, string name)
      {
         // Swaps the test project's segment of the output path for the target project's, so a base
         // directory like tests/BCR_NativeHost.Tests/bin/Debug/ becomes
         // src/source/BCR_NativeHost/bin/Debug/. This depends on both projects sharing one output
         // layout.
         return AppContext.BaseDirectory.Replace(Path.Combine("tests", "BCR_NativeHost.Tests"), project) + name;
      }

      static readonly string Host = Built(Path.Combine("src", "source", "BCR_NativeHost"), "BCR_NativeHost");

      static Process Start(string file, string[] arguments, string certFile)
      {
         ProcessStartInfo info = new ProcessStartInfo(file, arguments)
         {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
         };
         if (certFile != null)
         {
            // The agent's certificate is self-signed. SSL_CERT_FILE, which OpenSSL reads as its
            // trust store, points the host's TLS at that PEM.
            info.Environment["SSL_CERT_FILE"] = certFile;
         }
         Process process = Process.Start(info);
         // Reading stderr asynchronously keeps a full error pipe from stalling the child.
         process.BeginErrorReadLine();
         return process;
      }

      [Fact]
      public void GenManifestWritesHostManifest()
      {
         string file = Path.GetTempFileName();
         Process host = Start(Host, new[] { "--genmanifest", file }, null);
         Assert.True(host.WaitForExit(30000));
         Assert.Equal(0, host.ExitCode);
         JsonElement manifest = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
         Assert.Equal("com.obrotro.vdiwebview", manifest.GetProperty("name").GetString());
         Assert.Equal("stdio", manifest.GetProperty("type").GetString());
         Assert.Equal(Host, manifest.GetProperty("path").GetString());
      }

      [Fact]
      public void UnreachableAgentExitsWith255()
      {
         Process host = Start(Host, new string[0], null);
         host.StandardInput.Close();
         Assert.True(host.WaitForExit(30000));
         // With nothing listening on 9001, the host ends with -1, which the exit status reports as
         // 255.
         Assert.Equal(255, host.ExitCode);
      }

      [Fact(Timeout = 120000)]
      public async Task RelaysMessagesBothWaysAndExitsOnZeroHeader()
      {
         string pem = Path.GetTempFileName();
         Process agent = Start(Built(Path.Combine("stubs", "WSAgent"), "WSAgent"), new[] { pem }, null);
         agent.BeginOutputReadLine();
         try
         {
            // Polls until the agent accepts TCP. The filter catches 150 failures, each followed by
            // a 200 ms sleep, for about 30 s in all; the next failure propagates.
            for (int tries = 0; ; tries++)
            {
               try
               {
                  using TcpClient probe = new TcpClient("localhost", 9001);
                  break;
               }
               catch (SocketException) when (tries < 150)
               {
                  Thread.Sleep(200);
               }
            }
            Process host = Start(Host, new string[0], pem);
            Stream input = host.StandardInput.BaseStream;
            Stream output = host.StandardOutput.BaseStream;
            foreach (int size in new[] { 10, 6000 })
            {
               byte[] message = Encoding.UTF8.GetBytes("{\"text\":\"" + new string('x', size) + "\"}");
               // Each frame is a 4-byte length in native byte order followed by the UTF-8 JSON,
               // and the reply must repeat both exactly.
               input.Write(BitConverter.GetBytes(message.Length));
               input.Write(message);
               input.Flush();
               byte[] header = new byte[4];
               await output.ReadExactlyAsync(header);
               Assert.Equal(message.Length, BitConverter.ToInt32(header));
               byte[] reply = new byte[message.Length];
               await output.ReadExactlyAsync(reply);
               Assert.Equal(message, reply);
            }
            // A zero length header asks the host to exit with 0.
            input.Write(new byte[4]);
            input.Flush();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(0, host.ExitCode);

            // An agent lost mid-session is a receive error: the host must not crash, and ends with -1 at end of stdin.
            host = Start(Host, new string[0], pem);
            input = host.StandardInput.BaseStream;
            input.Write(BitConverter.GetBytes(2));
            input.Write("{}"u8);
            input.Flush();
            // The six bytes are the 4-byte header plus the echoed "{}", which proves the session
            // is live before the agent is killed.
            await host.StandardOutput.BaseStream.ReadExactlyAsync(new byte[6]);
            agent.Kill();
            agent.WaitForExit();
            // Gives the host time to notice the lost connection before its stdin ends.
            Thread.Sleep(2000);
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(30000));
            Assert.Equal(255, host.ExitCode);
         }
         finally
         {
            agent.Kill();
            agent.WaitForExit();
         }
      }
   }
}
