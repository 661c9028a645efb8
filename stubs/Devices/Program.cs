// Stands in for the three serial devices that webSocketDrv drives: the customer display, the scale (ELZAB, TEM
// or ELICOM) and the Elzab cash register. Each is a pseudo-terminal whose slave is linked at the path that
// config.txt names, answered on its master end in the layouts that webSocketDrv writes and parses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Devices
{
    public class Device
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);
        [DllImport("libc", SetLastError = true)]
        private static extern int read(int fd, byte[] buffer, int count);
        [DllImport("libc", SetLastError = true)]
        private static extern int write(int fd, byte[] buffer, int count);
        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        private const int clocal = 0x800;
        private readonly string kind, answer;
        private readonly int master, slave;
        private readonly List<byte> received = new List<byte>();
        private static readonly Encoding w1253;

        // What the device prints, one entry a line, for whoever watches it.
        public readonly BlockingCollection<string> printed = new BlockingCollection<string>();
        // A fault to show: "off" answers nothing; the cash register may also be "enquiry refused", "packet unanswered",
        // "packet refused" or "frame late" (its answer comes after the ACK), an ELZAB scale "marker wrong".
        public string fault = "";

        static Device()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            w1253 = Encoding.GetEncoding("windows-1253");
        }

        // kind: display, ELZAB, TEM, ELICOM or cashreg; answer: the weight that a scale shows, or the cash register's status.
        public Device(string kind, string path, string answer)
        {
            this.kind = kind;
            this.answer = answer;
            byte[] name = new byte[256];
            if (openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastPInvokeError());
            byte[] termios = new byte[64];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            File.Delete(path);
            File.CreateSymbolicLink(path, Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
            new Thread(listen) { IsBackground = true }.Start();
        }

        private void listen()
        {
            byte[] buffer = new byte[1024];
            int count;
            while ((count = read(master, buffer, buffer.Length)) > 0)
            {
                received.AddRange(buffer.Take(count));
                if (fault != "off")
                    handle();
                releaseParity();
            }
        }

        // Once webSocketDrv has set even parity, its next open of the terminal fails unless the settings changed in between.
        private void releaseParity()
        {
            byte[] termios = new byte[64];
            tcgetattr(slave, termios);
            BitConverter.GetBytes(BitConverter.ToInt32(termios, 8) & ~clocal).CopyTo(termios, 8);
            tcsetattr(slave, 0, termios);
        }

        private void handle()
        {
            switch (kind)
            {
                case "display":
                    showLines();
                    break;
                case "ELZAB":
                    if (take(new byte[] { 0x1B, 0x4D, 0x03, 0x71, 0x0A }))
                        send(new byte[] { fault == "marker wrong" ? (byte)0x3F : (byte)0x20, 0x20 }.Concat(Encoding.ASCII.GetBytes(answer.PadLeft(6))).Append((byte)0x0D).ToArray());
                    break;
                case "TEM":
                    if (take(Encoding.ASCII.GetBytes("98000001\r\n")))
                        send(Encoding.ASCII.GetBytes("980" + answer.PadLeft(5) + "\r\n"));
                    break;
                case "ELICOM":
                    if (take(new byte[] { 0xAA }))
                        send(Convert.FromHexString(new string(answer.Where(char.IsDigit).ToArray()).PadLeft(6, '0')));
                    break;
                case "cashreg":
                    answerPackets();
                    break;
            }
        }

        // A request that the buffer ends with is printed and taken out.
        private bool take(byte[] request)
        {
            if (received.Count < request.Length || !received.Skip(received.Count - request.Length).SequenceEqual(request))
                return false;
            print(BitConverter.ToString(received.ToArray()));
            received.Clear();
            return true;
        }

        // ESC 'U' line 1 ESC 'D' line 2 CR shows two lines of 20 characters; other bytes are printed as they come.
        private void showLines()
        {
            int start = Enumerable.Range(0, received.Count).FirstOrDefault(i => received[i] == 0x1B && i + 1 < received.Count && received[i + 1] == 0x55, received.Count);
            if (start > 0)
            {
                print(BitConverter.ToString(received.Take(start).ToArray()));
                received.RemoveRange(0, start);
            }
            if (received.Count < 45 || received[22] != 0x1B || received[23] != 0x44 || received[44] != 0x0D)
                return;
            print("line 1 [" + w1253.GetString(received.ToArray(), 2, 20) + "]");
            print("line 2 [" + w1253.GetString(received.ToArray(), 24, 20) + "]");
            received.RemoveRange(0, 45);
        }

        // ENQ is answered with ACK; a packet STX data checksum ETX with ACK and the status packet, or with NAK.
        private void answerPackets()
        {
            while (received.Count > 0)
            {
                if (received[0] == 0x05)
                    send(new byte[] { fault == "enquiry refused" ? (byte)0x15 : (byte)0x06 });
                if (received[0] != 0x02)
                {
                    received.RemoveAt(0);
                    continue;
                }
                int end = received.IndexOf(0x03);
                if (end < 0)
                    return;
                byte[] data = received.Skip(1).Take(end - 3).ToArray();
                string sum = Encoding.ASCII.GetString(received.ToArray(), end - 2, 2);
                received.RemoveRange(0, end + 1);
                print(w1253.GetString(data));
                if (sum != checksum(data) || fault == "packet refused")
                    send(new byte[] { 0x15 });
                else if (fault != "packet unanswered")
                {
                    byte[] status = Encoding.ASCII.GetBytes(answer);
                    send(new byte[] { 0x06 });
                    if (fault == "frame late")
                        Thread.Sleep(800);
                    send(new byte[] { 0x02 }.Concat(status).Concat(Encoding.ASCII.GetBytes(checksum(status))).Append((byte)0x03).ToArray());
                }
            }
        }

        private static string checksum(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data)
                sum += b;
            return (sum % 100).ToString("00");
        }

        private void send(byte[] bytes)
        {
            write(master, bytes, bytes.Length);
        }

        private void print(string line)
        {
            Console.WriteLine(kind + ": " + line);
            printed.Add(line);
        }
    }

    internal class Program
    {
        // Devices <display path> <scale path> <cash register path> <scale type> <weight> [status] [scale fault] [cash register fault]
        static void Main(string[] args)
        {
            new Device("display", args[0], null);
            new Device(args[3], args[1], args[4]) { fault = args.Length > 6 ? args[6] : "" };
            new Device("cashreg", args[2], args.Length > 5 ? args[5] : "00/00/00") { fault = args.Length > 7 ? args[7] : "" };
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
