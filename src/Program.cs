/*
 * Runs a local WebSocket server that turns short text requests into serial-port commands for a
 * customer display, a scale or a cash register, and sends a text answer back. Main sets the
 * control bytes, loads config.txt into appConfig, starts the server and then idles. Each received
 * message is stored in appData, and its first two characters choose a handler. The handler builds
 * the device's port from appConfig, opens it, builds and sends the command, reads the device's
 * answer, closes the port and replies on the same connection. Every failure goes back to the
 * client as a string starting with "ERROR:", and handlers look for that marker to skip the send
 * step. recBuffer and commandBytes are static and carry bytes from one step of an exchange to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Net;
using StackExchange.NetGain;
using StackExchange.NetGain.WebSockets;
using System.IO;
using System.Linq;
using System.Threading;

namespace webSocketDrv
{
    /// <summary>
    /// All state is static, so the WebSocket callback and Main share the same fields without
    /// passing any objects around.
    /// </summary>
    internal class Program
    {
        #region Private Variables
        /// <summary>
        /// Each control byte sits in a one-element array so it can be passed straight to
        /// SerialPort.Write(buffer, 0, 1). Main fills them before any serial traffic; until then
        /// they are zero.
        /// </summary>
        private static byte[] nack = new byte[1];
        private static byte[] enq = new byte[1];
        private static byte[] ack = new byte[1];
        private static byte[] stx = new byte[1];
        private static byte[] etx = new byte[1];
        private static byte[] lf = new byte[1];
        private static byte[] cr = new byte[1];
        private static byte[] elicomCmd = new byte[1];

        /// <summary>
        /// Kept in static fields so the server stays referenced while Main sleeps forever.
        /// </summary>
        private static IPEndPoint endPoint;
        private static TcpServer server;
        private static string cmdTitle;
        /// <summary>
        /// Set once at startup by checkTitle. While false, handlePrefix sends every request to the
        /// default reply.
        /// </summary>
        private static bool titleOk = false;
        /// <summary>
        /// One budget shared by polls and retries. Each 500 ms poll adds to it, so one phase of an
        /// exchange waits about 10 × 500 ms at most before it gives up.
        /// </summary>
        private static int maxTries = 10;
        /// <summary>
        /// The framed cash-register packet, built by sendCashRegCommand and written on every retry
        /// of the data phase.
        /// </summary>
        private static byte[] commandBytes;
        /// <summary>
        /// The last bytes read from a device. validateAnswer continues from whatever
        /// sendCashRegCommand left here, so the two must run in that order.
        /// </summary>
        private static byte[] recBuffer;
        #endregion

        static void Main(string[] args)
        {
            // Must come before any Encoding.GetEncoding("windows-1253") call. On .NET Core that
            // code page is only available once this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            cmdTitle = "webSocketDrv ver 1.0 by DemoDevices S.A. Tel. 30.2105550299";
            Console.Title = cmdTitle;
            // STX and ETX frame cash-register packets, and ENQ/ACK is the handshake that
            // sendCashRegCommand uses before it sends data.
            stx[0] = 0x02;
            etx[0] = 0x03;
            enq[0] = 0x05;
            ack[0] = 0x06;
            nack[0] = 0x15;
            lf[0] = 0x0A;
            cr[0] = 0x0D;
            elicomCmd[0] = 0xAA;


            // Checked before anything else. Its result stays fixed for the life of the process.
            titleOk = checkTitle();
            // Has to run before prepareWebSocket, because the listening port comes from
            // appConfig.webSocketPort. A missing config.txt throws here and ends the program.
            readConfig();
            // Starts false so the first display request sends the character-set definition.
            appData.custDispDefCharsSet = false;

            prepareWebSocket();
            prepareCustDisp();
            // Keeps the process alive. Requests are served through the server's Received event,
            // not by this thread.
            while (true)
                Thread.Sleep(1000);
        }

        #region Private Functions
        /// <summary>
        /// Adds up the bytes of cmdTitle and compares the total with a fixed value. Any edit to the
        /// title text changes the sum, and the program then answers every request with the default
        /// reply.
        /// </summary>
        private static bool checkTitle()
        {
            byte[] baTitle = System.Text.Encoding.Default.GetBytes(cmdTitle);
            int testSum = 0;
            for (int i = 0; i < baTitle.Length; i++)
                testSum += Convert.ToInt32(baTitle[i]);

            if (testSum == 4492)
                return true;

            return false;
        }

        /// <summary>
        /// Listens on the loopback address only, so only local clients can connect. A non-numeric
        /// webSocketPort makes Convert.ToInt32 throw, and the program stops at startup.
        /// </summary>
        private static void prepareWebSocket()
        {
            // prepare server to listen app
            endPoint = new IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), Convert.ToInt32(appConfig.webSocketPort));

            server = new TcpServer();

            // Makes the server negotiate WebSocket framing on incoming connections, so Received
            // delivers decoded messages.
            server.ProtocolFactory = WebSocketsSelectorProcessor.Default;

            // NetGain closes a connection after 60 seconds without traffic.
            server.ConnectionTimeoutSeconds = 60;

            server.Start("test", endPoint);
            server.Received += Server_Received;

        }

        /// <summary>
        /// If a display port is configured, sends one STX ENQ 'F' '&gt;' ETX frame to it at
        /// startup. Every exception is swallowed, so a missing or busy display never stops startup.
        /// The using declaration closes the port again even if Write throws.
        /// </summary>
        private static void prepareCustDisp()
        {
            try
            {
                if (appConfig.comPortCustDisp.Trim() != "")
                {
                    using SerialPort custDispSer = setCustDispSerial(appConfig.comPortCustDisp);
                    custDispSer.Open();

                    byte[] dispBytes = new byte[5] {stx[0], enq[0], (byte)'F', (byte)'>', etx[0]};
                    custDispSer.Write(dispBytes, 0, dispBytes.Length);
                    custDispSer.BaseStream.Flush();

                    custDispSer.Close();

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cast expects a text frame; any other payload throws here. The connection and context
        /// are stored so that sendReply can answer the client that sent this message.
        /// </summary>
        private static void Server_Received(Message obj)
        {
            appData.inString = (string)obj.Value;
            appData.webSockConnection = obj.Connection;
            appData.webSockContext = obj.Context;
            handlePrefix();
        }

        /// <summary>
        /// Resolves the file against the current working directory, not the folder of the
        /// executable.
        /// </summary>
        private static void readConfig()
        {
            processConfig(File.ReadAllLines(Path.Combine(Environment.CurrentDirectory, "config.txt")));
        }

        /// <summary>
        /// "cd" goes to the display, "sc" to the scale and "cr" to the cash register. A message
        /// shorter than two characters makes Substring throw.
        /// </summary>
        private static void handlePrefix()
        {
            string messagePrefix = appData.inString.Substring(0, 2);

            // "@1" matches no case, so a failed title check always lands in handleDefault.
            if (!titleOk)
                messagePrefix = "@1";

            switch (messagePrefix)
            {
                case "cd":
                    handleCustDisp();
                    break;
                case "sc":
                    handleScale();
                    break;
                case "cr":
                    handleCashReg();
                    break;
                default:
                    handleDefault();
                    break;

            }

        }

        /// <summary>
        /// Opens the port and discards any stale buffered bytes. It sends the character-set
        /// definition once per process, waits 300 ms, and then builds and sends the command only
        /// when the protocol is "elzabSerial". With any other protocol the reply is an empty
        /// string. A failure to open the port is caught and returned as "ERROR:".
        /// </summary>
        private static void handleCustDisp()
        {
            string dispAnswer = "";
            SerialPort custDispSer = setCustDispSerial(appConfig.comPortCustDisp);
            try
            {
                custDispSer.Open();
                custDispSer.DiscardInBuffer();
                custDispSer.DiscardOutBuffer();
                // defineGreekCharSet sets this flag, so later requests skip the definition.
                if (!appData.custDispDefCharsSet)
                {

                    defineGreekCharSet(custDispSer);

                }

                System.Threading.Thread.Sleep(300);
                if (appConfig.custDispProtocol == "elzabSerial")
                {
                    string custDispCmd = getCustDispCommand();
                    // getCustDispCommand rejects a request by returning text that contains
                    // "ERROR:". That text becomes the reply, and nothing further goes to the
                    // device.
                    if (custDispCmd.IndexOf("ERROR:") > -1)
                        dispAnswer = custDispCmd;
                    else
                        dispAnswer = sendCustDispCommand(custDispSer, custDispCmd);
                }

                custDispSer.Close();
                sendReply(dispAnswer);

            }
            catch (Exception e)
            {
                if (custDispSer.IsOpen)
                    custDispSer.Close();
                sendReply("ERROR:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Same flow as the display handler, but with a 1000 ms settle delay. getScaleCommand
        /// returns an empty string for a valid request; that string has no "ERROR:", so it passes
        /// through to sendScaleCommand.
        /// </summary>
        private static void handleScale()
        {
            string scaleAnswer = "";
            SerialPort scaleSer = setScaleSerial(appConfig.comportScale);
            try
            {
                scaleSer.Open();
                scaleSer.DiscardInBuffer();
                scaleSer.DiscardOutBuffer();

                System.Threading.Thread.Sleep(1000);
                if (appConfig.scaleProtocol == "elzabSerial")
                {
                    string scaleCmd = getScaleCommand();
                    if (scaleCmd.IndexOf("ERROR:") > -1)
                        scaleAnswer = scaleCmd;
                    else
                        scaleAnswer = sendScaleCommand(scaleSer, scaleCmd);
                }


                scaleSer.Close();
                sendReply(scaleAnswer);

            }
            catch (Exception e)
            {
                if (scaleSer.IsOpen)
                    scaleSer.Close();
                sendReply("ERROR:" + e.Message.ToString());
            }
        }

        /// <summary>
        /// Uses the fixed 9600 8N1 settings from setSerialPort, whatever cashRegType is. The
        /// command is built before anything is sent, so a malformed request never reaches the
        /// device.
        /// </summary>
        private static void handleCashReg()
        {
            string cashRegAnswer = "";
            SerialPort cashRegSer = setSerialPort(appConfig.comportCashReg);
            try
            {
                cashRegSer.Open();
                cashRegSer.DiscardInBuffer();
                cashRegSer.DiscardOutBuffer();
                if (appConfig.cashRegProtocol == "elzabSerial")
                {
                    string cashRegCmd = getCashRegCommand();
                    if (cashRegCmd.IndexOf("ERROR:") > -1)
                        cashRegAnswer = cashRegCmd;
                    else
                        cashRegAnswer = sendCashRegCommand(cashRegSer, cashRegCmd);
                }

                cashRegSer.Close();
                sendReply(cashRegAnswer);

            }
            catch (Exception e)
            {
                if (cashRegSer.IsOpen)
                    cashRegSer.Close();
                sendReply("ERROR:" + e.Message.ToString());
            }


        }

        private static void handleDefault()
        {

            sendReply("None of the prefixes received");
        }

        /// <summary>
        /// Answers on the connection and context captured from the most recently received message.
        /// </summary>
        private static void sendReply(string replyStr)
        {
            appData.webSockConnection.Send(appData.webSockContext, replyStr);
        }

        /// <summary>
        /// After the "cd" prefix it expects "DT", then one separator character, then
        /// "align1~text1~align2~text2". For example, "cdDT:l~HELLO~r~WORLD" becomes
        /// "l~HELLO~r~WORLD" and splits into l, HELLO, r, WORLD. Both alignment fields are looked
        /// up in "lr". With fewer than three '~' fields, or a body shorter than two characters, an
        /// exception is thrown, and handleCustDisp catches it.
        /// </summary>
        private static string getCustDispCommand()
        {
            string acceptedCmds = "lr";
            bool cmdOk = false;
            string cmd = appData.inString.Substring(2);
            string sndCmd = "";
            if (cmd.Substring(0, 2) == "DT")
            {
                cmd = cmd.Substring(3);
                string[] parsedCmd = cmd.Split(new char[] {'~'});
                if (acceptedCmds.IndexOf(parsedCmd[0]) > -1 && acceptedCmds.IndexOf(parsedCmd[2]) > -1)
                    cmdOk = true;
                if (cmdOk)
                    sndCmd = cmd;
            }

            if (cmdOk)
                return sndCmd;
            else
                return "ERROR: Άγνωστη Εντολή";

        }

        /// <summary>
        /// Compares the display type case-insensitively. Any type other than 2LINE sends nothing
        /// and returns an empty string.
        /// </summary>
        private static string sendCustDispCommand(SerialPort custDispSer, string command)
        {
            string reply = "";
            if (appConfig.custDispType.ToUpper() == "2LINE")
            {
                reply = sendTo2Line(custDispSer, command);

            }
            return reply;
        }

        private static string sendTo2Line(SerialPort custDispSer, string cdCommand)
        {
            string retVal = "";
            string line1 = "", line2 = "";
            List<byte> cmdBytes = new List<byte>();

            try
            {

                string[] cmdParams = cdCommand.Split(new char[] {'~'});

                if (cmdParams[1].Length > 20)
                    cmdParams[1] = cmdParams[1].Substring(0, 20);
                if (cmdParams[3].Length > 20)
                    cmdParams[3] = cmdParams[3].Substring(0, 20);

                // An alignment of "l" pads on the right, so the text is left-aligned. Anything
                // else pads on the left, so the text is right-aligned. For example, "HELLO" with
                // "r" becomes 15 spaces followed by HELLO.
                if (cmdParams[1].Length < 20)
                    if (cmdParams[0] == "l")
                        line1 = cmdParams[1].PadRight(20, ' ');
                    else
                        line1 = cmdParams[1].PadLeft(20, ' ');
                else
                    line1 = cmdParams[1];

                if (cmdParams[3].Length < 20)
                    if (cmdParams[2] == "l")
                        line2 = cmdParams[3].PadRight(20, ' ');
                    else
                        line2 = cmdParams[3].PadLeft(20, ' ');
                else
                    line2 = cmdParams[3];

                cmdBytes.Add(0x1B);
                cmdBytes.Add(0x55);
                byte[] line1Bytes = getTextBytes(line1);
                for (int i = 0; i < line1Bytes.Length; i++)
                    cmdBytes.Add(line1Bytes[i]);

                cmdBytes.Add(0x1B);
                cmdBytes.Add(0x44);
                byte[] line2Bytes = getTextBytes(line2);
                for (int i = 0; i < line2Bytes.Length; i++)
                    cmdBytes.Add(line2Bytes[i]);

                cmdBytes.Add(cr[0]);

                byte[] sndBytes = cmdBytes.ToArray();

                custDispSer.Write(sndBytes, 0, sndBytes.Length);

                retVal = "OK";
            }
            catch (TimeoutException)
            {
                retVal = "ERROR: Δεν υπάρχει επικοινωνία με την Οθόνη Πελάτη";
            }
            catch (Exception ex)
            {
                retVal = "ERROR: " + ex.Message.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Uppercases the text and converts it to windows-1253, so each Greek or Latin letter
        /// becomes one byte. A character with no windows-1253 mapping becomes the encoding's
        /// replacement character.
        /// </summary>
        private static byte[] getTextBytes(string cmd)
        {
            string testStr = cmd.ToUpper();
            Encoding w1253 = Encoding.GetEncoding("windows-1253");
            Encoding utf8 = Encoding.UTF8;
            byte[] utf8Bytes = utf8.GetBytes(testStr);
            return Encoding.Convert(utf8, w1253, utf8Bytes);
        }

        /// <summary>
        /// Only "GW" after the prefix is accepted. The empty result carries no command, because the
        /// request bytes depend on the scale type.
        /// </summary>
        private static string getScaleCommand()
        {
            if (appData.inString.Substring(2) == "GW")
                return "";

            return "ERROR: Άγνωστη Εντολή";
        }

        /// <summary>
        /// Chooses the protocol by the exact scaleType value. An unmatched type returns an empty
        /// string, and that empty string goes back as the reply.
        /// </summary>
        private static string sendScaleCommand(SerialPort scaleSer, string command)
        {
            string reply = "";
            switch (appConfig.scaleType)
            {
                case "ELZAB":
                    reply = sendToElzab(scaleSer);
                    break;
                case "TEM":
                    reply = sendToTem(scaleSer);
                    break;
                case "ELICOM":
                    reply = sendToElicom(scaleSer);
                    break;
            }
            return reply;
        }

        /// <summary>
        /// Sends a fixed 5-byte request and checks BytesToRead every 500 ms. Each poll and each
        /// rejected answer counts against maxTries. A reply that starts with 0x20 is accepted, and
        /// the six bytes from offset 2 are returned as text. A reply shorter than 8 bytes makes
        /// Array.Copy throw, which comes back as "ERROR: " plus the message.
        /// </summary>
        private static string sendToElzab(SerialPort scaleSer)
        {
            int dataLength = 0, tries = 0;
            byte[] rqstCmd = new byte[] {0x1B, 0x4D, 0x03, 0x71, 0x0A};
            try
            {
                
                string retVal = "";
                while (tries < maxTries)
                {
                    dataLength = 0;
                    scaleSer.Write(rqstCmd, 0, rqstCmd.Length);
                    scaleSer.BaseStream.Flush();

                    while (dataLength == 0)
                    {
                        System.Threading.Thread.Sleep(500);
                        dataLength = scaleSer.BytesToRead;
                        tries++;
                        if(tries > maxTries)
                            break;
                        
                    }

                    if (dataLength > 0)
                    {
                        recBuffer = new byte[dataLength];
                        scaleSer.Read(recBuffer, 0, dataLength);
                        if(recBuffer[0] == 0x20)
                            break;
                        tries++;
                    }
                    else
                        tries++;

                    
                }

                // tries at or above maxTries means the budget ran out without an accepted reply.
                if (tries >= maxTries)
                    retVal = "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
                else
                {
                    byte[] weightBytes = new byte[6];
                    Array.Copy(recBuffer, 2, weightBytes, 0, 6);
                    retVal = System.Text.Encoding.Default.GetString(weightBytes);
                }
                return retVal;

            }
            catch (TimeoutException)
            {
                return "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message.ToString();
            }
        }

        /// <summary>
        /// Sends the ASCII request "98000001\r\n" and takes the first bytes that arrive without
        /// checking them. It returns the five characters starting at index 3. A reply shorter than
        /// 8 characters makes Substring throw, which is returned as "ERROR: " plus the message.
        /// </summary>
        private static string sendToTem(SerialPort scaleSer)
        {
            int dataLength = 0, tries = 0;
            byte[] rqstCmd = System.Text.Encoding.Default.GetBytes("98000001\r\n");
            try
            {

                string retVal = "";
                while (tries < maxTries)
                {
                    scaleSer.Write(rqstCmd, 0, rqstCmd.Length);
                    scaleSer.BaseStream.Flush();

                    while (dataLength == 0)
                    {
                        System.Threading.Thread.Sleep(500);
                        dataLength = scaleSer.BytesToRead;
                        tries++;
                        if (tries > maxTries)
                            break;

                    }

                    if (dataLength > 0)
                    {
                        recBuffer = new byte[dataLength];
                        scaleSer.Read(recBuffer, 0, dataLength);
                        break;
                    }
                }

                if (tries > maxTries)
                    retVal = "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
                else
                    retVal = System.Text.Encoding.Default.GetString(recBuffer).Substring(3, 5);
                return retVal;

            }
            catch (TimeoutException)
            {
                return "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message.ToString();
            }
        }

        /// <summary>
        /// Sends the single elicomCmd byte and returns the first three reply bytes as uppercase
        /// hex. For example, 0x01 0x2A 0x50 gives "01-2A-50" from BitConverter, and "012A50" once
        /// the dashes are removed. A reply shorter than three bytes throws inside the loop, and the
        /// caller gets "ERROR: " plus the message.
        /// </summary>
        private static string sendToElicom(SerialPort scaleSer)
        {
            int dataLength = 0, tries = 0;
            try
            {

                string retVal = "";
                while (tries < maxTries)
                {
                    scaleSer.Write(elicomCmd, 0, 1);
                    scaleSer.BaseStream.Flush();

                    while (dataLength == 0)
                    {
                        System.Threading.Thread.Sleep(500);
                        dataLength = scaleSer.BytesToRead;
                        tries++;
                        if (tries > maxTries)
                            break;

                    }

                    if (dataLength > 0)
                    {
                        recBuffer = new byte[dataLength];
                        scaleSer.Read(recBuffer, 0, dataLength);
                        break;
                    }
                }

                if (tries > maxTries)
                    retVal = "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
                else
                {
                    byte[] weightHexBytes = new byte[3];
                    for (int i = 0; i < 3; i++)
                        weightHexBytes[i] = recBuffer[i];

                    retVal = BitConverter.ToString(weightHexBytes).Replace("-", string.Empty);
                }
                return retVal;

            }
            catch (TimeoutException)
            {
                return "ERROR: Δεν υπάρχει επικοινωνία με την ζυγαριά";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message.ToString();
            }
        }

        /// <summary>
        /// Turns every '/' in the request into '\' before splitting on '~'. Because '/' separates
        /// the fields of the command built below, text from the client can never add extra fields.
        /// The first field picks the command. Too few fields throw IndexOutOfRangeException, which
        /// is caught and returned as an error string.
        /// </summary>
        private static string getCashRegCommand()
        {
            string[] cmdParams = appData.inString.Replace('/', '\\').Substring(2).Split(new char[] { '~' });
            string fullCmd, selArtName, artName18a, artName18b;
            try
            {
                fullCmd = "";
                selArtName = "";
                artName18a = "";
                artName18b = "";
                switch (cmdParams[0])
                {
                    case "11":
                        fullCmd = "1/" + cmdParams[1] + "/";
                        break;
                    // The name is cut to 36 characters and split into two 18-character parts. For
                    // a 25-character name, part a holds characters 0–17 and part b the last 7. If
                    // field 2 is blank, part b takes its place.
                    case "SL":
                        selArtName = cmdParams[1];
                        if (selArtName.Length > 36)
                            selArtName = selArtName.Substring(0, 36);
                        if (selArtName.Length > 18)
                        {
                            artName18a = selArtName.Substring(0, 18);
                            artName18b = selArtName.Substring(18);
                        }
                        else
                            artName18a = selArtName;
                        if (cmdParams[2].Trim() == "")
                            cmdParams[2] = artName18b;
                        fullCmd = "3/S/" + artName18a + "/" + cmdParams[2] + "/" + cmdParams[3] + "/" + cmdParams[4] + "/" + cmdParams[5] + "/" + cmdParams[6] + "/";
                        break;
                    case "RF":
                        fullCmd = "3/R/" + cmdParams[1] + "/" + cmdParams[2] + "/" + cmdParams[3] + "/" + cmdParams[4] + "/" + cmdParams[5] + "/" + cmdParams[6] + "/";
                        break;
                    // The four discount codes differ only in their fixed label text and in the
                    // last two flag fields: 0/0, 0/1, 1/0 and 1/1.
                    case "D%":
                        fullCmd = "4/" + cmdParams[1] + "/ΕΚΠΤΩΣΗ %//0/0/0/";
                        break;
                    case "DE":
                        fullCmd = "4/" + cmdParams[1] + "/ΕΚΠΤΩΣΗ $//0/0/1/";
                        break;
                    case "T%":
                        fullCmd = "4/" + cmdParams[1] + "/ΕΚΠΤΩΣΗ ΜΣ %//0/1/0/";
                        break;
                    case "TE":
                        fullCmd = "4/" + cmdParams[1] + "/ΕΚΠΤΩΣΗ ΜΣ $//0/1/1/";
                        break;
                    case "CM":
                        fullCmd = "j/1/" + cmdParams[1] + "/" + cmdParams[2] + "/" + cmdParams[3] + "/ /";
                        break;
                    case "CR":
                        fullCmd = "5/" + cmdParams[1] + "/" + cmdParams[2] + "/" + cmdParams[3] + "////";
                        break;
                    default:
                        fullCmd = "ERROR: Άγνωστη Εντολή";
                        break;
                }
                return fullCmd;
            }
            catch
            {
                return "ERROR: Λάθος στην εντολή";                
            }
        }

        /// <summary>
        /// Works in two phases. First it sends ENQ until a reply starts with ACK. Then it sends the
        /// framed packet until that is ACKed too, and validateAnswer and parseData turn the
        /// device's data frame into the reply. The command is converted to windows-1253 before
        /// framing, so the checksum covers the bytes the device actually receives. tries is reset
        /// between the two phases.
        /// </summary>
        private static string sendCashRegCommand(SerialPort cashRegSer, string command)
        {
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(command);
            commandBytes = getFinalPacket(Encoding.Convert(System.Text.Encoding.UTF8, Encoding.GetEncoding("windows-1253"),dataBytes));
            int dataLength = 0, tries = 0;
            try
            {
                string retVal = "";
                while (tries < maxTries)
                {
                    dataLength = 0;
                    cashRegSer.Write(enq, 0, 1);
                    cashRegSer.BaseStream.Flush();

                    while (dataLength == 0)
                    {
                        System.Threading.Thread.Sleep(500);
                        dataLength = cashRegSer.BytesToRead;
                        tries++;
                        if (tries > maxTries)
                            break;
                    }

                    if (dataLength > 0)
                    {
                        recBuffer = new byte[dataLength];
                        cashRegSer.Read(recBuffer, 0, dataLength);
                        if (recBuffer[0] == ack[0])
                            break;
                        tries++;
                    }
                    else
                        tries++;
                }

                if (tries >= maxTries)
                    retVal = "ERROR: Δεν υπάρχει επικοινωνία με την ταμειακή μηχανή";
                else
                {
                    tries = 0;
                    dataLength = 0;
                    while (tries < maxTries)
                    {
                        dataLength = 0;
                        cashRegSer.Write(commandBytes, 0, commandBytes.Length);
                        while (dataLength == 0)
                        {
                            System.Threading.Thread.Sleep(500);
                            dataLength = cashRegSer.BytesToRead;
                            tries++;
                            if (tries > maxTries)
                                break;
                        }
                        // If nothing arrived, the inner loop has already pushed tries past
                        // maxTries. For example, 11 empty polls leave tries at 11, so the check
                        // below reports no communication.
                        if (dataLength == 0)
                            break;

                        recBuffer = new byte[dataLength];
                        cashRegSer.Read(recBuffer, 0, dataLength);

                        // Only the first byte is compared. Any bytes after the ACK stay in
                        // recBuffer, and validateAnswer reads on from them.
                        if (recBuffer[0] == ack[0])
                            break;

                        tries++;
                    }
                    if (tries >= maxTries)
                        retVal = "ERROR: Δεν υπάρχει επικοινωνία με την ταμειακή μηχανή";
                    else
                    {
                        retVal = validateAnswer(cashRegSer);
                        retVal = parseData(retVal);
                    }
                }
                return retVal;

            }
            catch (TimeoutException)
            {
                return "ERROR: Δεν υπάρχει επικοινωνία με την ταμειακή μηχανή";
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message.ToString();
            }
        }

        /// <summary>
        /// Reads one byte at a time until recBuffer holds an ETX. A 1000 ms read timeout throws to
        /// the caller. It then collects the bytes between the first STX and the next ETX, sends
        /// ACK, drops the last two bytes (the checksum digits) and decodes the rest. If no STX
        /// comes before the ETX, the count is negative and the array allocation throws, which the
        /// caller returns as an error.
        /// </summary>
        private static string validateAnswer(SerialPort cashRegSer)
        {
            bool stxFound = false;
            List<byte> cmdData = new List<byte>();
            while (Array.IndexOf(recBuffer, etx[0]) < 0)
                recBuffer = recBuffer.Append((byte)cashRegSer.ReadByte()).ToArray();

            foreach (byte recPart in recBuffer)
            {
                if (stxFound)
                {
                    if (recPart == etx[0])
                    {
                        cashRegSer.Write(ack, 0, 1);
                        break;
                    }
                    else
                        cmdData.Add(recPart);

                }

                if (recPart == stx[0])
                    stxFound = true;
            }

            int arrCnt = cmdData.Count() - 2;
            byte[] dataBytes = new byte[arrCnt];
            for (int i = 0; i < arrCnt; i++)
                dataBytes[i] = cmdData[i];

            return Encoding.Default.GetString(dataBytes);
        }

        /// <summary>
        /// Checks BytesToRead every 10 ms and reads bytes until one equals ACK, throwing away all
        /// the others. There is no timeout, so it blocks until an ACK arrives.
        /// </summary>
        private static void waitForAck(SerialPort cashRegSer)
        {
            bool ackOk = false;
            int bytesToRead = 0;
            while (true)
            {
                bytesToRead = cashRegSer.BytesToRead;
                if (bytesToRead == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < bytesToRead; i++)
                    if ((byte)cashRegSer.ReadByte() == ack[0])
                    {
                        ackOk = true;
                        break;
                    }
                if (ackOk)
                    break;
            }
        }

        /// <summary>
        /// Builds STX, the data, two ASCII checksum digits and ETX. The byte sum wraps at 256 and
        /// is then reduced modulo 100. For example, "1/" is 49 + 47 = 96, giving the digits "96"; a
        /// sum of 300 wraps to 44 and gives "44".
        /// </summary>
        private static byte[] getFinalPacket(byte[] packetData)
        {
            List<byte> cmdBytes = new List<byte>();
            cmdBytes.Add(stx[0]);
            byte bytesum = 0x00;
            string selSum = "";

            for (int i = 0; i < packetData.Length; i++)
            {
                bytesum += packetData[i];
                cmdBytes.Add(packetData[i]);
            }

            bytesum %= 100;
            // A leading zero keeps the checksum at exactly two characters, so the two Add calls
            // below always find two bytes. For example, 7 becomes "07".
            if (bytesum < 10)
                selSum = "0" + bytesum.ToString();
            else
                selSum = bytesum.ToString().Trim();
            
            byte[] sumBytes = System.Text.Encoding.Default.GetBytes(selSum);

            cmdBytes.Add(sumBytes[0]);
            cmdBytes.Add(sumBytes[1]);
            cmdBytes.Add(etx[0]);

            return cmdBytes.ToArray();
        }

        /// <summary>
        /// Splits the answer on '/' and checks three status fields in order; the first field that
        /// isn't "00" sets the error. "OK" is returned only when all three are "00". For example,
        /// "00/00/01" fails on the third field. An answer with fewer than three fields throws, and
        /// sendCashRegCommand catches it.
        /// </summary>
        private static string parseData(string cashRegA)
        {
            bool errorFound = false;
            string retVal = "OK";

            string[] cashRegAnswer = cashRegA.Split(new char[] { '/' });
            switch (cashRegAnswer[0])
            {
                case "10":
                    errorFound = true;
                    retVal = "ERROR: Ανοιχτή ημέρα. Εκδώστε Ζ ή Μηδενισμό Αρχείων.";
                    break;
                case "1A":
                    errorFound = true;
                    retVal = "ERROR: Η συσκευή είναι απασχολημένη.";
                    break;
                case "1D":
                    errorFound = true;
                    retVal = "ERROR: Όχι άλλα λεκτικά.";
                    break;
                case "45":
                    errorFound = true;
                    retVal = "ERROR: Όχι άλλους Φ.Π.Α.";
                    break;
                case "00":
                    break;
                default:
                    errorFound = true;
                    retVal = "ERROR: Γενικό σφάλμα";
                    break;
            }

            if (!errorFound)
            {
                switch (cashRegAnswer[1])
                {
                    case "00":
                        break;
                    case "01":
                        errorFound = true;
                        retVal = "ERROR: Η συσκευή είναι απασχολημένη.";
                        break;
                    case "02":
                        errorFound = true;
                        retVal = "ERROR: Fatal Error.";
                        break;
                    case "04":
                        errorFound = true;
                        retVal = "ERROR: Τέλος χαρτιού.";
                        break;
                    case "08":
                        errorFound = true;
                        retVal = "ERROR: Πρόβλημα στη μπαταρία ρολογιού.";
                        break;
                    case "16":
                        errorFound = true;
                        retVal = "ERROR: Ο εκτυπωτής είναι αποσυνδεδεμένος.";
                        break;
                    case "32":
                        errorFound = true;
                        retVal = "ERROR: Αποσύνδεση φορολογικής μνήμης.";
                        break;
                    default:
                        errorFound = true;
                        retVal = "ERROR: Γενικό σφάλμα";
                        break;
                }
            }

            if (!errorFound)
            {
                switch (cashRegAnswer[2])
                {
                    case "00":
                        break;
                    case "01":
                        errorFound = true;
                        retVal = "ERROR: Ανοιχτή απόδειξη.";
                        break;
                    case "02":
                        errorFound = true;
                        retVal = "ERROR: Ανοιχτή ημέρα.";
                        break;
                    case "03":
                        errorFound = true;
                        retVal = "ERROR: Aνοιχτή ημέρα και ανοιχτή απόδειξη";
                        break;
                    case "04":
                        errorFound = true;
                        retVal = "ERROR: Σε πληρωμή.";
                        break;
                    case "08":
                        errorFound = true;
                        retVal = "ERROR: Απομένουν ελάχιστα Ζ.";
                        break;
                    case "16":
                        errorFound = true;
                        retVal = "ERROR: Η φορολογική μνήμη είναι γεμάτη.";
                        break;
                    case "32":
                        errorFound = true;
                        retVal = "ERROR: Flag warning.";
                        break;
                    default:
                        errorFound = true;
                        retVal = "ERROR: Γενικό σφάλμα";
                        break;
                }
            }

            return retVal;

        }

        /// <summary>
        /// Splits each line on '=' and matches the key exactly, including case and surrounding
        /// spaces. For example, "comportScale = COM3" gives the key "comportScale " and is ignored.
        /// Unknown keys are skipped, and a known key with no '=' throws. Only the text between the
        /// first and second '=' is kept. timeoutsec is parsed with the current culture.
        /// </summary>
        private static void processConfig(string[] cfgData)
        {
            foreach (string cfgLine in cfgData)
            {
                string[] elems = cfgLine.Split(new char[] {'='});
                switch (elems[0])
                {
                    case "webSocketPort":
                        appConfig.webSocketPort = elems[1].Trim();
                        break;
                    case "comportCustDisp":
                        appConfig.comPortCustDisp = elems[1].Trim();
                        break;
                    case "comportScale":
                        appConfig.comportScale = elems[1].Trim();
                        break;
                    case "comportCashReg":
                        appConfig.comportCashReg = elems[1].Trim();
                        break;
                    case "custDispProtocol":
                        appConfig.custDispProtocol = elems[1].Trim();
                        break;
                    case "scaleProtocol":
                        appConfig.scaleProtocol = elems[1].Trim();
                        break;
                    case "cashRegProtocol":
                        appConfig.cashRegProtocol = elems[1].Trim();
                        break;
                    case "cashRegType":
                        appConfig.cashRegType = elems[1].Trim();
                        break;
                    case "scaleType":
                        appConfig.scaleType = elems[1].Trim();
                        break;
                    case "custDispType":
                        appConfig.custDispType = elems[1].Trim();
                        break;
                    case "websockPrefix":
                        appConfig.websockPrefix = elems[1].Trim();
                        break;
                    case "timeoutsec":
                        appConfig.timeoutsec = Convert.ToDecimal(elems[1].Trim());
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// 9600 baud, 8N1, no handshaking lines. With 1000 ms timeouts, a stalled Read or Write
        /// throws TimeoutException, which the send methods turn into a "no communication" error.
        /// </summary>
        private static SerialPort setSerialPort(string portName)
        {
            return new SerialPort
            {
                PortName = portName,
                BaudRate = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };
        }

        /// <summary>
        /// ELZAB uses even parity. TEM leaves DataBits at the SerialPort default, and an unmatched
        /// type leaves every line setting at the defaults.
        /// </summary>
        private static SerialPort setScaleSerial(string portName)
        {
            SerialPort retVal = new SerialPort();
            retVal.PortName = portName;
            switch (appConfig.scaleType)
            {
                case "ELZAB":
                    retVal.BaudRate = 9600;
                    retVal.DataBits = 8;
                    retVal.Parity = Parity.Even;
                    retVal.StopBits = StopBits.One;
                    retVal.DtrEnable = false;
                    retVal.RtsEnable = false;
                    retVal.ReadTimeout = 1000;
                    retVal.WriteTimeout = 1000;
                    break;
                case "TEM":
                    retVal.BaudRate = 9600;
                    retVal.Parity = Parity.None;
                    retVal.StopBits = StopBits.One;
                    retVal.DtrEnable = false;
                    retVal.RtsEnable = false;
                    retVal.ReadTimeout = 1000;
                    retVal.WriteTimeout = 1000;
                    break;
                case "ELICOM":
                    retVal.BaudRate = 9600;
                    retVal.DataBits = 8;
                    retVal.Parity = Parity.None;
                    retVal.StopBits = StopBits.One;
                    retVal.DtrEnable = false;
                    retVal.RtsEnable = false;
                    retVal.ReadTimeout = 1000;
                    retVal.WriteTimeout = 1000;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Only the exact value "2LINE" gets even parity and 1000 ms timeouts. Any other value
        /// keeps the SerialPort defaults.
        /// </summary>
        private static SerialPort setCustDispSerial(string portName)
        {
            SerialPort retVal = new SerialPort();
            retVal.PortName = portName;
            if (appConfig.custDispType == "2LINE")
            {
                retVal.BaudRate = 9600;
                retVal.DataBits = 8;
                retVal.Parity = Parity.Even;
                retVal.StopBits = StopBits.One;
                retVal.DtrEnable = false;
                retVal.RtsEnable = false;
                retVal.ReadTimeout = 1000;
                retVal.WriteTimeout = 1000;
            }

            return retVal;
        }

        /// <summary>
        /// The flag is set only after Write returns. If the write throws, the flag stays false and
        /// the definition is sent again on the next display request.
        /// </summary>
        private static void defineGreekCharSet(SerialPort custDispSer)
        {
            byte[] setCmd = { 0x1B, 0x52, 0x0D, 0x1B, 0x74, 0x2F };
            custDispSer.Write(setCmd, 0, setCmd.Length);

            appData.custDispDefCharsSet = true;
        }

        /// <summary>
        /// Returns the pattern prefixed by an ESC pair and the start and end character codes, so
        /// the result is always 4 bytes longer than the pattern. A 5-byte pattern gives 9 bytes.
        /// </summary>
        private static byte[] makeCharDefBytes(byte[] charPattern, byte startChar, byte endChar)
        {
            byte[] retArr = new byte[charPattern.Length + 4];
            retArr[0] = 0x1B;
            retArr[1] = 0x26;
            retArr[2] = startChar;
            retArr[3] = endChar;
            Array.Copy(charPattern, 0, retArr, 4, charPattern.Length);

            return retArr;
        }
        #endregion
    }
}
