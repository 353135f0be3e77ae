/*
 * Hosts an MQTTnet broker bound to one IP address and port. Start parses the address, builds the
 * options and starts the server, and only then assigns Server. If parsing or starting throws,
 * Server stays as it was. Dispose swallows any error from the server.
 */
using MQTTnet;
using MQTTnet.Server;
using System;
using System.Net;
using System.Threading.Tasks;

namespace RENVITOR.DataReader.MQTT
{
    public class GLBMQTTServer : IDisposable
    {
        #region ---- Init & Props ----

        /// <summary>
        /// The constructor always assigns Port, so this initializer value is always replaced.
        /// </summary>
        public int Port { get; } = 1884;

        public GLBMQTTServer(string address = "0.0.0.0", int port = 1883)
        {
            Address = address;
            Port = port;
        }

        public IMqttServer Server { get; private set; }

        #endregion


        #region ---- Lifetime ----

        public async Task Start()
        {
            var optBld = new MqttServerOptionsBuilder()
                    // set endpoint address
                    .WithDefaultEndpointBoundIPAddress(System.Net.IPAddress.Parse(Address))
                    // set port
                    .WithDefaultEndpointPort(Port);

            // create options
            var opt = optBld.Build();

            // start server
            var factory = new MqttFactory();
            var server = factory.CreateMqttServer();
            await server.StartAsync(opt);

            Server = server;
        }

        #endregion


        public string Address { get; }

        public void Dispose()
        {
            try
            {
                Server?.Dispose();
            }
            catch
            {

            }
        }
    }
}
