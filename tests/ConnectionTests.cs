/*
 * Tests the client's handling of the wire protocol against a hand-run loopback peer. ReadRequestID
 * and Answer speak the framing: '#', one digit giving the length of the decimal body size, that
 * size, then a BSON body. The test drives three steps through one listener in order: connect and
 * answer the version request, drop the socket while a request is pending, then accept the client's
 * fresh connection and answer it. Each wait is capped at 5 s so a client that hangs fails the test
 * instead of stalling it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agilent.Physics;
using Xunit;

namespace Keysight.PhysicsJson.Tests
{
    /// <summary>
    /// A bare peer on loopback, for what the stand-in server does not do: it writes each header a
    /// byte at a time and drops a connection with a request unanswered.
    /// </summary>
    public class ConnectionTests
    {
        /// <summary>
        /// Skips any bytes before '#', then parses the header; for "#3512" the digit 3 says three
        /// size digits follow, "512" is read, and exactly 512 body bytes are read.
        /// </summary>
        static Guid ReadRequestID(Stream stream)
        {
            while (stream.ReadByte() != '#')
            {
            }
            byte[] count = new byte[stream.ReadByte() - '0'];
            stream.ReadExactly(count);
            byte[] body = new byte[int.Parse(Encoding.ASCII.GetString(count))];
            stream.ReadExactly(body);
            return ((PhysicsJsonRequest)JsonNetUtility.BsonNetDeserialize(body, typeof(PhysicsJsonRequest))).RequestID;
        }

        /// <summary>
        /// Frames the BSON reply with the same header as ReadRequestID parses; for a 512-byte body
        /// it sends "#3512".
        /// </summary>
        static void Answer(Stream stream, PhysicsJsonResponse response)
        {
            byte[] body = JsonNetUtility.BsonNetSerialize(response);
            string count = body.Length.ToString();
            // The 20 ms pause between header bytes makes the client receive the header over
            // several reads, so its reader must put the pieces together; the body goes in one
            // write.
            foreach (char c in "#" + count.Length + count)
            {
                stream.WriteByte((byte)c);
                Thread.Sleep(20);
            }
            stream.Write(body);
        }

        static NetworkStream Accept(TcpListener listener)
        {
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            // The client is dialing on another task, so the accept may need to wait, but only up
            // to 5 s.
            Assert.True(accept.Wait(5000), "the client did not connect");
            NetworkStream stream = accept.Result.GetStream();
            // The read timeout makes a silent client raise an IOException rather than block
            // ReadRequestID forever.
            stream.ReadTimeout = 5000;
            return stream;
        }

        [Fact]
        public void SplitHeaderIsRead_LostConnectionFailsThePendingRequest_AndTheNextConnectsAgain()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; Connect runs on a task because it blocks
            // until the version request below is answered.
            Task<IPhysicsServer> connect = Task.Run(() => PhysicsJsonServerFactory.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            NetworkStream first = Accept(listener);
            // The reply echoes the request's ID so the client can match it, and carries version
            // 2.1, which the client must report as "2.1".
            Answer(first, new PhysicsJsonResponse(ReadRequestID(first), Guid.Empty, new Agilent.Physics.Version { Major = 2, Minor = 1 }));
            Assert.True(connect.Wait(5000));
            Assert.Equal("2.1", connect.Result.Version.ToString());

            Task<IPhysicsAlgorithm> lost = Task.Run(() => connect.Result.InitializeAlgorithm("SweptBuckets"));
            // The request is read but never answered, so closing the socket leaves it pending.
            ReadRequestID(first);
            first.Socket.Close();
            // Wait wraps the client's failure in an AggregateException; the inner
            // ServerConnectionException shows the pending call failed instead of hanging.
            AggregateException failed = Assert.Throws<AggregateException>(() => lost.Wait(5000));
            Assert.IsType<ServerConnectionException>(failed.InnerException);

            Task<IPhysicsAlgorithm> again = Task.Run(() => connect.Result.InitializeAlgorithm("SweptBuckets"));
            // The client dials a second connection after the loss, and it is accepted on the same
            // listener.
            NetworkStream second = Accept(listener);
            Answer(second, new PhysicsJsonResponse(ReadRequestID(second), Guid.NewGuid(), null));
            Assert.True(again.Wait(5000));
            Assert.NotNull(again.Result);
        }
    }
}
