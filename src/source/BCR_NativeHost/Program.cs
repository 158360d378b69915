using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace BCR_NativeHost
{ 
   class Program
   {
      static Stream Input = Console.OpenStandardInput();
      static Stream Output = Console.OpenStandardOutput();

      /// <summary>
      /// Loops because Stream.Read may return fewer bytes than requested, and returns false as soon
      /// as a read yields zero, which on standard input means the stream has ended.
      /// </summary>
      static bool BlockingRead(Stream stream, byte[] msgBytes)
      {
         Log("Blocking Read:Enter, Bytes: " + msgBytes.Length.ToString());
         int bytesRead = 0;
         while (bytesRead < msgBytes.Length)
         {
            int res = stream.Read(msgBytes, bytesRead, msgBytes.Length - bytesRead);
            Log("Blocking Read:Bytes Read:: " + res.ToString());
            if (res <= 0)
            {
               return false;
            }
            bytesRead += res;
         }
         return true;
      }

      /// <summary>
      /// Reads exactly length bytes in chunks of at most 64 KiB, so a large declared length does
      /// not allocate a buffer of that size up front; for 100000 bytes the chunk is 65536 and the
      /// loop reads at least twice. Returns null if the stream ends early.
      /// </summary>
      static byte[] ReadMessage(Stream stream, UInt32 length)
      {
         byte[] chunk = new byte[Math.Min(length, 65536u)];
         using (MemoryStream ms = new MemoryStream())
         {
            long remaining = length;
            while (remaining > 0)
            {
               int res = stream.Read(chunk, 0, (int)Math.Min(remaining, chunk.Length));
               Log("Message Read:Bytes Read:: " + res.ToString());
               if (res <= 0)
               {
                  return null;
               }
               ms.Write(chunk, 0, res);
               remaining -= res;
            }
            return ms.ToArray();
         }
      }

      static void Log(string msg)
      {
         // Flushing after every line keeps log output in step with the frame traffic on standard
         // output.
         Console.Error.WriteLine(msg);
         Console.Error.Flush();
      }

      static int Main(string[] args)
      {
         System.Diagnostics.Trace.Listeners.Add(new
      System.Diagnostics.DefaultTraceListener());
         if (args.Length > 1 && args[0].ToLower().Equals("--genmanifest"))
         {
            String modfile = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            StreamWriter sw = new StreamWriter(args[1]);
            // Doubles each backslash so the Windows path is a valid JSON string value.
            modfile = modfile.Replace("\\", "\\\\");
            sw.WriteLine("{");
            sw.WriteLine("  \"name\": \"com.obrotro.vdiwebview\",");
            sw.WriteLine("  \"description\": \"VDIWebview\",");
            sw.WriteLine("  \"path\": \"{0}\",", modfile);
            sw.WriteLine("  \"type\": \"stdio\",");
            sw.WriteLine("  \"allowed_origins\": [");
            sw.WriteLine("    \"chrome-extension://EXTENSION_ID_1/\",");
            sw.WriteLine("    \"chrome-extension://EXTENSION_ID_2/\",");
            sw.WriteLine("    \"chrome-extension://EXTENSION_ID_3/\"");
            sw.WriteLine("  ]");
            sw.WriteLine("}");

            sw.Flush();
            sw.Close();
            return 0;
         }

         try
         {
            Log("C2HThread Connecting to WSAgent");
            ClientWebSocket ws = new ClientWebSocket();
            Task task = ws.ConnectAsync(new Uri("wss://localhost:9001"), CancellationToken.None);
            // Wait rethrows a failed connect as an exception, which the outer catch turns into
            // exit code -1.
            task.Wait();

            if (task.Status == TaskStatus.RanToCompletion)
            {
               Thread receiveThread = new Thread(() =>
               {
                  // Each receive takes at most 5120 bytes, so a longer message arrives as several
                  // fragments, which are collected in message until EndOfMessage.
                  ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[5120]);
                  WebSocketReceiveResult result = null;
                  List<byte[]> message = new List<byte[]>();
                  int messageLength = 0;

                  while (ws.State == WebSocketState.Open)
                  {
                     Log("C2HThread waiting for WS message");
                     try
                     {
                        result = ws.ReceiveAsync(buffer, CancellationToken.None).GetAwaiter().GetResult();
                     }
                     catch (Exception e)
                     {
                        Log("C2HThread WS receive error: " + e.Message);
                        break;
                     }
                     if (result.Count > 0)
                     {
                        Log("C2HThread WS message, Bytes: " + result.Count.ToString());
                        byte[] msg = new byte[result.Count];
                        if (buffer.Array != null)
                        {
                           // The fragment is copied out because the next ReceiveAsync overwrites
                           // the shared buffer.
                           Array.Copy(buffer.Array, msg, msg.Length);
                           message.Add(msg);
                           messageLength += result.Count;

                           if (!(result.EndOfMessage))
                           {
                              continue;
                           }
                        }
                     }
                     // A receive of zero bytes, such as a close frame, also reaches this point;
                     // the frame is written only while the socket is still open, and the collected
                     // fragments are reset either way.
                     if (ws.State == WebSocketState.Open)
                     {
                        Log("C2HThread forwarding WS message");
                        lock (Output)
                        { 
                           // The header is the sum of all fragment sizes and is written before the
                           // fragments, so the reader sees one length-prefixed message.
                           Output.Write(BitConverter.GetBytes(messageLength), 0, 4);
                           foreach (byte[] m in message)
                           {
                              Output.Write(m, 0, m.Length);
                              Output.Flush();
                           }
                        }
                     }
                     message.Clear();
                     messageLength = 0;
                  }
               });
               receiveThread.Start();

               byte[] headerBuffer = new byte[4];
               while (true)
               {
                  lock (Input)
                  {
                    // Blocking Receive from NHM
                     Log("NHMRead, waiting for 4 byte header");
                     if (BlockingRead(Input, headerBuffer))
                     {
                        UInt32 messageLength = BitConverter.ToUInt32(headerBuffer, 0);
                        // Because the value is unsigned, this is true only for zero, so a
                        // zero-length header ends the loop the same way end of input does.
                        if (messageLength <= 0)
                           break;
                        Log("NHMRead, waiting for Message, Bytes: " + messageLength.ToString());
                        byte[] data = ReadMessage(Input, messageLength);
                        if (data != null)
                        {
                           Log("NHMRead, forwarding message to WS");
                           // The send is awaited before the next header is read, so messages reach
                           // the socket in input order.
                           ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                           continue;
                        }
                     }
                     break;
                  }
               }

               Log("NHMRead, Closing WS connection");
               // Closing moves the socket out of the Open state, which lets the receiving thread's
               // loop end so that Join can return.
               ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client Closing Connection", CancellationToken.None).Wait();
               Log("NHMRead, waiting for WS thread to finish");
               receiveThread.Join();
               Log("NHMRead, Exiting NHM Application");
            }
         }
         catch (Exception)
         {
            return -1;
         }
         return 0;
      }
   }
}
