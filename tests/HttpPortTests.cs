/*
 * Checks that the wizard's HTTP port check can run, and reports "Port taken", only while a
 * loopback listener holds the chosen port.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Install.Tests.Unit
{
    public class HttpPortTests
    {
        [Fact]
        public void CheckHttpPortCommandCanExecuteOnlyWhileThePortIsTaken()
        {
            Setup.Reset();
            var application = new ObservedVmsApplication();
            Assert.Equal(0, Setup.Start(application, "/quiet").WaitForExit());
            Setup.Reset();

            // Port 0 lets the system pick a free port, so no fixed port can collide; the actual
            // number is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            application.Model.HttpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(application.Model.CheckHttpPortCommand.CanExecute());
            Assert.Equal("Port taken", application.Model["HttpPort"]);

            listener.Stop();
            Assert.False(application.Model.CheckHttpPortCommand.CanExecute());
            Assert.Null(application.Model["HttpPort"]);
        }
    }
}
