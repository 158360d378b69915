// WSAgent stand-in: a plain replacement for the VDI WSAgent, which can't be had here.
// It makes a self-signed certificate for localhost, writes it as PEM to the file named by
// its first argument, serves wss://localhost:9001 with it, and sends each message back.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

RSA key = RSA.Create(2048);
CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(args[0], certificate.ExportCertificatePem());

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(9001, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
   WebSocket ws = await context.WebSockets.AcceptWebSocketAsync();
   byte[] buffer = new byte[65536];
   while (true)
   {
      MemoryStream message = new MemoryStream();
      WebSocketReceiveResult result;
      do
      {
         result = await ws.ReceiveAsync(buffer, CancellationToken.None);
         message.Write(buffer, 0, result.Count);
      }
      while (!result.EndOfMessage);
      if (result.MessageType == WebSocketMessageType.Close)
      {
         await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Agent Closing Connection", CancellationToken.None);
         return;
      }
      byte[] data = message.ToArray();
      Console.WriteLine("WSAgent message, Bytes: " + data.Length + ": " + Encoding.UTF8.GetString(data));
      await ws.SendAsync(data, result.MessageType, true, CancellationToken.None);
   }
});
app.Run();
