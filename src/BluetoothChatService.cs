/*
 * Keeps one Bluetooth RFCOMM link and exchanges framed request, acknowledgement and status packets
 * over it, reporting to the caller through an Android Handler. An accept thread listens and a
 * connect thread dials out; whichever gets a socket hands it to Connected, which cancels the
 * others and starts the connected thread that owns the socket. That thread reassembles packets
 * from start marker, length and end marker, checks each header, and replies with ACK, status or
 * error packets. WriteData sends a request and polls flags that the reader clears on ACK or NAK.
 * Synchronized methods and lock blocks share the service instance as their monitor.
 */
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;
using Java.Util;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using IOException = Java.IO.IOException;

namespace SymeVio
{
    /// <summary>
    /// Results come back as return codes rather than exceptions: the public operations return 0 for
    /// success and 1 for failure and leave the failure text in m_sLastError, which LastError hands
    /// back. State changes, received data, errors and progress reach the caller as Handler
    /// messages, told apart by their what code.
    /// </summary>
    internal class BluetoothChatService
    {    
        // Debugging
        private const string TAG = "BluetoothChatService";

        // Name for the SDP record when creating server socket
        private const string NAME = "BluetoothChat";

        // UUID (Universal Unique Identifier) that we're using
        private static UUID MY_UUID = UUID.FromString( "cf2a044c-cea2-4b80-8766-2029a1720a71" );

        // Local BluetoothAdapter we use
        protected BluetoothAdapter _adapter;

        // Receiving Handler from caller
        protected Handler _handler;

        // Thread threads
        private AcceptThread    acceptThread;
        /// <summary>
        /// Set while an outgoing attempt is in progress. ConnectThread clears it itself on success,
        /// so Connected does not cancel it and close the socket it is handing over.
        /// </summary>
        protected ConnectThread connectThread;
        /// <summary>
        /// Owns the open socket once connected. WriteData reads it under the instance lock, and
        /// only when the state is STATE_CONNECTED.
        /// </summary>
        private ConnectedThread connectedThread;

        // Connection states
        protected int _state;
        /// <summary>
        /// Every SetState call posts the new value to the Handler as arg1 of a what 1 message, so
        /// these are the values the receiving side sees.
        /// </summary>
        public const int STATE_NONE       = 0; // we're doing nothing
        public const int STATE_LISTEN     = 1; // now listening for incoming connections
        public const int STATE_CONNECTING = 2; // Thread connecting to a remote
        public const int STATE_CONNECTED  = 3; // Thread connected to a remote

        // SymeVio DMPP Protocol terms
        private bool m_bWaitingForStatusResponse = false;
        /// <summary>
        /// Set by ConnectedThread.WriteData on the caller's thread after a request goes out. The
        /// reading loop in ConnectedThread.Run clears it when an FC17 or FC18 packet arrives, and
        /// the writer polls it every 250 ms.
        /// </summary>
        private bool m_bWaitingForACK            = false;
        /// <summary>
        /// Set only by the reading loop, when an FC18 packet arrives while an ACK is awaited.
        /// WriteData checks it after the wait and turns that reply into a failure.
        /// </summary>
        private bool m_bNAKReceived              = false;
        /// <summary>
        /// Function codes go in the two-byte FC field at offset 10 of every packet; IsValidFC
        /// accepts exactly these five.
        /// </summary>
        private const int FC2_Request          = 0x0002;
        private const int FC17_ACK             = 0x0011;
        private const int FC18_NAK             = 0x0012;
        private const int FC33_StatusRequest   = 0x0021;
        private const int FC34_StatusResponse  = 0x0022;
        /// <summary>
        /// Status codes go in the two-byte SC field at offset 20; IsValidSC accepts exactly these
        /// eleven. SC33_AvailableAndReady has the same value, 0x0021, as FC33_StatusRequest, which
        /// request and ACK packets carry in their SC field, so those packets pass the SC check.
        /// </summary>
        private const int SC1_ACK              = 0x0001;
        private const int SC17_PermanentError  = 0x0011;
        private const int SC18_TemporaryError  = 0x0012;
        private const int SC19_LogicalError    = 0x0013;
        private const int SC33_AvailableAndReady    = 0x0021;
        private const int SC34_AvailableNotReady    = 0x0022;
        private const int SC35_NotAvailableNotReady = 0x0023;
        private const int SC49_InvalidFC     = 0x0031;
        private const int SC51_InvalidHeader = 0x0033;
        private const int SC52_FunctionNotSupported = 0x0034;
        private const int SC67_HeaderNot16   = 0x0043;
        /// <summary>
        /// Holds the last validation code sent. ConnectedThread.WriteData advances it before each
        /// request, so with a seed of 1 the first request carries 2. It wraps back to 1 once the
        /// next value would reach 9999.
        /// </summary>
        private int    m_iValidationCode = 1;
        /// <summary>
        /// Written by whichever step failed. The connected thread also attaches it to what 7 error
        /// messages, so it is shared between the caller's thread and the reader thread.
        /// </summary>
        private string m_sLastError      = string.Empty;

        /// <summary>
        /// Takes the Bluetooth adapter from the system default and the starting validation code
        /// from the caller. No thread starts until Start or Connect is called.
        /// </summary>
        public BluetoothChatService( Context context, Handler handler, int iValidationCode )
        {
            _adapter = BluetoothAdapter.DefaultAdapter;
            _state = STATE_NONE;
            _handler = handler;

            m_iValidationCode = iValidationCode;
        }

        // Set the current state of the chat connection
        [MethodImpl( MethodImplOptions.Synchronized )]
        private void SetState( int state ) {
      
            // Give the new state to the Handler so the UI Activity can update
            _state = state;
            // what 1 carries the new state in arg1 and -1 in arg2. The message is queued to the
            // Handler, so the receiver handles it later, outside this lock.
            _handler.ObtainMessage( 1, state, -1 ).SendToTarget();
        }

        /**
         * Return the current connection state. */ 
        [MethodImpl (MethodImplOptions.Synchronized)]
        public int GetState() {
            // Synchronized, so a reader sees the value that SetState wrote under the same monitor.
            return _state;
        }

        /// <summary>
        /// Not locked; the text is whatever the most recent failing call, on any thread, stored.
        /// </summary>
        public string LastError()
        {
            return m_sLastError;
        }

        /**
         * Start the chat service. Specifically start AcceptThread to begin a
         * session in listening (server) mode. Called by the Activity onResume() */
        [MethodImpl( MethodImplOptions.Synchronized )]
        public void Start() {

            // Cancel any thread attempting to make a connection
            if (connectThread != null) {
            // Cancel closes the thread's socket, which makes its blocking call throw so the thread
            // runs to its end. The reference is dropped at once, so a later Start or Connect
            // builds a fresh thread.
            connectThread.Cancel(); connectThread = null;
            }

            // Cancel any thread currently running a connection
            if (connectedThread != null) {
                connectedThread.Cancel(); connectedThread = null;
            }

            // The state is set to LISTEN before the accept thread is created. A leftover
            // STATE_CONNECTED would stop its loop at once, and it hands accepted sockets to
            // Connected only in LISTEN or CONNECTING.
            SetState(STATE_LISTEN);

            // Start the thread to listen on a BluetoothServerSocket
            if( acceptThread == null )
            {
                // An existing accept thread is kept, so repeated calls to Start leave a single
                // listener running.
                acceptThread = new AcceptThread(this);
                acceptThread.Start();
            }
        }

