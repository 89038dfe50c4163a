/*
 * Client for a physics server over TCP, with the factory handing out one instance per host and
 * port. Requests are BSON-encoded, framed with a short ASCII length header and written under a
 * send lock. The first send opens the socket and starts a background thread that reads framed
 * responses in a loop. Each response either goes to the one waiting synchronous caller, matched by
 * RequestID, or is queued to the thread pool for the handler registered under its AlgorithmID.
 * Algorithm proxies are identified with the server once per type and then cached.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agilent.Physics;

namespace Keysight.PhysicsJson
{
    public static class PhysicsJsonServerFactory
    {
        private static object m_lock = new object();
        static Dictionary<string, IPhysicsServer> m_servers = new Dictionary<string, IPhysicsServer>();

        /// <summary>
        /// Returns the shared server for this host and port, creating it on the first request.
        /// Construction happens inside the lock and asks the server for its version, so other
        /// Connect calls wait for that round trip, and if construction throws, nothing is cached.
        /// </summary>
        public static IPhysicsServer Connect(string hostname, int port)
        {
            IPhysicsServer ret;
            lock (m_lock)
            {
                // For example, host hostA and port 5000 give the key hostA+5000. The host string
                // is used as given, so two spellings of one host get separate servers.
                string key = hostname + "+" + port.ToString();
                if (m_servers.ContainsKey(key))
                {
                    ret = m_servers[key];
                }
                else
                {
                    ret = new PhysicsJsonServer(hostname, port);
                    m_servers.Add(key, ret);
                }
            }
            return ret;
        }
    }
    
    public class PhysicsJsonServer : IPhysicsServer
    {
        private int m_port;
        private string m_host;

        /// <summary>
        /// Fetched in the constructor, and the instance never asks again.
        /// </summary>
        private Agilent.Physics.Version m_version;

        public IVersion Version
        {
            get { return m_version; }
        }

        /// <summary>
        /// Null until the first Send connects, and set back to null whenever the connection is
        /// dropped, which makes the next Send reconnect.
        /// </summary>
        private Socket m_socket;

        /// <summary>
        /// Serializes writers of the socket so that frames from different threads never interleave,
        /// and also covers connecting and reconnecting.
        /// </summary>
        private object m_sendLock = new object();

        private Thread m_receiveThread; 

        //have to make sure there's only one thread issuing sync requests at a time.
        //lock whenever this object is used
        private object m_syncRequestLock = new object();

        //this is Guid.Empty while not valid
        //MakeSyncRequest sets and resets this
        //message receipt logic uses this to show that it's a synchronous message
        private Guid m_syncRequestID;

        /// <summary>
        /// Set by the receive thread either when the awaited reply arrives or when the connection
        /// is lost. It is auto-reset, so each Set releases one wait.
        /// </summary>
        private AutoResetEvent m_syncResetEvent = new AutoResetEvent(false);
        
        /// <summary>
        /// Hand-off slot from the receive thread to MakeSyncRequest, written before the event is
        /// set and read and cleared after the wait.
        /// </summary>
        private PhysicsJsonResponse m_syncResponse;

        private const int BUFFER_SIZE = 4096;

        /// <summary>
        /// Cache of proxies by type, including a null entry for any type the switch does not cover.
        /// </summary>
        private Dictionary<PhysicsAlgorithmType, PhysicsAlgorithm> m_Algorithms
            = new Dictionary<PhysicsAlgorithmType, PhysicsAlgorithm>();

        /// <summary>
        /// Per-algorithm callbacks for responses that are not a pending synchronous reply. The
        /// receive thread reads this table, so both sides lock it.
        /// </summary>
        private Dictionary<Guid, WaitCallback> m_asyncHandlers 
            = new Dictionary<Guid, WaitCallback>();

        /// <summary>
        /// Construction needs the network: GetServerVersion sends a request, which connects, and
        /// blocks until the reply arrives or the connection is lost.
        /// </summary>
        public PhysicsJsonServer(string hostname, int port)
        {
            m_host = hostname;
            m_port = port;

            m_version = GetServerVersion();
        }

        public IPhysicsAlgorithm InitializeAlgorithm(string algorithmTypeString)
        {
            return InitializeAlgorithm(algorithmTypeString, 0);
        }
        /// <summary>
        /// Returns the cached proxy for the type when there is one. Otherwise it asks the server
        /// for the algorithm's id and builds the matching proxy, and an unparsable name or an empty
        /// id returns null without caching anything.
        /// </summary>
        public IPhysicsAlgorithm InitializeAlgorithm(string algorithmTypeString, int queue = 0)
        {
            PhysicsAlgorithmType algorithmType;
            // Enum.TryParse is case-sensitive in this overload and also accepts a numeric string,
            // even one matching no named member, which then reaches the default case.
            if (Enum.TryParse<PhysicsAlgorithmType>(algorithmTypeString, out algorithmType) == false)
            {
                return null;
            }

            if (m_Algorithms.ContainsKey(algorithmType))
            {
                return m_Algorithms[algorithmType];
            }

            // Sent with Guid.Empty as the algorithm id because no id exists yet, and the id to use
            // comes back in the reply's AlgorithmID.
            PhysicsJsonResponse msg = this.MakeSyncRequest(new PhysicsJsonRequest(Guid.Empty, "IdentifyAlgorithm", new object[] { algorithmType }));
            Guid algorithmID = msg.AlgorithmID;

            //INVALID ID
            if (algorithmID == Guid.Empty)
            {
                return null;
            }

            PhysicsAlgorithm activeAlgorithm;
            switch (algorithmType)
            {
                case PhysicsAlgorithmType.RequestTypesList:
                    {
                        activeAlgorithm = new RequestTypesList.RequestTypesListAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.AlignmentsList:
                    {
                        activeAlgorithm = new AlignmentsList.AlignmentsListAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.HWCapability:
                    {
                        activeAlgorithm = new HWCapability.HWCapabilityAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.PhysicsStatus:
                    {
                        activeAlgorithm = new PhysicsStatus.PhysicsStatusAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.ResourceLock:
                    {
                        activeAlgorithm = new ResourceLock.ResourceLockAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.IQPairs:
                    {
                        activeAlgorithm = new IQPairs.IQPairsAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.SteppedBuckets:
                    {
                        activeAlgorithm = new SteppedBuckets.SteppedBucketsAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.PhysicsHardwareStatistics:
                    {
                        activeAlgorithm = new PhysicsHardwareStatistics.PhysicsHardwareStatisticsAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.Batch:
                    {
                        activeAlgorithm = new Batch.BatchAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.VersionInformation:
                    {
                        activeAlgorithm = new VersionInformation.VersionInformationAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.DANLBuckets:
                    {
                        activeAlgorithm = new DANLBuckets.DANLBucketsAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.NoiseSource:
                    {
                        activeAlgorithm = new NoiseSource.NoiseSourceAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.SweptBuckets:
                    {
                        activeAlgorithm = new SweptBuckets.SweptBucketsAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.AlignmentData:
                    {
                        activeAlgorithm = new AlignmentData.AlignmentDataAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.AttenuationMapping:
                    {
                        activeAlgorithm = new AttenuationMapping.AttenuationMappingAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.PowerRanging:
                    {
                        activeAlgorithm = new PowerRanging.PowerRangingAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.PowerAcquisition:
                    {
                        activeAlgorithm = new PowerAcquisition.PowerAcquisitionAlgorithm(algorithmID, this);
                    }
                    break;

                default:
                    activeAlgorithm = null;
                    break;
            }
            // A type that reaches the default case is cached as null, so later calls return null
            // without asking the server again.
            m_Algorithms.Add(algorithmType, activeAlgorithm);
            return activeAlgorithm;
        }

        /// <summary>
        /// Same flow as InitializeAlgorithm for alignment types, except the name gets the suffix
        /// Alignment before parsing, so Amplitude becomes AmplitudeAlignment. Only the three
        /// alignment types build a proxy, and any other parsed type is cached as null.
        /// </summary>
        public IPhysicsAlgorithm InitializeAlignmentAlgorithm(string alignmentTypeString)
        {
            PhysicsAlgorithmType alignmentType;
            if (Enum.TryParse<PhysicsAlgorithmType>(alignmentTypeString + "Alignment", out alignmentType) == false)
            {
                return null;
            }

            if (m_Algorithms.ContainsKey(alignmentType))
            {
                return m_Algorithms[alignmentType];
            }

            PhysicsJsonResponse msg = this.MakeSyncRequest(new PhysicsJsonRequest(Guid.Empty, "IdentifyAlgorithm", new object[] { alignmentType }));
            Guid algorithmID = msg.AlgorithmID;

            //INVALID ID
            if (algorithmID == Guid.Empty)
            {
                return null;
            }

            PhysicsAlgorithm activeAlgorithm;
            switch (alignmentType)
            {
                case PhysicsAlgorithmType.AmplitudeAlignment:
                    {
                        activeAlgorithm = new Alignment.AmplitudeAlignmentAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.IfFlatnessAlignment:
                    {
                        activeAlgorithm = new Alignment.IfFlatnessAlignmentAlgorithm(algorithmID, this);
                    }
                    break;

                case PhysicsAlgorithmType.RfBurstAlignment:
                    {
                        activeAlgorithm = new Alignment.RfBurstAlignmentAlgorithm(algorithmID, this);
                    }
                    break;

                default:
                    activeAlgorithm = null;
                    break;
            }
            m_Algorithms.Add(alignmentType, activeAlgorithm);
            return activeAlgorithm;
        }

        /// <summary>
        /// Adds the callback that receives this algorithm's asynchronous responses, and a second
        /// registration for the same id throws from Dictionary.Add.
        /// </summary>
        public void RegisterAlgorithm(Guid algorithmID, WaitCallback asyncRequestHandler)
        {
            //the receive thread reads this table while algorithms register
            lock (m_asyncHandlers)
            {
                m_asyncHandlers.Add(algorithmID, asyncRequestHandler);
            }
         }

        /// <summary>
        /// Sends one request and blocks until its reply is matched by RequestID. The lock admits
        /// one synchronous caller at a time because there is only one id slot and one response
        /// slot. The wait has no timeout, and a lost connection ends it with
        /// ServerConnectionException.
        /// </summary>
        public PhysicsJsonResponse MakeSyncRequest(PhysicsJsonRequest request)
        {
            lock (m_syncRequestLock)
            {
                // Set before sending, so ProcessResponse already recognises a reply that arrives
                // quickly.
                m_syncRequestID = request.RequestID;
                //a lost connection may have woken no one; that wake is not for this request
                m_syncResetEvent.Reset();
                MakeAsyncRequest(request);
                m_syncResetEvent.WaitOne();

                PhysicsJsonResponse retVal = m_syncResponse;
                // Cleared before the lock is released, so later responses carrying this RequestID
                // are no longer treated as synchronous.
                m_syncRequestID = Guid.Empty;
                m_syncResponse = null;
                //no response: the receive thread woke us when the connection was lost
                if (retVal == null)
                {
                    throw new ServerConnectionException(new SocketException((int)SocketError.ConnectionReset));
                }
                return retVal;
            }
        }

        /// <summary>
        /// Frames the BSON bytes as '#', one digit giving the length's digit count, the length in
        /// decimal, then the body. For a 1234-byte body the header is #41234, six bytes long, and
        /// 1240 bytes are sent.
        /// </summary>
        public void MakeAsyncRequest(PhysicsJsonRequest request)
        {
            // # (octothorpe) to delineate beginning of message, 
            //then number of digits in number of bytes (at most 9. the max size of an unsigned uint)
            // then actual number of bytes
            byte[] messageInBytes = JsonNetUtility.BsonNetSerialize(request);
            int messageSizeInBytes = messageInBytes.Length;

            //addding one digit to head of number to indicate packet length in digits
            int numDigits = (messageSizeInBytes.ToString()).Length;
            // The digit count must fit in one character, so bodies of 10^9 bytes or more, whose
            // length has ten digits, are refused.
            if (numDigits > 9)
            {
                throw new InvalidOperationException("Error sending request: the length of your request must be less than 10^9 bytes.");
            }

            byte[] headerInBytes = Encoding.ASCII.GetBytes(String.Format("#{0}{1}", numDigits, messageSizeInBytes));
            int headerSizeInBytes = headerInBytes.Length;

            byte[] bytes = new byte[headerSizeInBytes + messageSizeInBytes];
            Array.Copy(headerInBytes, 0, bytes, 0, headerSizeInBytes);
            Array.Copy(messageInBytes, 0, bytes, headerSizeInBytes, messageSizeInBytes);
            Send(bytes);
        }

        /// <summary>
        /// Opens a new socket and tries to connect up to four times, sleeping 250 ms after each of
        /// the first three failures. The fourth failure disposes the socket, leaves m_socket null
        /// and rethrows, and success starts the receive thread.
        /// </summary>
        private void ConnectToServer()
        {
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            int attempts = 0;
            int attemptThreshold = 4;
            while (attempts++ < attemptThreshold)
            {
                try
                {
                    m_socket.Connect(m_host, m_port);
                }
                catch (SocketException ex)
                {
                    //if failure to connect within attempt threshold, throw exception and destroy socket
                    if (attempts == attemptThreshold)
                    {
                        m_socket.Dispose();
                        m_socket = null;
                        throw ex;
                    }
                    Thread.Sleep(250);
                    continue;
                }
                //success, move to instantiating receive thread
                attempts = attemptThreshold;
            }

            // Each connection gets its own receive thread, and as a background thread it does not
            // keep the process alive.
            m_receiveThread = new Thread(ReceiveResponses);
            m_receiveThread.IsBackground = true;

            m_receiveThread.Start();
        }

        /// <summary>
        /// Closing the socket makes the receive thread's blocked read fail, which ends its loop,
        /// and Join then waits for that thread to exit. m_socket is nulled first, so that thread
        /// finds the socket already dropped and does not wake a synchronous waiter.
        /// </summary>
        private void DisconnectFromServer()
        {
            if (m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
            }

            if (m_receiveThread != null)
            {
                m_receiveThread.Join();
                m_receiveThread = null;
            }
        }

        /// <summary>
        /// Runs once per instance from the constructor, so it is the first request sent and the one
        /// that opens the connection. Its ReturnVal must deserialize to a Version.
        /// </summary>
        private Agilent.Physics.Version GetServerVersion()
        {
            PhysicsJsonRequest request = new PhysicsJsonRequest(Guid.Empty, "ServerVersion", null);
            PhysicsJsonResponse msg = MakeSyncRequest(request);
            return (Agilent.Physics.Version)msg.ReturnVal;
        }
        
        /// <summary>
        /// Connects first when there is no socket, all under m_sendLock. A SocketException tears
        /// the connection down, after which ConnectionAborted retries by calling Send again on a
        /// fresh connection and any other error is rethrown.
        /// </summary>
        private void Send(byte[] message)
        {
            lock (m_sendLock)
            {
                if (m_socket == null)
                {
                    ConnectToServer();
                }
                try
                {
                    m_socket.Send(message);
                }
                catch (SocketException ex)
                {   //This is a hack. We're trying to resolve the throwing SocketException with error code 10053 as though
                    //we were trying to reconnect (it doesn't do it automatically if you call Connect() while the error is high)
                    //but without using the Connect method. As a result you might throw a NullPointerException if you modify that part.
                    DisconnectFromServer();
                    if (ex.ErrorCode == (int)SocketError.ConnectionAborted) 
                    {
                        Send(message);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one framed response from the current m_socket: it skips bytes up to '#', reads the
        /// digit count, then that many length digits, then exactly that many body bytes, and
        /// deserializes the body from BSON. A closed, disposed or nulled socket surfaces as
        /// ServerConnectionException.
        /// </summary>
        private PhysicsJsonResponse ReceiveResponse()
        {
            byte[] messageInBytes = null;

            byte[] buffer = new byte[BUFFER_SIZE];

            try
            {
                //wait for octothorpe to delineate beginning of message
                do
                {
                    // A zero-byte read means the peer closed the connection.
                    if (m_socket.Receive(buffer, 0, 1, SocketFlags.None) == 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                } while (buffer[0] != Encoding.ASCII.GetBytes("#")[0]);

                //then the number of digits in the message number of bytes, 
                m_socket.Receive(buffer, 0, 1, SocketFlags.None);
                // One ASCII digit from 1 to 9, as written by MakeAsyncRequest, so for the header
                // #41234 it is 4.
                int numDigits = Convert.ToInt32(Encoding.ASCII.GetString(buffer, 0, 1));
                //then the actual number of bytes, whose digits may arrive in more than one segment
                for (int nread = 0; nread < numDigits; )
                {
                    int n = m_socket.Receive(buffer, nread, numDigits - nread, SocketFlags.None);
                    if (n == 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    nread += n;
                }
                // For #41234 the four digits 1234 give a body of 1234 bytes.
                int numBytes = Convert.ToInt32(Encoding.ASCII.GetString(buffer, 0, numDigits));

                int nrcv = 0;
                int remainingBytes = numBytes;
                messageInBytes = new byte[numBytes];
                while (remainingBytes > 0)
                {
                    // Never asks for more than the bytes still owed, so the next frame's header
                    // stays on the socket. With BUFFER_SIZE at 4096, a 5000-byte body takes at
                    // least two reads.
                    nrcv = m_socket.Receive(buffer, 0, remainingBytes < BUFFER_SIZE ? remainingBytes : BUFFER_SIZE, SocketFlags.None);
                    if (nrcv == 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    Array.Copy(buffer, 0, messageInBytes, numBytes - remainingBytes, nrcv);
                    remainingBytes -= nrcv;
                }
            }
            catch (Exception ex)
            {
                //a socket closed by DisconnectFromServer gives ObjectDisposedException
                if (ex is SocketException || ex is NullReferenceException || ex is ObjectDisposedException)
                {
                    // Wrapping these lets ReceiveResponses treat every way the socket can vanish
                    // as one lost-connection case.
                    throw new ServerConnectionException(ex);
                }
                throw ex;
            }
            return (PhysicsJsonResponse)JsonNetUtility.BsonNetDeserialize(messageInBytes, typeof(PhysicsJsonResponse));
        }

        /// <summary>
        /// Runs on the receive thread for each response. A response whose RequestID matches the
        /// pending synchronous request goes to the waiting caller. Any other goes to the thread
        /// pool for the handler registered under its AlgorithmID, or is dropped when there is none.
        /// </summary>
        private void ProcessResponse(PhysicsJsonResponse response)
        {
            //sync messages have their requestID stored
            //we can check if this is a sync request.
            if (m_syncRequestID != Guid.Empty)
            {
                Guid responseID = response.RequestID;
                if (responseID.Equals(m_syncRequestID))
                {
                    this.m_syncResponse = response;
                    m_syncResetEvent.Set();
                    return;
                }
            }
            //however if these are async responses (i.e Algorithm_BaseComplete)
            //we find the registered callback with AlgorithmID
            WaitCallback asyncHandler;
            lock (m_asyncHandlers)
            {
                m_asyncHandlers.TryGetValue(response.AlgorithmID, out asyncHandler);
            }
            if (asyncHandler != null)
            {
                // Queued rather than called directly, so a slow handler does not hold up reading
                // the next response.
                ThreadPool.QueueUserWorkItem(asyncHandler, response);
            }
        }

        /// <summary>
        /// Receive loop for one connection, running on its own thread until ReceiveResponse reports
        /// a lost connection.
        /// </summary>
        private void ReceiveResponses()
        {
            // Captures the socket this thread reads from, so it can later tell whether that socket
            // is still the current one.
            Socket socket = m_socket;
            try
            {
                while (true)
                {
                    PhysicsJsonResponse response = ReceiveResponse();
                    ProcessResponse(response);
                }
            }
            catch (ServerConnectionException)
            {
                //DisconnectFromServer drops m_socket itself. A connection lost otherwise is dropped
                //here, so that the next Send connects again, and a pending sync request is woken
                if (socket != null && Interlocked.CompareExchange(ref m_socket, null, socket) == socket)
                {
                    // Only the thread that swaps the field to null closes the socket and wakes a
                    // waiter, so a socket already replaced or dropped by DisconnectFromServer is
                    // left alone.
                    socket.Close();
                    // Wakes MakeSyncRequest with m_syncResponse still null, which it reports as
                    // ServerConnectionException.
                    m_syncResetEvent.Set();
                }
            }
        }

        /// <summary>
        /// Pause, Continue, Step and the ThreadPriority property are not supported by this client
        /// and throw.
        /// </summary>
        public void Pause()
        {
            throw new NotSupportedException();
        }

        public void Continue()
        {
            throw new NotSupportedException();
        }

        public void Step()
        {
            throw new NotSupportedException();
        }

        public System.Threading.ThreadPriority ThreadPriority
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
