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
    public class AppTests : IDisposable
    {
        private readonly string m_sPhone = Directory.CreateTempSubdirectory("phone").FullName;
        private readonly int m_iPhonePort = FreePort();
        private readonly int m_iMachinePort = FreePort();

        private static int FreePort()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        private string Boot()
        {
            File.WriteAllText(Path.Combine(m_sPhone, "phone.ini"), "host=127.0.0.1\nlisten_port=" + m_iPhonePort + "\nnetwork=connected\ndevice=Machine One,00:11:22:33:44:55," + m_iMachinePort + ",paired\n");
            Phone.Boot(m_sPhone, typeof(MainActivity).Assembly);
            return Phone.Execute("show");
        }

        private static string WaitFor(string sText)
        {
            string sScreen = "";
            for (int i = 0; i < 100 && !sScreen.Contains(sText); i++)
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
    }
}
