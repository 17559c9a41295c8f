/*
 * Starts the server once for each signal, opens one TCP connection to its fixed port, then sends
 * that signal and expects exit code zero.
 */
using System.Net.Sockets;
using Xunit;

namespace Server.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData(ServerProcess.SIGINT)]
        [InlineData(ServerProcess.SIGTERM)]
        public void Starts_accepts_connections_and_exits_cleanly_on_a_signal(int signal)
        {
            using var server = new ServerProcess();
            using (var tcp = new TcpClient("127.0.0.1", 12537)) Assert.True(tcp.Connected);
            Assert.Equal(0, server.Stop(signal));
        }
    }
}
