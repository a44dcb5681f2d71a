using System;
using System.IO;
using ErpService;

namespace BSPDynamics365BC.Tests
{
    /// <summary>
    /// The ERP stand-in, started in-process on a free loopback port with the tests' seed data.
    /// </summary>
    public class ErpFixture : IDisposable
    {
        public ErpServer Server { get; }

        public ErpFixture()
        {
            Server = new ErpServer(ErpServer.FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), Requests.User, Requests.Key, Requests.Token);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
