// Stand-in for the Android host's services (Android.Bluetooth, Android.Net, Android.Telephony, Android.Media, Android.Util):
// Bluetooth runs over TCP on this machine, the rest reads the phone's settings file or prints one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Java.Util;
using IOException = Java.IO.IOException;

namespace Android.Bluetooth
{
    /// <summary>
    /// Android also has a bonding state, 11, which no device here ever reports.
    /// </summary>
    public enum Bond
    {
        None = 10,
        Bonded = 12
    }

    // The devices are the phone settings' "device=name,address,port[,paired]" lines; listening uses its listen_port, both on its host.
    public class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();
        public bool IsDiscovering { get; private set; }
        public ICollection<BluetoothDevice> BondedDevices { get { return Devices().Where(d => d.BondState == Bond.Bonded).ToList(); } }
        public bool CancelDiscovery() { IsDiscovering = false; return true; }
        public BluetoothDevice GetRemoteDevice(string sAddress) { return Devices().FirstOrDefault(d => d.Address == sAddress) ?? new BluetoothDevice(new[] { sAddress, sAddress, "0" }); }

        private static IEnumerable<BluetoothDevice> Devices() { return Phone.Devices.Select(d => new BluetoothDevice(d)); }

        public bool StartDiscovery()
        {
            IsDiscovering = true;
            Phone.Post(() =>
            {
                foreach (BluetoothDevice oDevice in Devices().Where(d => IsDiscovering))
                    Phone.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, oDevice));
                IsDiscovering = false;
                Phone.Broadcast(new Intent(ActionDiscoveryFinished));
            });
            return true;
        }

        public BluetoothServerSocket ListenUsingRfcommWithServiceRecord(string sName, UUID oUuid)
        {
            try
            {
                // The service name and UUID are ignored, whereas Android publishes them in an SDP
                // record that a client's UUID must match; here any client reaching host and
                // listen_port gets through.
                TcpListener oListener = new TcpListener(IPAddress.Parse(Phone.Setting("host")), int.Parse(Phone.Setting("listen_port")));
                oListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                oListener.Start();
                return new BluetoothServerSocket(oListener);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
        }
    }

    public class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        internal readonly int m_iPort;

        internal BluetoothDevice(string[] oFields)
        {
            Name = oFields[0];
            Address = oFields[1];
            m_iPort = int.Parse(oFields[2]);
            BondState = oFields.Length > 3 && oFields[3] == "paired" ? Bond.Bonded : Bond.None;
        }

        public string Name { get; }
        public string Address { get; }
        public Bond BondState { get; }
        /// <summary>
        /// The UUID is ignored and the port from the device line picks the peer, where Android
        /// looks the UUID up on the remote device.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID oUuid) { return new BluetoothSocket(this, new TcpClient()); }
    }

    public class BluetoothServerSocket : Java.Lang.Object
    {
        private readonly TcpListener m_oListener;

        internal BluetoothServerSocket(TcpListener oListener) { m_oListener = oListener; }
        public void Close() { m_oListener.Stop(); }

        // A loopback peer has no name or address of its own: its TCP end point stands for both.
        public BluetoothSocket Accept()
        {
            try
            {
                TcpClient oClient = m_oListener.AcceptTcpClient();
                string sPeer = oClient.Client.RemoteEndPoint.ToString();
                return new BluetoothSocket(new BluetoothDevice(new[] { sPeer, sPeer, "0" }), oClient);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
        }
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        private readonly TcpClient m_oClient;
        private LinkStream m_oStream;

        internal BluetoothSocket(BluetoothDevice oDevice, TcpClient oClient)
        {
            RemoteDevice = oDevice;
            m_oClient = oClient;
        }

        public BluetoothDevice RemoteDevice { get; }
        /// <summary>
        /// Both streams are the same object here, while Android hands out separate input and output
        /// streams.
        /// </summary>
        public Stream InputStream { get { return GetStream(); } }
        public Stream OutputStream { get { return GetStream(); } }
        public void Close() { m_oClient.Close(); }

        public void Connect()
        {
            try
            {
                m_oClient.Connect(IPAddress.Parse(Phone.Setting("host")), RemoteDevice.m_iPort);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
        }

        private LinkStream GetStream()
        {
            try
            {
                return m_oStream ??= new LinkStream(m_oClient.Client);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
        }
    }

    // As Android's socket streams: Java.IO.IOException once the link is closed or the peer hangs up.
    internal class LinkStream : Stream
    {
        private readonly Socket m_oSocket;
        private readonly NetworkStream m_oStream;

        public LinkStream(Socket oSocket)
        {
            m_oSocket = oSocket;
            m_oStream = new NetworkStream(oSocket);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long lOffset, SeekOrigin eOrigin) { throw new NotSupportedException(); }
        public override void SetLength(long lLength) { throw new NotSupportedException(); }

        public override int Read(byte[] oBuffer, int iOffset, int iCount)
        {
            int iRead = Link(() => m_oStream.Read(oBuffer, iOffset, iCount));
            if (iRead == 0 && iCount > 0)
                throw new IOException("bt socket closed, read return: -1");
            return iRead;
        }

        public override void Write(byte[] oBuffer, int iOffset, int iCount)
        {
            Link(() => { m_oStream.Write(oBuffer, iOffset, iCount); return 0; });
        }

        internal bool IsDataAvailable()
        {
            if (Link(() => m_oSocket.Available) > 0)
                return true;
            if (Link(() => m_oSocket.Poll(0, SelectMode.SelectRead) ? 1 : 0) == 1)
                throw new IOException("bt socket closed");
            return false;
        }

        private static int Link(Func<int> oCall)
        {
            try
            {
                return oCall();
            }
            catch (Exception e)
            {
                throw new IOException(e.Message);
            }
        }
    }
}

namespace System.IO
{
    public static class AndroidExtensions
    {
        public static bool IsDataAvailable(this Stream oStream) { return ((Android.Bluetooth.LinkStream)oStream).IsDataAvailable(); }
    }
}

namespace Android.Util
{
    // Written to logcat.txt in the phone's data folder.
    public static class Log
    {
        public static void Debug(string sTag, string sMessage) { Phone.Log("D/" + sTag + ": " + sMessage); }
        /// <summary>
        /// Android's Log.e also writes the throwable's stack trace, and both methods return the
        /// number of bytes written; here only the message is kept and nothing is returned.
        /// </summary>
        public static void Error(string sTag, string sMessage, Exception e) { Phone.Log("E/" + sTag + ": " + sMessage + " " + e.Message); }
    }
}

namespace Android.Net
{
    public enum ConnectivityType
    {
        Wifi = 1
    }

    public class Uri : Java.Lang.Object { }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; set; }
    }

    // Settings "network" and "wifi": connected or not.
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo { get { return Phone.Setting("network") == "connected" ? new NetworkInfo { IsConnected = true } : null; } }
        public NetworkInfo GetNetworkInfo(ConnectivityType eType) { return new NetworkInfo { IsConnected = Phone.Setting("wifi") == "connected" }; }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public string DeviceId { get { return Phone.Setting("device_id"); } }
        public string SimSerialNumber { get { return Phone.Setting("sim_serial"); } }
        public string GetDeviceId(int iSlot) { return Phone.Setting("device_id" + iSlot); }
    }
}

namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2
    }

    public enum Stream
    {
        Music = 3
    }

    public enum ChannelOut
    {
        Mono = 4
    }

    public enum Encoding
    {
        Pcm16bit = 2
    }

    public enum AudioTrackMode
    {
        Static = 0
    }

    public class Ringtone : Java.Lang.Object
    {
        public void Play() { Console.WriteLine("(notification sound)"); }
    }

    public static class RingtoneManager
    {
        /// <summary>
        /// Every ringtone type gives the same empty Uri and GetRingtone ignores it; playing only
        /// prints a line instead of sounding.
        /// </summary>
        public static Android.Net.Uri GetDefaultUri(RingtoneType eType) { return new Android.Net.Uri(); }
        public static Ringtone GetRingtone(Context oContext, Android.Net.Uri oUri) { return new Ringtone(); }
    }

    public class AudioTrack : Java.Lang.Object
    {
        public AudioTrack(Stream eStream, int iSampleRate, ChannelOut eChannel, Encoding eEncoding, int iBufferSize, AudioTrackMode eMode) { }
        /// <summary>
        /// The samples are dropped and the size is returned as if all were written; Play prints a
        /// line instead of sounding.
        /// </summary>
        public int Write(byte[] oData, int iOffset, int iSize) { return iSize; }
        public void Play() { Console.WriteLine("(beep)"); }
    }
}

// Namespaces the app's files import without using a type of theirs.
namespace Android.Text.Method { internal class NamespaceOnly { } }
namespace Android.Locations { internal class NamespaceOnly { } }
namespace Android.Views.Accessibility { internal class NamespaceOnly { } }
namespace Android.Views.Animations { internal class NamespaceOnly { } }
