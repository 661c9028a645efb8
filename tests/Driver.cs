/*
 * Starts webSocketDrv as its own dotnet process in a new temporary folder, whose config.txt points
 * the three serial ports at Device pseudo-terminals and the WebSocket port at a free loopback
 * port. The constructor waits for the display's first bytes before it connects. If either step
 * fails, it calls Dispose itself, so the process and the folder do not outlive a failed start.
 * Tests then use send to get the reply to one message and next to get a device's next printed
 * line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Devices;
using Xunit;

namespace webSocketDrv.Tests
{
    // webSocketDrv started as its users start it, in a folder of its own with a config.txt, beside the device stand-ins.
    public class Driver : IDisposable
    {
        public readonly Device display, scale, cashReg;
        private readonly string folder = Directory.CreateTempSubdirectory("webSocketDrv").FullName;
        private readonly Process program;
        private readonly ClientWebSocket client = new ClientWebSocket();

        public Driver(string scaleType = "ELZAB", string weight = "01.250", string status = "00/00/00", string scalePort = null)
        {
            display = new Device("display", Path.Combine(folder, "display"), null);
            scale = new Device(scaleType, Path.Combine(folder, "scale"), weight);
            cashReg = new Device("cashreg", Path.Combine(folder, "cashreg"), status);
            // Binding port 0 makes the system choose a free port, which is read back and then
            // released so that webSocketDrv can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // When scalePort is given it changes only comportScale, so the scale Device still
            // exists but webSocketDrv is sent to the other path.
            File.WriteAllLines(Path.Combine(folder, "config.txt"), new[] {
                "webSocketPort=" + port, "comportCustDisp=" + Path.Combine(folder, "display"),
                "comportScale=" + (scalePort ?? Path.Combine(folder, "scale")), "comportCashReg=" + Path.Combine(folder, "cashreg"),
                "custDispProtocol=elzabSerial", "scaleProtocol=elzabSerial", "cashRegProtocol=elzabSerial", "cashRegType=elzab",
                "scaleType=" + scaleType, "custDispType=2LINE", "websockPrefix=cd", "timeoutsec=60" });
            // The working folder is the temporary one where this config.txt lies, and the dll is
            // taken from beside the test assembly.
            program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "webSocketDrv.dll")) { WorkingDirectory = folder });
            try
            {
                // The server listens before the display gets its start bytes.
                Assert.Equal("02-05-46-3E-03", next(display));
                client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string send(string message)
        {
            using CancellationTokenSource wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // One token limits both the send and the whole reply to 30 seconds. Frames are joined
            // until EndOfMessage, and only the first complete message after the send is returned.
            client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, wait.Token).Wait();
            byte[] buffer = new byte[4096];
            MemoryStream reply = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = client.ReceiveAsync(buffer, wait.Token).Result;
                reply.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(reply.ToArray());
        }

        public static string next(Device device)
        {
            Assert.True(device.printed.TryTake(out string line, TimeSpan.FromSeconds(30)), "the device printed nothing");
            return line;
        }

        public void Dispose()
        {
            client.Dispose();
            program.Kill();
            program.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
