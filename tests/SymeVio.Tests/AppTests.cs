/*
 * Drives the app end to end through the static Phone host: each test boots a fresh phone folder,
 * reads the screen as text from Phone.Execute, and plays the Machine over loopback TCP with
 * hand-built packets or posts to the in-process submit server. Boot must come before any Execute,
 * and Dispose shuts the phone down after every test. Because the phone is reached only through
 * static calls and the submit URL through a process-wide environment variable, the assembly
 * attribute turns off parallel runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SymeVio.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary phone folder
    /// and its own ports.
    /// </summary>
    public class AppTests : IDisposable
    {
        private readonly string m_sPhone = Directory.CreateTempSubdirectory("phone").FullName;
        /// <summary>
        /// The phone listens on m_iPhonePort and dials Machine One on m_iMachinePort, so a test
        /// expecting that call must listen there before booting.
        /// </summary>
        private readonly int m_iPhonePort = FreePort();
        private readonly int m_iMachinePort = FreePort();

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // phone or submit server to take.
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        private string Boot(string sTransactions = null, string sPrefs = "", string sNetwork = "connected")
        {
            Directory.CreateDirectory(Path.Combine(m_sPhone, "files"));
            Directory.CreateDirectory(Path.Combine(m_sPhone, "shared_prefs"));
            // A null sTransactions leaves any earlier list file in place, while the prefs file is
            // always rewritten, so "" boots with no saved settings.
            if (sTransactions != null)
                File.WriteAllText(TransactionsFile, sTransactions);
            File.WriteAllText(PrefsFile, sPrefs);
            // Machine One is paired and reachable on m_iMachinePort; Machine Two, on port 1 and
            // not paired, is listed only after a search; network "none" makes the phone report no
            // connectivity.
            File.WriteAllText(Path.Combine(m_sPhone, "phone.ini"), "host=127.0.0.1\nlisten_port=" + m_iPhonePort + "\nnetwork=" + sNetwork + "\ndevice_id=356938035643809\nsim_serial=8901260000000000\ndevice=Machine One,00:11:22:33:44:55," + m_iMachinePort + ",paired\ndevice=Machine Two,00:11:22:33:44:66,1\n");
            Phone.Boot(m_sPhone, typeof(MainActivity).Assembly);
            return Phone.Execute("show");
        }

        private string TransactionsFile => Path.Combine(m_sPhone, "files", "transactions.json");
        private string PrefsFile => Path.Combine(m_sPhone, "shared_prefs", "SymeVio.AppPreferences.txt");

        // A DMPP packet as the Machine sends it; the header fields can be spoiled to test the phone's checks.
        private static byte[] Packet(short iFC, short iSC, string sData = "", short iHeaderLength = 16, short iDst = 1, int iDataLengthDelta = 0)
        {
            // Little-endian layout: start marker, int32 total length, int16 header length, int16
            // FC, int32 validation code (7 here), int32 data length, int16 SC, int16 destination,
            // data, end marker; the fixed parts come to 28 bytes, so "{}" gives 30.
            byte[] oData = System.Text.Encoding.UTF8.GetBytes(sData);
            MemoryStream oPacket = new MemoryStream();
            BinaryWriter oWriter = new BinaryWriter(oPacket);
            oWriter.Write(new byte[] { 0xFF, 0x00, 0xAA, 0x55 });
            oWriter.Write(28 + oData.Length);
            oWriter.Write(iHeaderLength);
            oWriter.Write(iFC);
            oWriter.Write(7);
            // iDataLengthDelta skews only this field; the total length stays true, so the two
            // disagree.
            oWriter.Write(oData.Length + iDataLengthDelta);
            oWriter.Write(iSC);
            oWriter.Write(iDst);
            oWriter.Write(oData);
            oWriter.Write(new byte[] { 0x55, 0xAA, 0x00, 0xFF });
            return oPacket.ToArray();
        }

        // Reads one packet from the phone: FC, SC, validation code and data.
        private static (int iFC, int iSC, int iValidationCode, string sData) ReadPacket(NetworkStream oStream)
        {
            // A ten-second timeout turns a missing reply into an IOException instead of a hung
            // test.
            oStream.ReadTimeout = 10000;
            byte[] oHeader = new byte[8];
            oStream.ReadExactly(oHeader, 0, 8);
            // The total length includes the 8 bytes already read; an empty ACK is 28, leaving 20.
            byte[] oRest = new byte[BitConverter.ToInt32(oHeader, 4) - 8];
            oStream.ReadExactly(oRest, 0, oRest.Length);
            // In the rest, FC is at offset 2, the validation code at 4, SC at 12 and data at 16,
            // and the last 4 bytes are the end marker, so data is the rest less 20.
            return (BitConverter.ToInt16(oRest, 2), BitConverter.ToInt16(oRest, 12), BitConverter.ToInt32(oRest, 4), System.Text.Encoding.UTF8.GetString(oRest, 16, oRest.Length - 20));
        }

        // Boots with one unsent transaction and Machine One saved, and accepts the phone's connection as the Machine.
        private TcpClient BootWithSavedMachine(string sName, string sPrefs)
        {
            // The listener must exist before Boot because the phone, with BTDeviceAddress naming
            // Machine One, dials it on start to send the unsent transaction.
            TcpListener oListener = new TcpListener(IPAddress.Loopback, m_iMachinePort);
            oListener.Start();
            Boot("[{\"m_sName\":\"" + sName + "\"}]", "BTDeviceAddress=00:11:22:33:44:55\n" + sPrefs);
            TcpClient oMachine = oListener.AcceptTcpClient();
            oListener.Stop();
            return oMachine;
        }

        private static string WaitFor(string sText)
        {
            string sScreen = "";
            // Polls every 50 ms up to 200 times, about ten seconds, and returns the last screen
            // either way, so the caller's Assert.Contains fails showing it.
            for (int i = 0; i < 200 && !sScreen.Contains(sText); i++)
            {
                Thread.Sleep(50);
                sScreen = Phone.Execute("show");
            }
            return sScreen;
        }

        public void Dispose()
        {
            Phone.Shutdown();
        }

        [Fact]
        public void Start_ShowsListAndListensForTheMachine()
        {
            string sScreen = Boot();
            Assert.Contains("[listViewTransactions] ListView", sScreen);
            Assert.Contains("| listening", WaitFor("| listening"));
            using TcpClient oMachine = new TcpClient("127.0.0.1", m_iPhonePort);
            Assert.Contains("connected to 127.0.0.1", WaitFor("connected to"));
        }

        [Fact]
        public void Link_ReceivesTransactionAcksItAndListensAgainAfterHangup()
        {
            Boot();
            WaitFor("| listening");
            using (TcpClient oMachine = new TcpClient("127.0.0.1", m_iPhonePort))
            {
                NetworkStream oStream = oMachine.GetStream();
                WaitFor("connected to");
                // The phone acknowledges this transaction with FC 0x11, the same SC, validation
                // code 7 echoed and no data.
                oStream.Write(Packet(2, 0x21, "{\"m_sKey\":\"K1\",\"m_sName\":\"John Doe\",\"m_bSent\":true,\"m_bPending\":false,\"m_iNumHits\":1,\"m_bNewHit\":true}"));
                Assert.Equal((0x11, 0x21, 7, ""), ReadPacket(oStream));
                Assert.Contains("0: 1 |  ! Hit | John Doe", WaitFor("John Doe"));
                Assert.Contains("John Doe", File.ReadAllText(TransactionsFile));
                // FC 0x21 with no data is answered with FC 0x22; after the socket closes the phone
                // listens again and a new connection gets the same answer.
                oStream.Write(Packet(0x21, 0x21));
                Assert.Equal(0x22, ReadPacket(oStream).iFC);
            }
            WaitFor("| listening");
            using TcpClient oAgain = new TcpClient("127.0.0.1", m_iPhonePort);
            oAgain.GetStream().Write(Packet(0x21, 0x21));
            Assert.Equal(0x22, ReadPacket(oAgain.GetStream()).iFC);
        }

        [Fact]
        public void Link_AnswersEachBadHeaderWithTheErrorPacket()
        {
            Boot();
            WaitFor("| listening");
            using TcpClient oMachine = new TcpClient("127.0.0.1", m_iPhonePort);
            NetworkStream oStream = oMachine.GetStream();
            (int, int) Reply(byte[] oPacket)
            {
                oStream.Write(oPacket);
                var oReply = ReadPacket(oStream);
                return (oReply.iFC, oReply.iSC);
            }
            // Every spoiled header gets FC 0x12: header length 15, unknown SC, destination 2 or a
            // data length one too long give SC 0x33, and unknown FC 9 gives SC 0x31.
            Assert.Equal((0x12, 0x33), Reply(Packet(2, 0x21, "{}", iHeaderLength: 15)));
            Assert.Equal((0x12, 0x31), Reply(Packet(9, 0x21, "{}")));
            Assert.Equal((0x12, 0x33), Reply(Packet(2, 0x99, "{}")));
            Assert.Equal((0x12, 0x33), Reply(Packet(2, 0x21, "{}", iDst: 2)));
            Assert.Equal((0x12, 0x33), Reply(Packet(2, 0x21, "{}", iDataLengthDelta: 1)));
            Assert.DoesNotContain(" 0: ", Phone.Execute("show"));
            // A total length of 5 cannot cover even the 8 bytes sent, and the phone reports it in
            // a toast rather than a reply packet.
            oStream.Write(new byte[] { 0xFF, 0x00, 0xAA, 0x55, 5, 0, 0, 0 });
            Assert.Contains("-- toast: Invalid block length received: 5", WaitFor("-- toast"));
        }

        [Fact]
        public void DevicePick_ListsDevicesAndConnectsToTheTappedOne()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, m_iMachinePort);
            oListener.Start();
            Boot();
            Assert.Contains("0: Machine One 00:11:22:33:44:55", Phone.Execute("click btnConnect"));
            Phone.Execute("click btnSearchDevice");
            Assert.Contains("0: Machine Two 00:11:22:33:44:66", WaitFor("Machine Two"));
            // Tapping row 0 dials Machine One and saves its address as BTDeviceAddress, the pref
            // BootWithSavedMachine relies on.
            Phone.Execute("item listViewPairedDevice 0");
            using TcpClient oMachine = oListener.AcceptTcpClient();
            oListener.Stop();
            Assert.Contains("SymeVio | connected to Machine One", WaitFor("connected to Machine One"));
            Assert.Contains("BTDeviceAddress=00:11:22:33:44:55", File.ReadAllText(PrefsFile));
        }

        [Fact]
        public void Send_UnsentTransactionGoesToTheSavedMachineAndItsAckMarksItSent()
        {
            using TcpClient oMachine = BootWithSavedMachine("Jane Roe", "ValidationCode=5\n");
            var oPacket = ReadPacket(oMachine.GetStream());
            // The stored ValidationCode 5 goes out as 6, and 6 is written back to the prefs.
            Assert.Equal((2, 0x21, 6), (oPacket.iFC, oPacket.iSC, oPacket.iValidationCode));
            Assert.Contains("\"m_sName\":\"Jane Roe\"", oPacket.sData);
            Thread.Sleep(300);
            oMachine.GetStream().Write(Packet(0x11, 0x21));
            // After the ACK the transaction is marked sent and shows Waiting for Response.
            Assert.Contains("0: 1 | Waiting for Response | Jane Roe", WaitFor("Waiting for Response"));
            Assert.Contains("ValidationCode=6", File.ReadAllText(PrefsFile));
            Assert.Contains("\"m_bSent\":true", File.ReadAllText(TransactionsFile));
        }

        [Fact]
        public void Send_WithoutAckMarksTheTransactionInError()
        {
            using TcpClient oMachine = BootWithSavedMachine("Jim Poe", "");
            ReadPacket(oMachine.GetStream());
            // Thirty-one seconds plus up to ten in WaitFor let the phone's ACK wait run out; the
            // error text is stored with the transaction.
            Thread.Sleep(31000);
            Assert.Contains("0: 1 | Error | Jim Poe", WaitFor("Error"));
            Assert.Contains("Timeout waiting for ACK response.", File.ReadAllText(TransactionsFile));
        }

        [Fact]
        public void Send_NakMarksTheTransactionInError()
        {
            using TcpClient oMachine = BootWithSavedMachine("Kim Moe", "");
            ReadPacket(oMachine.GetStream());
            Thread.Sleep(300);
            // A NAK is FC 0x12, the code the phone itself sends for a bad header.
            oMachine.GetStream().Write(Packet(0x12, 0x33));
            Assert.Contains("0: 1 | Error | Kim Moe", WaitFor("Error"));
            Assert.Contains("NAK response received.", File.ReadAllText(TransactionsFile));
        }

        [Fact]
        public void List_ShowsEachStatusFromTheTransactionFlags()
        {
            // An error flag gives Error whether or not sent (A, C); unsent is Waiting to Send (B);
            // sent alone Waiting for Response (D); complete with no hits No Hit (E); hits outrank
            // possible hits (G); a new hit adds " ! " (F); the second column is index plus one.
            string sScreen = Boot("[{\"m_sName\":\"A\",\"m_bError\":true},{\"m_sName\":\"B\"},{\"m_sName\":\"C\",\"m_bSent\":true,\"m_bError\":true},"
                + "{\"m_sName\":\"D\",\"m_bSent\":true},{\"m_sName\":\"E\",\"m_bSent\":true,\"m_bResponseComplete\":true},"
                + "{\"m_sName\":\"F\",\"m_bSent\":true,\"m_bPending\":false,\"m_iNumPossibleHits\":3,\"m_bNewHit\":true},"
                + "{\"m_sName\":\"G\",\"m_bSent\":true,\"m_bPending\":false,\"m_iNumHits\":2,\"m_iNumPossibleHits\":3}]");
            Assert.Contains("0: 1 | Error | A\n", sScreen);
            Assert.Contains("1: 2 | Waiting to Send | B\n", sScreen);
            Assert.Contains("2: 3 | Error | C\n", sScreen);
            Assert.Contains("3: 4 | Waiting for Response | D\n", sScreen);
            Assert.Contains("4: 5 | No Hit | E\n", sScreen);
            Assert.Contains("5: 6 |  ! Possible Hit | F\n", sScreen);
            Assert.Contains("6: 7 | Hit | G\n", sScreen);
        }

        [Fact]
        public void Swipe_RemovesTheRowSwipedFarEnoughAndSavesTheList()
        {
            Boot("[{\"m_sName\":\"Ann\"},{\"m_sName\":\"Bob\"},{\"m_sName\":\"Cy\"}]");
            // A 40 swipe leaves Bob in place; the plain swipe removes him, moves Cy to row 1 and
            // rewrites transactions.json.
            Phone.Execute("swipe listViewTransactions 1 40");
            Assert.Contains("1: 2 | Waiting to Send | Bob", Phone.Execute("wait 1000"));
            Phone.Execute("swipe listViewTransactions 1");
            string sScreen = WaitFor("1: 2 | Waiting to Send | Cy");
            Assert.DoesNotContain("Bob", sScreen);
            Assert.DoesNotContain("Bob", File.ReadAllText(TransactionsFile));
        }

        [Fact]
        public void FingerImage_OpensTheBitmapOfTheTappedRowOrAlerts()
        {
            string sBitmap = Path.Combine(m_sPhone, "f1.bmp");
            // A 54-byte header and 24 pixel bytes, with "BM", width 3 at offset 18 and height 2 at
            // offset 22 as BMP places them.
            byte[] oBitmap = new byte[54 + 24];
            oBitmap[0] = (byte)'B';
            oBitmap[1] = (byte)'M';
            oBitmap[18] = 3;
            oBitmap[22] = 2;
            File.WriteAllBytes(sBitmap, oBitmap);
            Boot("[{\"m_sName\":\"Ann\",\"m_iFinger1\":1,\"m_sFinger1FileNameBMP\":\"" + sBitmap + "\"},{\"m_sName\":\"Bob\",\"m_iFinger1\":1,\"m_sFinger1FileNameBMP\":\"missing.bmp\"}]");
            // Finger code 1 is labelled Right Thumb; a row whose file is missing gets a Display
            // Image dialog instead.
            string sScreen = Phone.Execute("item listViewTransactions 0");
            Assert.Contains("| Right Thumb", sScreen);
            Assert.Contains("[imageView1] ImageView: bitmap 3x2", sScreen);
            Assert.Contains("== MainActivity", Phone.Execute("click imageView1"));
            Assert.Contains("-- dialog: Display Image: ", Phone.Execute("item listViewTransactions 1"));
        }

        [Fact]
        public void DeviceInfo_ShowsTheFieldsAndSubmitsOnce()
        {
            string sSubmissions = Path.Combine(m_sPhone, "submissions.txt");
            int iPort = FreePort();
            SubmitServer.Program.Start(iPort, sSubmissions);
            // The variable points the app's post at this server instead of the URL the app names.
            Environment.SetEnvironmentVariable("SYMEVIO_SUBMIT_URL", "http://127.0.0.1:" + iPort + "/");
            // DeviceId becomes the scanner number and Machine the machine name; IMEI and SIM
            // serial come from phone.ini.
            Boot(null, "DeviceId=SC-9\nMachine=Station 4\n");
            string sScreen = Phone.Execute("click btnDeviceInfo");
            Assert.Contains("[MachineName] TextView: Station 4", sScreen);
            Assert.Contains("[PhoneIMEI] EditText: 356938035643809", sScreen);
            Assert.Contains("[PhoneSerial] EditText: 8901260000000000", sScreen);
            Assert.Contains("[ScannerNum] EditText: SC-9", sScreen);
            Assert.Contains("[VersionNumber] TextView: Android.SymeVio v1", sScreen);
            Phone.Execute("click btnSubmitData");
            Phone.Execute("type SerialNumber SN-1");
            Phone.Execute("click btnSubmit");
            Assert.Contains("-- dialog: Device Info: SN-1 has been successfully submitted", WaitFor("-- dialog"));
            Assert.Contains("SN-1", File.ReadAllText(sSubmissions));
            Assert.Contains("SC-9", File.ReadAllText(sSubmissions));
            Phone.Execute("ok");
            Assert.Contains("Device Info has already been submitted.", Phone.Execute("click btnSubmitData"));
            Phone.Execute("ok");
            Assert.Contains("== MainActivity", Phone.Execute("click btnOK"));
        }

        [Fact]
        public void DeviceInfo_SubmitRefusals()
        {
            int iPort = FreePort();
            SubmitServer.Program.Start(iPort, Path.Combine(m_sPhone, "submissions.txt"));
            Environment.SetEnvironmentVariable("SYMEVIO_SUBMIT_URL", "http://127.0.0.1:" + iPort + "/");
            Boot();
            Phone.Execute("click btnDeviceInfo");
            Phone.Execute("click btnSubmitData");
            Assert.Contains("-- toast: Serial Number is required to submit", Phone.Execute("click btnSubmit"));
            Phone.Execute("click btnSubmitData");
            Phone.Execute("type SerialNumber SN-1");
            // With empty prefs the scanner number is blank, so the server answers 400 and its
            // "Refused" text reaches the failure dialog.
            Phone.Execute("click btnSubmit");
            Assert.Contains("-- dialog: Submit Device Info Failed: Error (submitData): Refused:", WaitFor("-- dialog"));
            Phone.Shutdown();
            Boot(null, "", "none");
            Phone.Execute("click btnDeviceInfo");
            Phone.Execute("click btnSubmitData");
            Phone.Execute("type SerialNumber SN-1");
            // No connectivity is reported in the same Execute, so no WaitFor is needed.
            Assert.Contains("-- dialog: Device Info: There is no Network Connectivity", Phone.Execute("click btnSubmit"));
        }
    }
}