        /**
         * Start the Thread to initiate a connection to a remote device.
         * @param device  The BluetoothDevice to connect
         */
        [MethodImpl( MethodImplOptions.Synchronized )]
        public int Connect( BluetoothDevice device ) {
            // Returns 0 once the attempt has started, not once it has connected. The outcome
            // arrives later as a what 1 state message and, on success, a what 4 device-name
            // message.
            try
            {
                // Cancel any thread attempting to make a connection
                if (_state == STATE_CONNECTING) {
                    // A pending outgoing attempt is cancelled only when the state says CONNECTING.
                    // The accept thread is left running, so an incoming connection can still be
                    // taken.
                    if (connectThread != null) { connectThread.Cancel(); connectThread = null; }
                }

                // Cancel any thread currently running a connection
                if (connectedThread != null) {
                    connectedThread.Cancel(); connectedThread = null;
                }

                // Start the thread to connect with the given device
                connectThread = new ConnectThread(device, this);
                connectThread.Start();
                // SetState called from ConnectThread is synchronized on this instance too. It
                // therefore waits until this method returns, and a fast failure's LISTEN lands
                // after this CONNECTING.
                SetState(STATE_CONNECTING);
            }
            catch( Java.Lang.Exception ex )
            {
                // Only Java exceptions are caught. The stored text names this class and method,
                // found through reflection.
                m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                return 1;
            }
            
            return 0;
        }

        /**
         * Start the ConnectedThread to begin managing a Bluetooth connection
         * @param socket  The BluetoothSocket on which the connection was made
         * @param device  The BluetoothDevice that has been connected
         */
        [MethodImpl( MethodImplOptions.Synchronized )]
        public void Connected(BluetoothSocket socket, BluetoothDevice device) {

            // Cancel the thread that completed the connection
            if (connectThread != null) {
                // On the outgoing path ConnectThread has already set this field to null, so its
                // freshly connected socket is not closed here. On the incoming path this cancels
                // an outgoing attempt that is still running.
                connectThread.Cancel(); connectThread = null;
            }

            // Cancel any thread currently running a connection
            if (connectedThread != null) {
                connectedThread.Cancel(); connectedThread = null;
            }

            // Cancel the accept thread because we only want to connect to one device
            if (acceptThread != null) {
                // Closing the server socket makes a blocking Accept throw, which ends the accept
                // thread. When Connected runs on the accept thread itself, Accept has already
                // returned, and the loop stops because the state becomes CONNECTED.
                acceptThread.Cancel();
                acceptThread = null;
            }

            // Start the thread to manage the connection and perform transmissions
            connectedThread = new ConnectedThread(socket, this);
            // The reader thread starts before the device-name and state messages are posted, so
            // data can arrive on it before the Handler has seen STATE_CONNECTED.
            connectedThread.Start();

            // Send the name of the connected device back to the UI Activity
            var msg = _handler.ObtainMessage(4);
            // what 4 carries the remote device's name under the key device_name.
            Bundle bundle = new Bundle();
            bundle.PutString("device_name", device.Name);
            msg.Data = bundle;
            _handler.SendMessage(msg);

            // Setting CONNECTED last also ends the accept thread's loop when this method runs on
            // that thread.
            SetState(STATE_CONNECTED);
        }

        /**
         * Stop all threads
         */
        [MethodImpl( MethodImplOptions.Synchronized )]
        public int Stop() {
            // Cancels whatever threads exist and returns to STATE_NONE. Returns 0 on success, or 1
            // with m_sLastError set if a Java exception escapes a Cancel.
            try
            {    
                if( connectThread != null ) { connectThread.Cancel();  connectThread = null;  }
                if( connectedThread != null ) { connectedThread.Cancel();  connectedThread = null;  }
                if( acceptThread != null ) { acceptThread.Cancel();  acceptThread = null;  }

                // In STATE_NONE, any socket the accept thread still returns is closed instead of
                // connected.
                SetState( STATE_NONE );

            }
            catch( Java.Lang.Exception ex )
            {
                m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                return 1;
            }

            return 0;
        }

        /**
         * Write to the ConnectedThread in an unsynchronized manner
         * @param out The bytes to write
         */
        
        public int WriteData(byte[] @out) {
            // Sends one request packet and waits for its acknowledgement. The thread reference is
            // copied under the lock, but the send and the wait of up to about thirty seconds run
            // outside it, so Start, Stop and Connected are not blocked meanwhile.
            ConnectedThread r;

            try
            {
                // check if we're in valid state for write op.
                lock( this )
                {
                    // When not connected, nothing is sent and 0 is returned, the same value as a
                    // successful send.
                    if( _state != STATE_CONNECTED )
                    {
                        return 0;
                    }

                    r = connectedThread;
                }

                // Runs ConnectedThread.WriteData on the calling thread, which blocks until an ACK,
                // a NAK or the timeout. Any non-zero result becomes 1, with the reason already
                // stored in m_sLastError.
                if( r.WriteData( @out ) != 0 )
                {
                    return 1;
                }
            }
            catch( Java.Lang.Exception ex )
            {
                m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                return 1;
            }

            return 0;
        }

        /**
         * Indicate that the connection attempt failed and notify the UI Activity.
         */
        private void ConnectionFailed() {
            // Not marked Synchronized, but SetState is, so the state change still takes the
            // instance lock. ConnectThread calls Start right afterwards to resume listening.
            SetState(STATE_LISTEN);
        }

        /**
         * Indicate that the connection was lost and notify the UI Activity.
         */
        [MethodImpl( MethodImplOptions.Synchronized )]
        public void ConnectionLost() {
            // When a live connection drops, Start cancels the connected thread, closing its
            // socket, and restarts listening. The state is then set to LISTEN again, so the
            // Handler gets two what 1 messages with that value. If the state was not CONNECTED,
            // only the state changes.
            if (_state == STATE_CONNECTED) { Start(); }
            SetState(STATE_LISTEN);
        }

        /**
         * This Thread runs while listening for incoming connections. It behaves
         * like a server-side client. It runs until a connection is accepted
         * (or until cancelled). */
        private class AcceptThread : Java.Lang.Thread
        {
        // The local server socket
        private BluetoothServerSocket mmServerSocket;
        private BluetoothChatService  _service;

            /// <summary>
            /// The server socket is created here, on the caller's thread, so the service record is
            /// registered as soon as the thread object exists. An IOException from creation is only
            /// logged.
            /// </summary>
            public AcceptThread(BluetoothChatService service) {

                _service = service;

            // Create a new listening server socket
                BluetoothServerSocket tmp = null;
                try {
                  // NAME labels the service record. MY_UUID is what a remote ConnectThread looks
                  // up, so both ends must use the same UUID.
                  tmp = _service._adapter.ListenUsingRfcommWithServiceRecord(NAME, MY_UUID);
                } catch (IOException e) {
                  Log.Error(BluetoothChatService.TAG, "listen() failed", e);
                }

                mmServerSocket = tmp;
            }

