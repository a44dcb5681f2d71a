/*
 * Checks that exporting a transaction to an ERP address where nothing listens comes back as an
 * Error response, not an exception, with the socket's refusal in its one Error status.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using PluginHost;
using Xunit;

namespace BSPDynamics365BC.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportWithoutReachableErpAnswersAnErrorStatusWithTheConnectionFailure()
        {
            // Binding to port 0 lets the OS choose a free loopback port, and stopping the listener
            // at once leaves a port that refuses connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iClosedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var xmlResponse = Host.Run("ExportTransactions", Requests.Export(Requests.Configuration($"http://127.0.0.1:{iClosedPort}/BC/"), "Purchase Order",
                new XElement("SalesOrder", new XElement("Header", new XElement("sellToCustomerNumber", "C10000")))));

            Assert.Equal("TcBspFrameworkResponse", xmlResponse.Name);
            Assert.Equal("Error", xmlResponse.Attributes["Status"].Value);
            var error = Assert.Single(Requests.Statuses(xmlResponse, "Error"));
            // The refusal text comes from the socket layer, so it is matched case-insensitively as
            // a substring.
            Assert.Contains("refused", (string)error.Attribute("StatusMessage"), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
