/*
 * Runs DALNORIOServerConnection against a StandInServer on loopback. A query for a device returns
 * the next dataset after the given time, a large dataset is sent compressed and handed back
 * inflated, and the end of the data shows as null Data. Server error messages surface as
 * exceptions, and connecting to a port that is not listening fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DALNORIO.Data;
using DalnorioServer;
using Xunit;

namespace DALNORIO.Data.Tests
{
    public class ServerConnectionTests
    {
        [Fact]
        public async Task Connect_Query_QueryAsync_return_the_next_dataset_of_the_device()
        {
            var t0 = new DateTime(2024, 5, 1, 10, 0, 0);
            var small = new byte[] { 1, 2, 3 };
            // Bytes repeat with period 7, so this set compresses well.
            var big = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            using (var server = new StandInServer())
            using (var conn = new DALNORIOServerConnection("127.0.0.1", StartServer(server)))
            {
                server.Add("dev1", t0.AddMinutes(1), small);
                server.Add("dev1", t0.AddMinutes(2), big);

                Assert.True(conn.Connect(5000));
                // Each query returns the first dataset later than the given time. From t0 that is
                // the +1 min set, and from there the +2 min set.
                var first = conn.Query("dev1", t0, 5000);
                Assert.Equal(small, first.Data);
                Assert.Equal(t0.AddMinutes(1), first.Time);

                // The server sends the larger set zlib-compressed; Query hands it back inflated.
                var second = await conn.QueryAsync("dev1", first.Time, 5000);
                Assert.Equal(big, second.Data);
                Assert.False(second.IsCompressed);

                // Past the last dataset, Data is null. Each Query or QueryAsync is one round trip,
                // three in all.
                Assert.Null(conn.Query("dev1", second.Time, 5000).Data);
                Assert.Equal(3, server.QueryCount);
            }
        }

        [Fact]
        public void Query_of_an_unknown_device_throws_the_server_message_and_a_closed_port_does_not_connect()
        {
            using (var server = new StandInServer())
            using (var conn = new DALNORIOServerConnection("127.0.0.1", StartServer(server)))
            {
                // The server text is carried into Exception.Message unchanged.
                var e = Assert.Throws<Exception>(() => conn.Query("nope", DateTime.Now, 5000));
                Assert.Equal("Unknown device nope", e.Message);
            }

            // A port held bound but not listening refuses connections, and no other test can take it meanwhile.
            using (var closed = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
            {
                // Binding to port 0 takes a free port. Without Listen, connection attempts to it
                // are refused.
                closed.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                var conn = new DALNORIOServerConnection("127.0.0.1", ((System.Net.IPEndPoint)closed.LocalEndPoint).Port);
                Assert.False(conn.Connect(2000));
                // After the failed Connect, Query ends in a TimeoutException; conn is disposed by
                // hand because it is not in a using block.
                Assert.Throws<TimeoutException>(() => conn.Query("dev1", DateTime.Now, 2000));
                conn.Dispose();
            }
        }

        /// <summary>
        /// Starts the server and then reads its Port, so the connection is aimed where the server
        /// listens.
        /// </summary>
        private static int StartServer(StandInServer server)
        {
            server.Start();
            return server.Port;
        }
    }
}
