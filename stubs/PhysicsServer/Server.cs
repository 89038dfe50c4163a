// Stand-in for the measurement server, which commands the instrument hardware and is not rebuilt.
// It speaks the library's wire protocol on 127.0.0.1, answers each request from its own small
// tables and state, and sends each scheduled routine's events. No measurement is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agilent.Physics;
using Keysight.PhysicsJson;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace PhysicsServer
{
    public class Server
    {
        // The events each routine sends when scheduled, under the names its proxy registers;
        // a routine not listed here sends only Complete. BaseComplete follows them all.
        private static readonly Dictionary<PhysicsAlgorithmType, string[]> s_events = new Dictionary<PhysicsAlgorithmType, string[]>
        {
            [PhysicsAlgorithmType.SweptBuckets] = new[] { "WaitForTrigger", "Trigger", "NewData", "Complete" },
            [PhysicsAlgorithmType.SteppedBuckets] = new[] { "WaitForTrigger", "Trigger", "NewData", "Complete" },
            [PhysicsAlgorithmType.PowerAcquisition] = new[] { "WaitForTrigger", "Trigger", "NewData", "Complete" },
            [PhysicsAlgorithmType.IQPairs] = new[] { "WaitingToArmTrigger", "WaitForTrigger", "Triggered", "Complete" },
            [PhysicsAlgorithmType.PhysicsStatus] = new[] { "Connection", "HardwareStatus", "Measurement", "PhysicsDebug", "Complete" },
            [PhysicsAlgorithmType.ResourceLock] = new[] { "Polling", "Complete" },
            [PhysicsAlgorithmType.AmplitudeAlignment] = new[] { "Begin", "End", "Complete" },
            [PhysicsAlgorithmType.IfFlatnessAlignment] = new[] { "Begin", "End", "Complete" },
            [PhysicsAlgorithmType.RfBurstAlignment] = new[] { "Begin", "End", "Complete" },
        };

        // Each alignment's group, name, coupled alignments and whether it runs at power-up.
        private static readonly Dictionary<PhysicsAlgorithmType, (string Group, string Name, string Coupled, bool PowerUp)> s_alignments
            = new Dictionary<PhysicsAlgorithmType, (string, string, string, bool)>
        {
            [PhysicsAlgorithmType.AmplitudeAlignment] = ("RF", "Amplitude", "IfFlatness", true),
            [PhysicsAlgorithmType.IfFlatnessAlignment] = ("IF", "IfFlatness", "", true),
            [PhysicsAlgorithmType.RfBurstAlignment] = ("RF", "RfBurst", "Amplitude", false),
        };

        private readonly TcpListener m_listener;
        private readonly List<Stream> m_clients = new List<Stream>();
        private readonly Dictionary<PhysicsAlgorithmType, Guid> m_ids = new Dictionary<PhysicsAlgorithmType, Guid>();
        private readonly HashSet<PhysicsAlgorithmType> m_refused = new HashSet<PhysicsAlgorithmType>();
        private readonly HashSet<Guid> m_aligned = new HashSet<Guid>();

        public Server(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Stand-in physics server listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// From now on the server answers IdentifyAlgorithm for this routine with Guid.Empty.
        /// </summary>
        public void Refuse(PhysicsAlgorithmType type)
        {
            lock (m_ids)
            {
                m_refused.Add(type);
            }
        }

        /// <summary>
        /// Sends one event of a routine to every connected client, for the handlers added under
        /// eventID (Guid.Empty reaches them all).
        /// </summary>
        public void SendEvent(PhysicsAlgorithmType type, string eventType, Guid eventID)
        {
            PhysicsJsonResponse response = new PhysicsJsonResponse(Guid.Empty, Identify(type), eventID, eventType, new EventArgs());
            lock (m_clients)
            {
                m_clients.ForEach(client => Send(client, response));
            }
        }

        private Guid Identify(PhysicsAlgorithmType type)
        {
            lock (m_ids)
            {
                if (m_refused.Contains(type))
                {
                    return Guid.Empty;
                }
                if (!m_ids.ContainsKey(type))
                {
                    m_ids.Add(type, Guid.NewGuid());
                }
                return m_ids[type];
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            lock (m_clients)
            {
                m_clients.Add(stream);
            }
            try
            {
                while (true)
                {
                    // '#', one digit n, n digits of byte count, then the BSON body
                    int b;
                    while ((b = stream.ReadByte()) != '#')
                    {
                        if (b < 0)
                        {
                            return;
                        }
                    }
                    byte[] count = new byte[stream.ReadByte() - '0'];
                    stream.ReadExactly(count);
                    byte[] body = new byte[int.Parse(Encoding.ASCII.GetString(count))];
                    stream.ReadExactly(body);
                    // The caller's parameter types can't be bound here, so the request is read
                    // as plain JSON tokens.
                    Answer(stream, JObject.Load(new BsonDataReader(new MemoryStream(body))));
                }
            }
            catch (IOException)
            {
                // the client has gone
            }
            finally
            {
                lock (m_clients)
                {
                    m_clients.Remove(stream);
                }
                client.Dispose();
            }
        }

        private void Answer(Stream stream, JObject request)
        {
            Guid requestID = (Guid)request["RequestID"];
            Guid algorithmID = (Guid)request["AlgorithmID"];
            JArray args = (request["MethodParams"] as JObject)?["$values"] as JArray;
            PhysicsAlgorithmType type;
            lock (m_ids)
            {
                type = m_ids.FirstOrDefault(id => id.Value == algorithmID).Key;
            }
            (string Group, string Name, string Coupled, bool PowerUp) alignment;
            s_alignments.TryGetValue(type, out alignment);
            bool aligned;
            lock (m_aligned)
            {
                aligned = m_aligned.Contains(algorithmID);
            }

            object returnVal = null;
            switch ((string)request["MethodName"])
            {
                case "ServerVersion":
                    returnVal = new Agilent.Physics.Version() { Major = 1, Minor = 0 };
                    break;
                case "IdentifyAlgorithm":
                    Send(stream, new PhysicsJsonResponse(requestID, Identify((PhysicsAlgorithmType)(int)args[0]), null));
                    return;
                case "Schedule":
                    string[] events;
                    if (!s_events.TryGetValue(type, out events))
                    {
                        events = new[] { "Complete" };
                    }
                    foreach (string eventType in events.Append("BaseComplete"))
                    {
                        Send(stream, new PhysicsJsonResponse(requestID, algorithmID, Guid.Empty, eventType, EventOutputs(type, eventType)));
                    }
                    return;
                case "Abort":
                    Send(stream, new PhysicsJsonResponse(requestID, algorithmID, Guid.Empty, "AbortComplete", new EventArgs()));
                    return;
                case "PreviewSettings":
                    returnVal = new PhysicsResultEventArgs();
                    break;
                case "AlignmentGroup":
                    returnVal = alignment.Group;
                    break;
                case "AlignmentName":
                    returnVal = alignment.Name;
                    break;
                case "CoupledAlignments":
                    returnVal = alignment.Coupled;
                    break;
                case "IsAlignAllNow":
                case "IsScheduledAlignment":
                    returnVal = true;
                    break;
                case "IsPowerUpAlign":
                    returnVal = alignment.PowerUp;
                    break;
                case "AlignmentRequired":
                    returnVal = !aligned;
                    break;
                case "IsRequiredPowerUpAlign":
                    returnVal = alignment.PowerUp && !aligned;
                    break;
                case "ForceAutoAlignment":
                    lock (m_aligned)
                    {
                        m_aligned.Add(algorithmID);
                    }
                    break;
            }
            Send(stream, new PhysicsJsonResponse(requestID, algorithmID, returnVal));
        }

        /// <summary>
        /// The list routines' Complete carries the names this server serves; every other event
        /// carries plain EventArgs.
        /// </summary>
        private object EventOutputs(PhysicsAlgorithmType type, string eventType)
        {
            if (eventType == "Complete" && type == PhysicsAlgorithmType.RequestTypesList)
            {
                lock (m_ids)
                {
                    return Enum.GetValues<PhysicsAlgorithmType>().Except(m_refused).Select(t => t.ToString()).ToArray();
                }
            }
            if (eventType == "Complete" && type == PhysicsAlgorithmType.AlignmentsList)
            {
                return s_alignments.Values.Select(a => a.Name).ToArray();
            }
            return new EventArgs();
        }

        private static void Send(Stream stream, PhysicsJsonResponse response)
        {
            byte[] body = JsonNetUtility.BsonNetSerialize(response);
            string count = body.Length.ToString();
            byte[] header = Encoding.ASCII.GetBytes("#" + count.Length + count);
            lock (stream)
            {
                stream.Write(header);
                stream.Write(body);
            }
        }
    }
}