        /// <summary>
        /// Accepts sockets until the state reads STATE_CONNECTED or Accept throws. Cancel closes
        /// the server socket to force that throw.
        /// </summary>
        public override void Run()
        {
            Name = "AcceptThread";
            BluetoothSocket socket = null;

                // Listen to the server socket if we're not connected
                while (_service._state != BluetoothChatService.STATE_CONNECTED) {
                    try {
                      // This is a blocking call and will only return on a
                      // successful connection or an exception
                      socket = mmServerSocket.Accept();
                    } catch (IOException e) {
                      // An IOException, including the one Cancel causes by closing the server
                      // socket, ends the thread rather than retrying.
                      Log.Error(BluetoothChatService.TAG, "accept() failed", e);
                      break;
                    }

                    // If a connection was accepted
                    if( socket != null )
                    {
                        // The state is checked under the instance lock, so it cannot change
                        // between the check and the call to Connected or the close.
                        lock( _service )
                        {
                            switch( _service._state )
                            {
                                // An incoming socket is taken both while listening and while
                                // dialing out. Connected then cancels the outgoing attempt, so the
                                // incoming link wins.
                                case BluetoothChatService.STATE_LISTEN:
                                case BluetoothChatService.STATE_CONNECTING:
                                    // Situation normal. Start the connected thread.
                                    _service.Connected( socket, socket.RemoteDevice );
                                    break;

                                // When the service is stopped or already linked, only one
                                // connection is kept, so the extra socket is closed.
                                case BluetoothChatService.STATE_NONE:
                                case BluetoothChatService.STATE_CONNECTED:
                                    // Either not ready or already connected. Terminate new socket.
                                    try
                                    {
                                        socket.Close();
                                    }
                                    catch( IOException ex )
                                    {
                                        Log.Error( TAG, "Could not close unwanted socket", ex );
                                    }

                                    break;
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Called by Connected and Stop. Closing the server socket is what unblocks Accept in Run.
        /// </summary>
        public void Cancel()
        {
            try
                {
                    mmServerSocket.Close();
                }
                catch (IOException e)
                {
                    Log.Error(BluetoothChatService.TAG, "close() of server failed", e);
                }
        }
    }

        /**
         * This Thread runs while attempting to make an outgoing connection
         * with a device. It runs straight through; the connection either
         * succeeds or fails. */
        protected class ConnectThread : Java.Lang.Thread
        {
            /// <summary>
            /// The socket made in the constructor. Cancel closes it, and on success Run passes it
            /// to Connected.
            /// </summary>
            private BluetoothSocket    mmSocket;
            private BluetoothDevice    mmDevice;
            private BluetoothChatService _service;

            /// <summary>
            /// The RFCOMM socket for MY_UUID is created on the thread that calls Connect, and a
            /// failure is only logged. The connection attempt itself happens later, in Run.
            /// </summary>
            public ConnectThread(BluetoothDevice device, BluetoothChatService service) {
                
                mmDevice = device;
                _service = service;

                // Get a BluetoothSocket for a connection with the
                // given BluetoothDevice
                BluetoothSocket tmp = null;
                try 
                {
                  tmp = device.CreateRfcommSocketToServiceRecord(MY_UUID);
                } 
                catch (IOException e) 
                {
                  Log.Error(TAG, "create() failed", e);
                }

                mmSocket = tmp;
            }
        
            /// <summary>
            /// Makes one blocking connect attempt. On failure it closes the socket and calls Start
            /// to go back to listening; on success it hands the socket to Connected.
            /// </summary>
            public override void Run()
            {
                // Names the thread as it appears in debugging and logs.
                Name = "ConnectThread";

                // Always cancel discovery because it will slow down a connection
                _service._adapter.CancelDiscovery();

                // Make a connection to the BluetoothSocket
                try {
                  // This is a blocking call and will only return on a
                  // successful connection or an exception
                  mmSocket.Connect();
                } catch (IOException) {

                  // Close the socket
                  _service.ConnectionFailed();

                  // ConnectionFailed has already posted LISTEN. The failed socket is closed before
                  // Start runs, and Start posts LISTEN once more.
                  try { mmSocket.Close(); } catch (IOException e2) {
                    Log.Error(TAG, "unable to close() socket during connection failure", e2);
                  }

                  // Start the service over to restart listening mode
                  _service.Start();
                  // Returning here skips the hand-over below.
                  return;
                }

                // Reset the ConnectThread because we're done
                lock( _service )
                {
                    // Clearing the field before Connected runs keeps Connected from calling Cancel
                    // on this thread, which would close mmSocket, the socket it is about to use.
                    _service.connectThread = null;
                }

                // Start the connected thread
                _service.Connected(mmSocket, mmDevice);
            }

            /// <summary>
            /// Closing the socket makes a blocking Connect in Run throw an IOException, so Run
            /// takes its failure path.
            /// </summary>
            public void Cancel()
            {
                try
                {
                    mmSocket.Close();
                }
                catch (IOException e)
                {
                    Log.Error(TAG, "close() of connect socket failed", e);
                }
            }
        }


        /**
         * This Thread runs during a connection with a remote device.
         * It handles all incoming and outgoing transmissions. */
        private class ConnectedThread : Java.Lang.Thread {
            /// <summary>
            /// The socket this thread owns. Cancel closes it, which makes the blocking read in Run
            /// throw and ends the loop.
            /// </summary>
            private BluetoothSocket mmSocket;
            private Stream mmInStream;
            private Stream mmOutStream;
            private BluetoothChatService _service;

            /// <summary>
            /// Only takes the socket's streams; no I/O happens until Run.
            /// </summary>
            public ConnectedThread(BluetoothSocket socket, BluetoothChatService service) {
                Log.Debug(TAG, "create ConnectedThread: ");
                mmSocket = socket;
                _service = service;

                // Get the BluetoothSocket input and output streams
                Stream tmpIn  = null;
                Stream tmpOut = null;

                try {
                  // An error while getting the streams is logged, and the stream fields stay null.
                  tmpIn = socket.InputStream;
                  tmpOut = socket.OutputStream;
                } catch (IOException e) {
                  Log.Error(TAG, "temp sockets not created", e);
                }

                mmInStream  = tmpIn;
                mmOutStream = tmpOut;
            }

            /// <summary>
            /// Reads and dispatches packets until an IOException shows the link is gone. Each round
            /// does a blocking one-byte read and passes that byte to CheckForInputMessage so it is
            /// not lost. If a whole framed packet comes back, the header fields are decoded at
            /// fixed offsets and checked, and the packet is acted on by its FC. Any failure posts a
            /// what 7 message with the status in arg1 and m_sLastError as the object.
            /// </summary>
            public override void Run() 
            {
                byte[] oBytes = null;
                byte[] oResponseBytes = null;
                byte[] oMessageData = null;
                byte[] oErrorPacket = null;
                // One-byte buffer for the blocking read that waits for the next packet. That byte
                // is tested as the first candidate start-marker byte.
                byte[] oBuffer = new byte[1];
                int iBytesAlreadyRead = 0;
                bool bPacketFound = false;
                int iHeaderLength = 0;
                int iFC = 0;
                int iValidationCode = 0;
                int iDataLength = 0;
                int iSC = 0;
                int iDst = 0;
                bool bValidHeader = false;
                int iStatus = 0;

                // Only an IOException leaves this loop. Other Java exceptions are reported as what
                // 7 with arg1 set to 1, and reading goes on.
                while( true )
                {
                    try {
                        // Read the next byte
                        iBytesAlreadyRead = mmInStream.Read( oBuffer, 0, 1 );

                        // Check for response packet.
                        iStatus = CheckForInputMessage( ref bPacketFound, ref oBytes, ( iBytesAlreadyRead > 0 ), oBuffer );
                        // A non-zero status means reassembly failed, so bPacketFound is cleared
                        // and no partly read packet is decoded.
                        if( iStatus != 0 )
                        {
                            _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                            bPacketFound = false;
                        }

                        // If a packet was found ...
                        if( bPacketFound == true )
                        {
                            // Get header info
                            bValidHeader = false;

                            // HeaderLength
                            oResponseBytes = new byte[ 2 ];
                            // Header fields are copied from fixed offsets of the reassembled
                            // packet: HeaderLength at 8, FC at 10, ValidationCode at 12,
                            // DataLength at 16, SC at 20 and Destination at 22. PerformBufferCopy
                            // checks each copy against the packet size. On failure the zeroed
                            // field buffer is still converted, but the nested bPacketFound checks
                            // skip the later steps.
                            iStatus = PerformBufferCopy( "Message HeaderLength", oBytes, ref oResponseBytes, 8, 0, 2 );
                            if( iStatus != 0 )
                            {
                                _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                bPacketFound = false;
                            }
                            
                            // BitConverter reads in the platform's byte order, the same order
                            // BuildDMPP2020Packet uses when writing.
                            iHeaderLength = BitConverter.ToInt16( oResponseBytes, 0 );

                            if( bPacketFound == true )
                            {
                                // FC
                                oResponseBytes = new byte[ 2 ];
                                iStatus = PerformBufferCopy( "Message FC", oBytes, ref oResponseBytes, 10, 0, 2 );
                                if( iStatus != 0 )
                                {
                                    _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                    bPacketFound = false;
                                }
                                
                                iFC = BitConverter.ToInt16( oResponseBytes, 0 );

                                if( bPacketFound == true )
                                {
                                    // ValidationCode
                                    oResponseBytes = new byte[ 4 ];
                                    // The received validation code is sent back in any ACK,
                                    // status-response or error packet written in reply.
                                    iStatus = PerformBufferCopy( "Message ValidationCode", oBytes, ref oResponseBytes, 12, 0, 4 );
                                    if( iStatus != 0 )
                                    {
                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                        bPacketFound = false;
                                    }
                                
                                    iValidationCode = BitConverter.ToInt32( oResponseBytes, 0 );

                                    if( bPacketFound == true )
                                    {
                                        // DataLength
                                        oResponseBytes = new byte[ 4 ];
                                        // DataLength is later compared with the number of bytes
                                        // actually received between the header and the end marker.
                                        iStatus = PerformBufferCopy( "Message DataLength", oBytes, ref oResponseBytes, 16, 0, 4 );
                                        if( iStatus != 0 )
                                        {
                                            _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                            bPacketFound = false;
                                        }
                                
                                        iDataLength = BitConverter.ToInt32( oResponseBytes, 0 );

                                        if( bPacketFound == true )
                                        {                                    
                                            // SC
                                            oResponseBytes = new byte[ 4 ];
                                            // Only the first two bytes of the four-byte buffer are
                                            // filled, and ToInt16 reads just those two.
                                            iStatus = PerformBufferCopy( "Message SC", oBytes, ref oResponseBytes, 20, 0, 2 );
                                            if( iStatus != 0 )
                                            {
                                                _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                bPacketFound = false;
                                            }                                
                                            iSC = BitConverter.ToInt16( oResponseBytes, 0 );

                                            if( bPacketFound == true )
                                            {
                                                // Destination
                                                oResponseBytes = new byte[ 2 ];
                                                iStatus = PerformBufferCopy( "Message Destination", oBytes, ref oResponseBytes, 22, 0, 2 );
                                                if( iStatus != 0 )
                                                {
                                                    _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                    bPacketFound = false;
                                                }                                
                                                // The checks below run in order and stop at the
                                                // first failure. Each failure builds an error packet
                                                // whose FC field holds SC18_TemporaryError (0x0012,
                                                // the same value as FC18_NAK) and whose SC field
                                                // names the reason, reusing the sender's validation
                                                // code.
                                                iDst = BitConverter.ToInt16( oResponseBytes, 0 );

                                                // Verify packet header
                                                if( iHeaderLength != 16 )
                                                {
                                                    // A header length other than 16 is answered with
                                                    // SC51_InvalidHeader.
                                                    iStatus = BuildDMPP2020Packet( iValidationCode, SC18_TemporaryError, SC51_InvalidHeader, null, 0, ref oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                        bPacketFound = false;
                                                    }
                                                }
                                                else if( IsValidFC( iFC ) == false )
                                                {
                                                    // An FC outside the five known codes is answered
                                                    // with SC49_InvalidFC.
                                                    iStatus = BuildDMPP2020Packet( iValidationCode, SC18_TemporaryError, SC49_InvalidFC, null, 0, ref oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                        bPacketFound = false;
                                                    }
                                                }                                        
                                                else if( IsValidSC( iSC ) == false )
                                                {
                                                    iStatus = BuildDMPP2020Packet( iValidationCode, SC18_TemporaryError, SC51_InvalidHeader, null, 0, ref oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                        bPacketFound = false;
                                                    }
                                                }
                                                else if( iDst != 1 )
                                                {
                                                    // Destination must be 1, the value
                                                    // BuildDMPP2020Packet writes into outgoing packets.
                                                    iStatus = BuildDMPP2020Packet( iValidationCode, SC18_TemporaryError, SC51_InvalidHeader, null, 0, ref oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                        bPacketFound = false;
                                                    }
                                                }
                                                else if( iDataLength != ( oBytes.Length - iHeaderLength - 12 ) )
                                                {
                                                    // DataLength must equal the packet size less the
                                                    // 16-byte header and the 12 framing bytes (4 start
                                                    // marker, 4 BlockLength, 4 end marker). Example: a
                                                    // 33-byte packet with header length 16 must declare
                                                    // 33 - 16 - 12 = 5 data bytes.
                                                    iStatus = BuildDMPP2020Packet( iValidationCode, SC18_TemporaryError, SC51_InvalidHeader, null, 0, ref oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                        bPacketFound = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // Only a packet that passes all five checks is
                                                    // dispatched on its FC.
                                                    bValidHeader = true;
                                                }

                                                if( bValidHeader == false )
                                                {
                                                    // The error packet is sent back, and the received
                                                    // packet is dropped.
                                                    iStatus = Write( oErrorPacket );
                                                    if( iStatus != 0 )
                                                    {
                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                    }
                                                }
                                                else
                                                {
                                                    // Incoming packets change shared flags or trigger
                                                    // replies. Only FC2 requests with SC 0x21 carry data
                                                    // to the caller.
                                                    switch( iFC )
                                                    {
                                                        case FC2_Request:
                                                            // The SC of a request is compared with
                                                            // FC33_StatusRequest, value 0x0021, the SC that
                                                            // ConnectedThread.WriteData puts into its own
                                                            // requests. Requests with any other SC are dropped
                                                            // without a reply.
                                                            if( iSC == FC33_StatusRequest )
                                                            {
                                                                // Get data from packet.
                                                                iStatus = ReadMessageData( oBytes, ref oMessageData );
                                                                if( iStatus != 0 )
                                                                {
                                                                    _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                                }
                                                                else
                                                                {
                                                                    // what 2 delivers the request's data bytes as the
                                                                    // object, with their count in arg1, before the ACK
                                                                    // is sent.
                                                                    _service._handler.ObtainMessage( 2, oMessageData.Length, -1, oMessageData ).SendToTarget();

                                                                    // Send back ACK
                                                                    iStatus = SendACKMessage( iValidationCode );
                                                                    // A failed ACK is reported, but the data has already
                                                                    // been delivered.
                                                                    if( iStatus != 0 )
                                                                    {
                                                                        _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                                    }
                                                                }
                                                            }
                                                            break;

                                                        case FC17_ACK:
                                                            // An ACK that arrives while no request is waiting
                                                            // for one is ignored.
                                                            if( _service.m_bWaitingForACK )
                                                            {
                                                                _service.m_bWaitingForACK = false;
                                                            }
                                                            break;

                                                        case FC18_NAK:
                                                            if( _service.m_bWaitingForACK )
                                                            {
                                                                // The NAK is recorded before the waiting flag is
                                                                // cleared, so the polling WriteData already sees the
                                                                // NAK when it stops waiting.
                                                                _service.m_bNAKReceived = true;
                                                                _service.m_bWaitingForACK = false;
                                                            }
                                                            break;

                                                        case FC33_StatusRequest:
                                                            // Send back a status response packet.
                                                            iStatus = SendStatusResponseMessage( iValidationCode );
                                                            // A status request is answered at once with an FC34
                                                            // packet that carries the request's validation code.
                                                            if( iStatus != 0 )
                                                            {
                                                                _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                            }
                                                            break;

                                                        case FC34_StatusResponse:
                                                            // Set status.
                                                            _service.m_bWaitingForStatusResponse = false;
                                                            // A status response only clears the waiting flag;
                                                            // nothing else is recorded.
                                                            break;

                                                        default:
                                                            _service.m_sLastError = "Invalid FC received: " + iFC.ToString();
                                                            _service._handler.ObtainMessage( 7, iStatus, -1, _service.m_sLastError ).SendToTarget();
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Pauses 100 ms after each round before the next blocking read.
                        Thread.Sleep( 100 );
                    }
                    catch (IOException e) 
                    {
                        Log.Error( TAG, "disconnected", e );
                        // An IOException, whether from the stream directly or rethrown by the
                        // reading helpers, means the link is gone. ConnectionLost restarts
                        // listening, and this thread ends.
                        _service.ConnectionLost();
                        break;
                    }
                    catch( Java.Lang.Exception ex )
                    {
                        // Any other Java exception is recorded here and reported with status 1,
                        // and the loop keeps reading.
                        _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                        _service._handler.ObtainMessage( 7, 1, -1, _service.m_sLastError ).SendToTarget();
                    }
                }
            }

            /// <summary>
            /// Reassembles one packet after Run has read its first byte, in three stages that must
            /// run in order. ReadForSTAP finds the start marker and seeds oMessageBytes with its 4
            /// bytes, ReadBlockLength appends the 4-byte total length, and ReadRestOfMessage reads
            /// the remainder up to that length. bExist is set only when every stage completes and
            /// the last four bytes match 55 AA 00 FF. A stage that gives up returns 0 with bExist
            /// false, so the bytes read so far are discarded.
            /// </summary>
            private int CheckForInputMessage( ref bool bExist, ref byte[] oMessageBytes, bool bOneByteAlreadyRead, byte[] oBytesAlreadyRead )
            {
                bool bFoundSTAP   = false;
                bool bAfterHeader = false;
                int iBlockLength  = -1;
                bool bBlockLength = false;
                bool bValidETX    = false;

                try
                {
                    // Cleared first, so every early return reports that no packet was found.
                    bExist = false;

                    // Read for STAP
                    if( ReadForSTAP( ref bFoundSTAP, ref oMessageBytes, bOneByteAlreadyRead, oBytesAlreadyRead ) != 0 )
                    {
                        return 1;
                    }

                    if( bFoundSTAP == false )
                    {
                        return 0;
                    }

                    // Read block length to get the rest of the packet
                    bAfterHeader = false;

                    if( ReadBlockLength( ref bAfterHeader, ref iBlockLength, ref oMessageBytes ) != 0 )
                    {
                        return 1;
                    }

                    if( bAfterHeader == false )
                    {
                        return 0;
                    }

                    // Continue to read after header.
                    bBlockLength = false;

                    if( ReadRestOfMessage( iBlockLength, ref oMessageBytes, ref bBlockLength ) != 0 )
                    {
                        return 1;
                    }

                    if( bBlockLength == false )
                    {
                        return 0;
                    }

                    // BlockLength counts the whole packet, so its last four bytes sit at
                    // BlockLength-4 through BlockLength-1. Example: in a 33-byte packet the end
                    // marker occupies indexes 29 to 32.
                    if( oMessageBytes[ iBlockLength - 4 ] == 0x55 &&
                        oMessageBytes[ iBlockLength - 3 ] == 0xAA &&
                        oMessageBytes[ iBlockLength - 2 ] == 0x00 &&
                        oMessageBytes[ iBlockLength - 1 ] == 0xFF )
                    {
                        bValidETX = true;
                    }

                    if( bValidETX == false )
                    {
                        return 0;
                    }

                    bExist = true;
                }
                catch( IOException )
                {
                    // An IOException is rethrown rather than turned into a status code, so Run's
                    // handler treats it as a lost connection. The original message and cause are
                    // not carried over.
                    throw new IOException();
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Scans incoming bytes one at a time for the four-byte start marker FF 00 AA 55. The
            /// byte already read in Run is the first one tested, and further bytes are read only
            /// while IsDataAvailable reports data.
            /// </summary>
            private int ReadForSTAP( ref bool bFoundSTAP, ref byte[] oMessageBytes, bool bOneByteAlreadyRead, byte[] oBytesAlreadyRead )
            {
                int iMaxUnsuccessfulCounts = 10;
                int iUnsuccessfulCount = 1;
                int iBytesAvailable = -1;
                byte[] inbuffer = null;
                // lastbyte holds the marker byte expected next: FF, then 00, then AA, then 55. A
                // matching byte advances it, and any other byte resets it to FF. Example: for the
                // bytes 12 FF 00 AA 55, FF stays expected after 12, then 00 and AA advance it, and
                // the 55 sets bFoundSTAP.
                byte lastbyte = 0xFF;

                try
                {
                    bFoundSTAP = false;

                    while( iUnsuccessfulCount <= iMaxUnsuccessfulCounts && bFoundSTAP == false )
                    {
                        if( mmInStream.IsDataAvailable() == true )
                        {  
                            iBytesAvailable = 1;

                            while( iBytesAvailable > 0 && bFoundSTAP == false )
                            {
                                inbuffer = new byte[ 1 ];
                                
                                for( int iCount = 0; iCount < iBytesAvailable; iCount++ )
                                {
                                    // Get bytes.
                                    if( bOneByteAlreadyRead == true )
                                    {
                                        bOneByteAlreadyRead = false;
                                        // The byte from Run's blocking read is used once, before
                                        // any further byte is read from the stream.
                                        inbuffer[ 0 ] = oBytesAlreadyRead[ 0 ];
                                    }
                                    else
                                    {
                                        mmInStream.Read( inbuffer, 0, 1 ); // Get STX
                                    }

                                    if( inbuffer[ 0 ] == lastbyte )
                                    {
                                        if( lastbyte == 0xFF )
                                        {
                                            lastbyte = 0x00;
                                        }
                                        else if( lastbyte == 0x00 )
                                        {
                                            lastbyte = 0xAA;
                                        }
                                        else if( lastbyte == 0xAA )
                                        {
                                            lastbyte = 0x55;
                                        }
                                        else if( lastbyte == 0x55 )
                                        {
                                            bFoundSTAP = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        lastbyte = 0xFF;
                                    }
                                }

                                // The inner loop keeps reading while more bytes are already
                                // buffered. Once the stream is empty, control returns to the outer
                                // loop.
                                if( mmInStream.IsDataAvailable() == true )
                                {  
                                    iBytesAvailable = 1;
                                }
                                else
                                {
                                    iBytesAvailable = 0;
                                }
                            }
                        }
                    }

                    if( bFoundSTAP == true )
                    {
                        // The marker bytes were consumed from the stream, so they are rebuilt here
                        // to start the packet buffer at offset 0, where BuildDMPP2020Packet also
                        // puts them.
                        oMessageBytes = new byte[ 4 ];
                        oMessageBytes[ 0 ] = 0xFF;
                        oMessageBytes[ 1 ] = 0x00;
                        oMessageBytes[ 2 ] = 0xAA;
                        oMessageBytes[ 3 ] = 0x55;
                    }
                }
                catch( IOException )
                {
                    throw new IOException();
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Reads the four BlockLength bytes that follow the start marker, one at a time as they
            /// become available, and appends them to oMessageBytes. After that the buffer holds 8
            /// bytes, with the length at offsets 4 to 7.
            /// </summary>
            private int ReadBlockLength( ref bool bFoundBlockLength, ref int iBlockLength, ref byte[] oMessageBytes )
            {
                int iMaxUnsuccessfulCounts = 10;
                int iUnsuccessfulCount = 1;
                int iBytesAvailable = -1;
                int iByteCount = 0;
                byte[] inbuffer = null;
                byte[] oLengthArray = null;

                try
                {
                    bFoundBlockLength = false;
                    oLengthArray = new byte[ 4 ];

                    while( iUnsuccessfulCount <= iMaxUnsuccessfulCounts && bFoundBlockLength == false )
                    {
                        if( mmInStream.IsDataAvailable() == true )
                        {  
                            iBytesAvailable = 1;

                            while( iBytesAvailable > 0 && bFoundBlockLength == false )
                            {
                                // iByteCount tells which of the four length bytes has just
                                // arrived; the fourth one ends the loop.
                                iByteCount++;
                                inbuffer = new byte[ 1 ];

                                mmInStream.Read( inbuffer, 0, 1 );

                                if( iByteCount == 1 )
                                {
                                    oLengthArray[ 0 ] = inbuffer[ 0 ];
                                }
                                else if( iByteCount == 2 )
                                {
                                    oLengthArray[ 1 ] = inbuffer[ 0 ];
                                }
                                else if( iByteCount == 3 )
                                {
                                    oLengthArray[ 2 ] = inbuffer[ 0 ];
                                }
                                else if( iByteCount == 4 )
                                {
                                    oLengthArray[ 3 ] = inbuffer[ 0 ];
                                    bFoundBlockLength = true;
                                }

                                if( mmInStream.IsDataAvailable() == true )
                                {  
                                    iBytesAvailable = 1;
                                }
                                else
                                {
                                    iBytesAvailable = 0;
                                }
                            }
                        }
                    }

                    if( bFoundBlockLength == true )
                    {
                        // Converted in platform byte order. Example: on a little-endian device the
                        // bytes 21 00 00 00 give a block length of 33.
                        iBlockLength = BitConverter.ToInt32( oLengthArray, 0 );

                        // Resize MessageBytes for block length.
                        Array.Resize( ref oMessageBytes, oMessageBytes.Length + 4 );

                        // oMessageBytes has just grown from 4 to 8 bytes, so the length goes into
                        // indexes 4 to 7.
                        if( PerformBufferCopy( "ReadBlockLength", oLengthArray, ref oMessageBytes, 0, 4, 4 ) != 0 )
                        {
                            return 1;
                        }
                    }
                }
                catch( IOException )
                {
                    throw new IOException();
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Reads the rest of the packet, BlockLength minus the 8 bytes already held, in chunks
            /// of up to 1024 bytes gathered in a MemoryStream, then appends them to oMessageBytes.
            /// While data keeps arriving it reads on. When the stream is empty it sleeps 250 ms and
            /// counts a miss, and after about ten such waits in a row it gives up with
            /// bBlockLengthRead false.
            /// </summary>
            private int ReadRestOfMessage( int iBlockLength, ref byte[] oMessageBytes, ref bool bBlockLengthRead )
            {
                int iMaxUnsuccessfulCounts = 10;
                int iUnsuccessfulCount = 1;
                int iBytesAvailable = -1;
                int iBlockStart = 0;
                int iNumToBlockLengthRead = 0;
                int iNumToRead = 0;
                byte[] oInBuff = null;
                int iInBufferSize = 1024;
                bool bDisplayUpdate = false;
                byte[] oChunk = null;
                MemoryStream oReceived = null;

                try
                {
                    // A packet holds at least STAP, BlockLength, a 16 byte header and ETX.
                    if( iBlockLength < 28 )
                    {
                        // A block shorter than 28 bytes cannot hold the 4-byte start marker, the
                        // 4-byte length, the 16-byte header and the 4-byte end marker, so it is
                        // rejected with status 1.
                        _service.m_sLastError = "Invalid block length received: " + iBlockLength.ToString();
                        return 1;
                    }

                    // A block over ten million bytes posts a progress message as what 8 after each
                    // chunk.
                    if( iBlockLength > 10000000 )
                    {
                        bDisplayUpdate = true;
                    }

                    bBlockLengthRead = false;

                    // iNumToRead counts down as bytes arrive, while iNumToBlockLengthRead keeps
                    // the starting count for the final copy. Example: a 33-byte packet with 8
                    // bytes already held leaves 25 to read.
                    iNumToRead = iBlockLength - oMessageBytes.Length;
                    iNumToBlockLengthRead = iNumToRead;
                    oChunk = new byte[ iInBufferSize ];
                    oReceived = new MemoryStream();

                    while( iUnsuccessfulCount <= iMaxUnsuccessfulCounts && bBlockLengthRead == false )
                    {
                        if( mmInStream.IsDataAvailable() == true )
                        {  
                            iBytesAvailable = iInBufferSize;

                            while( iBytesAvailable > 0 && bBlockLengthRead == false )
                            {
                                int iBytesRead = -1;

                                if( iBytesAvailable >= iNumToRead )
                                {
                                    // Never asks for more than is still missing, so the bytes of
                                    // the next packet stay in the stream.
                                    iBytesAvailable = iNumToRead;
                                }

                                // Read may return fewer bytes than asked for. The count it returns
                                // drives both the MemoryStream write and the remaining total.
                                iBytesRead = mmInStream.Read( oChunk, 0, Math.Min( iBytesAvailable, oChunk.Length ) );

                                if( iBytesRead > 0 )
                                {
                                    oReceived.Write( oChunk, 0, iBytesRead );
                                }

                                iBlockStart += iBytesRead;
                                iNumToRead = iNumToRead - iBytesRead;

                                // Check to see if Block Length was read.
                                if( iNumToRead == 0 )
                                {
                                    bBlockLengthRead = true;
                                }

                                if( mmInStream.IsDataAvailable() == true )
                                {  
                                    iBytesAvailable = iNumToRead;
                                    // Data arriving again resets the miss counter, so only
                                    // consecutive empty checks count toward giving up.
                                    iUnsuccessfulCount = 0;
                                }
                                else
                                {
                                    iBytesAvailable = 0;
                                }

                                // If this is going to be a big transfer then show progress.
                                if( bDisplayUpdate )
                                {
                                    var fwmsg = _service._handler.ObtainMessage(8);
                                    Bundle data = new Bundle();
                                    // The product is computed in long so that a large block times
                                    // 100 does not overflow int. Example: a 20,000,000-byte block
                                    // with 5,000,000 bytes left reports 15,000,000 * 100 /
                                    // 20,000,000 = 75.
                                    data.PutInt("firmware_transfer_pct", (int)((iBlockLength - iNumToRead) * 100L / iBlockLength));
                                    fwmsg.Data = data;
                                    _service._handler.SendMessage(fwmsg);
                                }
                            }
                        }

                        if( bBlockLengthRead == false )
                        {
                            if( iUnsuccessfulCount <= iMaxUnsuccessfulCounts )
                            {
                                Thread.Sleep( 250 ); // 1/4 second
                                iUnsuccessfulCount++;
                            }
                        }
                    }

                    if( bBlockLengthRead == true )
                    {
                        // The received bytes go right after the 8 already held: the buffer grows
                        // by iNumToBlockLengthRead, and the copy starts at the old length.
                        // Example: 25 bytes extend a 33-byte packet's buffer from 8 to 33.
                        oInBuff = oReceived.ToArray();

                        // Resize MessageBytes for rest of packet.
                        Array.Resize( ref oMessageBytes, oMessageBytes.Length + iNumToBlockLengthRead );
                    
                        // Add received data to report response buffer.
                        if( PerformBufferCopy( "ReadRestOfPacket", oInBuff, ref oMessageBytes, 0, ( oMessageBytes.Length - iNumToBlockLengthRead ), iNumToBlockLengthRead ) != 0 )
                        {
                            return 1;
                        }
                    }
                }
                catch( IOException )
                {
                    // The same rethrow as in CheckForInputMessage, so a link dropped during a long
                    // transfer still reaches Run as an IOException.
                    throw new IOException();
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Sends buffer as the data of an FC2 request with SC 0x21. It then blocks the calling
            /// thread until the reading loop in Run sees an ACK or a NAK, or about thirty seconds
            /// pass. Returns 0 only on an ACK; a NAK, a timeout or a build or send failure returns
            /// 1 with m_sLastError set.
            /// </summary>
            public int WriteData(byte[] buffer)
            {
                int iFC = FC2_Request;
                int iSC = FC33_StatusRequest;
                byte[] oPacket = null;
                int iTimeoutSeconds = 30;
                int iSleepMilliseconds = 250;
                int iSleepCount = 0;

                try
                {
                    // The service's validation code field is passed by reference, so the increment
                    // is stored before the packet is built and each request carries a fresh code.
                    if( GetNextValidationCode( ref _service.m_iValidationCode ) != 0 )
                    {
                        return 1;
                    }

                    // The data length is buffer.Length, so the packet is buffer.Length + 28 bytes
                    // long.
                    if( BuildDMPP2020Packet( _service.m_iValidationCode, iFC, iSC, buffer, buffer.Length, ref oPacket ) != 0 )
                    {
                        return 1;
                    }

                    if( Write( oPacket ) != 0 )
                    {
                        return 1;
                    }

                    // Now that status message has been sent wait for a ACK packet response.
                    _service.m_bNAKReceived = false;
                    // The flags are reset for this request. Run clears m_bWaitingForACK when the
                    // reply comes, and for a NAK it sets m_bNAKReceived first.
                    _service.m_bWaitingForACK = true;

                    // With 30 seconds and 250 ms sleeps this gives 30 * (1000 / 250) = 120. The
                    // loop counts from 120 down to 0, so up to 121 sleeps, about 30.25 seconds.
                    iSleepCount = ( iTimeoutSeconds * ( 1000 / iSleepMilliseconds ) );

                    for( ; iSleepCount >= 0 && _service.m_bWaitingForACK == true; iSleepCount-- )
                    {
                        Thread.Sleep( iSleepMilliseconds );
                    }

                    // Still waiting means no reply arrived. The flag is cleared so that Run
                    // ignores a late ACK.
                    if( _service.m_bWaitingForACK == true )
                    {
                        _service.m_sLastError = "Timeout waiting for ACK response.";
                        _service.m_bWaitingForACK = false;
                        return 1;
                    }

                    // A NAK also clears the waiting flag, so this flag is the only thing that
                    // tells it apart from an ACK.
                    if( _service.m_bNAKReceived == true )
                    {
                        _service.m_sLastError = "NAK response received.";
                        return 1;
                    }
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Writes the whole packet to the socket's output stream. WriteData calls it on the
            /// caller's thread, and Run calls it on the reader thread for replies.
            /// </summary>
            private int Write( byte[] buffer )
            {
                try {
                    mmOutStream.Write( buffer, 0, buffer.Length );
                } catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Closing the socket ends the blocking read in Run with an IOException.
            /// </summary>
            public void Cancel()
            {
                try {
                mmSocket.Close();
                } catch (IOException e) {
                  Log.Error(TAG, "close() of connect socket failed", e);
                }
            }

            /// <summary>
            /// Lays out a packet of iDataLength + 28 bytes: the start marker FF 00 AA 55 at 0-3,
            /// the total length at 4-7, header length 16 at 8-9, FC at 10-11, the validation code
            /// at 12-15, the data length at 16-19, SC at 20-21, destination 1 at 22-23, the data
            /// from 24, and 55 AA 00 FF in the last four bytes. Example: 5 data bytes give a
            /// 33-byte packet with the data at 24-28.
            /// </summary>
            private int BuildDMPP2020Packet( int iValidationCode, int iFC, int iSC, byte[] oData, int iDataLength, ref byte[] oMessage )
            {
                // sLogMsg records which step was reached, so a failure message can name it.
                string sLogMsg = "a";
                int iPacketSize = 0;
                byte[] oBytes = null;

                try
                {
                    sLogMsg = "b";
                    iPacketSize = iDataLength + 28;

                    sLogMsg = "c";
                    oMessage = new byte[ iPacketSize ];

                    // STAP
                    sLogMsg = "d";
                    oMessage[ 0 ] = 0xFF;
                    oMessage[ 1 ] = 0x00;
                    oMessage[ 2 ] = 0xAA;
                    oMessage[ 3 ] = 0x55;

                    // BlockLength
                    sLogMsg = "e";
                    // BlockLength is the size of the whole packet, markers included.
                    // ReadRestOfMessage and the end-marker check in CheckForInputMessage rely on
                    // that.
                    oBytes = BitConverter.GetBytes( iPacketSize );
                    sLogMsg = "e1 (oBytes.Length = " + oBytes.Length + ")";
                    sLogMsg = "e2";
                    oMessage[ 4 ] = oBytes[ 0 ];
                    sLogMsg = "e3";
                    oMessage[ 5 ] = oBytes[ 1 ];
                    sLogMsg = "e4";
                    oMessage[ 6 ] = oBytes[ 2 ];
                    sLogMsg = "e5";
                    oMessage[ 7 ] = oBytes[ 3 ];

                    // Header Length
                    sLogMsg = "f";
                    // ToInt16 makes GetBytes return exactly two bytes for the two-byte fields.
                    // Multi-byte fields are written in platform byte order, the order Run reads
                    // them back in.
                    oBytes = BitConverter.GetBytes( Convert.ToInt16( 16 ) );
                    oMessage[ 8 ] = oBytes[ 0 ];
                    oMessage[ 9 ] = oBytes[ 1 ];

                    // FC
                    sLogMsg = "g";
                    oBytes = BitConverter.GetBytes( Convert.ToInt16( iFC ) );
                    oMessage[ 10 ] = oBytes[ 0 ];
                    oMessage[ 11 ] = oBytes[ 1 ];

                    // ValidationCode
                    sLogMsg = "h";
                    oBytes = BitConverter.GetBytes( iValidationCode );
                    oMessage[ 12 ] = oBytes[ 0 ];
                    oMessage[ 13 ] = oBytes[ 1 ];
                    oMessage[ 14 ] = oBytes[ 2 ];
                    oMessage[ 15 ] = oBytes[ 3 ];

                    // DataLength
                    sLogMsg = "i";
                    oBytes = BitConverter.GetBytes( iDataLength );
                    oMessage[ 16 ] = oBytes[ 0 ];
                    oMessage[ 17 ] = oBytes[ 1 ];
                    oMessage[ 18 ] = oBytes[ 2 ];
                    oMessage[ 19 ] = oBytes[ 3 ];

                    // SC
                    sLogMsg = "j";
                    oBytes = BitConverter.GetBytes( Convert.ToInt16( iSC ) );
                    oMessage[ 20 ] = oBytes[ 0 ];
                    oMessage[ 21 ] = oBytes[ 1 ];

                    // DST
                    sLogMsg = "k";
                    // Destination is always 1, the only value Run accepts on incoming packets.
                    oBytes = BitConverter.GetBytes( Convert.ToInt16( 1 ) );
                    oMessage[ 22 ] = oBytes[ 0 ];
                    oMessage[ 23 ] = oBytes[ 1 ];

                    // Data
                    sLogMsg = "l";
                    if( iDataLength > 0 )
                    {
                        // Data is copied only when iDataLength is positive, so null data with
                        // length 0 is allowed. PerformBufferCopy checks that oData holds at least
                        // iDataLength bytes.
                        if( PerformBufferCopy( "BuildPacket", oData, ref oMessage, 0, ( 24 ), iDataLength ) != 0 )
                        {
                            return 1;
                        }
                    }

                    // ETX
                    sLogMsg = "m";
                    // The end marker is the start marker in reverse order.
                    oMessage[ iPacketSize - 4 ] = 0x55;
                    oMessage[ iPacketSize - 3 ] = 0xAA;
                    oMessage[ iPacketSize - 2 ] = 0x00;
                    oMessage[ iPacketSize - 1 ] = 0xFF;
                }
                catch( Java.Lang.Exception ex )
                {
                    // The error text includes the sLogMsg step letter that was reached before the
                    // exception.
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + " - " + sLogMsg + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Computes the current code plus one, wrapping to 1 when that would reach 9999, and
            /// posts the result as what 6 under the key validation_code. It is called with a
            /// reference to _service.m_iValidationCode, so the new value is written straight into
            /// the service field. Example: 41 becomes 42, and 9998 becomes 1.
            /// </summary>
            private int GetNextValidationCode( ref int iNextValidationCode )
            {
                try
                {
                    iNextValidationCode = _service.m_iValidationCode + 1;

                    // On a wrap the service field is also set here. With the by-reference call,
                    // both writes reach the same field.
                    if( iNextValidationCode >= 9999 )
                    {
                        _service.m_iValidationCode = 1;
                        iNextValidationCode = 1;
                    }

                    Message msg = _service._handler.ObtainMessage(6);
                    Bundle data = new Bundle();
                    data.PutInt("validation_code", iNextValidationCode);
                    msg.Data = data;
                    _service._handler.SendMessage(msg);

                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Answers a received request with an FC17 packet that has no data, reusing the
            /// request's validation code, with SC 0x21.
            /// </summary>
            private int SendACKMessage( int iValidationCode )
            {
                byte[] oPacket = null;

                try
                {           
                    if( BuildDMPP2020Packet( iValidationCode, FC17_ACK, FC33_StatusRequest, null, 0, ref oPacket ) != 0 )
                    {
                        return 1;
                    }

                    // Send ACK packet.
                    if( Write( oPacket ) != 0 )
                    {
                        return 1;
                    }
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            private int SendStatusResponseMessage( int iValidationCode )
            {
                byte[] oPacket = null;

                try
                {           
                    // Answers a status request with an FC34 packet that has no data, reusing the
                    // request's validation code, with SC 0x21.
                    if( BuildDMPP2020Packet( iValidationCode, FC34_StatusResponse, FC33_StatusRequest, null, 0, ref oPacket ) != 0 )
                    {
                        return 1;
                    }

                    // Send status response packet.
                    if( Write( oPacket ) != 0 )
                    {
                        return 1;
                    }
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError = "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Lists the FC values a received header may carry; any other value is answered with
            /// SC49_InvalidFC.
            /// </summary>
            private bool IsValidFC( int iFC )
            {
                switch( iFC )
                {
                    case FC2_Request:
                    case FC17_ACK:
                    case FC18_NAK:
                    case FC33_StatusRequest:
                    case FC34_StatusResponse:
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Lists the SC values a received header may carry; any other value is answered with
            /// SC51_InvalidHeader.
            /// </summary>
            private bool IsValidSC( int iSC )
            {
                switch( iSC )
                {
                    case SC1_ACK:
                    case SC17_PermanentError:
                    case SC18_TemporaryError:
                    case SC19_LogicalError:
                    case SC33_AvailableAndReady:
                    case SC34_AvailableNotReady:
                    case SC35_NotAvailableNotReady:
                    case SC49_InvalidFC:
                    case SC51_InvalidHeader:
                    case SC52_FunctionNotSupported:
                    case SC67_HeaderNot16:
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Takes DataLength from offset 16 and copies that many bytes from offset 24, where the
            /// data starts after the header. It is called only after Run has checked that
            /// DataLength matches the packet size, and a length of 0 yields an empty array.
            /// </summary>
            private int ReadMessageData( byte[] oMessage, ref byte[] oData )
            {
                int iNumDataBytes = 0;

                try
                {
                    // Get NumDataBytes from packet.
                    byte[] oBytes = new byte[ 4 ];
                    if( PerformBufferCopy( "MessageData NumDataBytes", oMessage, ref oBytes, 16, 0, 4 ) != 0 )
                    {
                        return 1;
                    }

                    iNumDataBytes = BitConverter.ToInt32( oBytes, 0 );

                    // Get data from packet.
                    oData = new byte[ iNumDataBytes ];
                    // Both copies carry the same description text, so a failure message does not
                    // show which of the two failed.
                    if( PerformBufferCopy( "MessageData NumDataBytes", oMessage, ref oData, 24, 0, iNumDataBytes ) != 0 )
                    {
                        return 1;
                    }
                }
                catch( Java.Lang.Exception ex )
                {
                    _service.m_sLastError =  "Error (" + MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name + "): " + ex.Message;
                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Copies iLength bytes from oSrcBuff at iSrcStart to oDstBuff at iDstStart, after
            /// checking that the last index each side needs exists. A short buffer returns 1 with a
            /// message giving the found and the needed last index instead of throwing. Example:
            /// reading 4 bytes from offset 16 of a 28-byte packet needs index 19, which is within
            /// the upper bound of 27.
            /// </summary>
            private int PerformBufferCopy( string sCallDesc, byte[] oSrcBuff, ref byte[] oDstBuff, int iSrcStart, int iDstStart, int iLength )
            {
                try
                {            
                    // GetUpperBound(0) is the last valid index, one less than the length, so it is
                    // compared with the last index the copy touches.
                    if( oSrcBuff.GetUpperBound(0) < ( iSrcStart + ( iLength - 1 ) ) )
                    {
                        _service.m_sLastError = "Source Buffer is not large enough for Buffer Copy (" + sCallDesc + " - found " + oSrcBuff.GetUpperBound(0) + ", need " + ( iSrcStart + ( iLength - 1 ) ) + ").";
                        return 1;
                    }

                    if( oDstBuff.GetUpperBound(0) < ( iDstStart + ( iLength - 1 ) ) )
                    {
                        _service.m_sLastError = "Destination Buffer is not large enough for Buffer Copy (" + sCallDesc + " - found " + oDstBuff.GetUpperBound(0) + ", need " + ( iDstStart + ( iLength - 1 ) ) + ").";
                        return 1;
                    }

                    for( int iLcvCount = 0; iLcvCount < iLength; iLcvCount++ )
                    {
                        oDstBuff[ iDstStart + iLcvCount ] = oSrcBuff[ iSrcStart + iLcvCount ];
                    }
                }
                catch( Exception ex )
                {
                    // Catches any exception, including the one a null buffer causes, and turns it
                    // into status 1.
                    _service.m_sLastError = "Error (PerformBufferCopy): " + ex.Message;
                    return 1;
                }

                return 0;
            }
        }
    }
}
