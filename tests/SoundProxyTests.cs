using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Uplauncher.Tests
{
    public class SoundProxyTests
    {
        private static Socket Connect(int port)
        {
            // The timeout makes a missing relay fail the test instead of hanging it.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(IPAddress.Loopback, port);
            Thread.Sleep(300); // le relais accepte la connexion
            return socket;
        }

        private static void Send(Socket socket, string text)
        {
            socket.Send(Encoding.ASCII.GetBytes(text));
            // The pause lets the relay forward each chunk before the next send.
            Thread.Sleep(300);
        }

        private static string Receive(Socket socket)
        {
            var buffer = new byte[256];
            return Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer));
        }

        private static bool IsClosed(Socket socket)
        {
            try
            {
                // Zero bytes means the proxy closed the connection, and a reset below also counts
                // as closed.
                return socket.Receive(new byte[16]) == 0;
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        [Fact]
        public void RelaysClientsToEngineAndEngineToEveryClient()
        {
            var proxy = new Uplauncher.SoundProxy.SoundProxy();
            proxy.Start();
            Assert.True(proxy.Started);
            using (var first = Connect(proxy.ClientPort))
            using (var second = Connect(proxy.ClientPort))
            {
                // No engine is connected yet, so this is dropped and never reaches the engine.
                Send(first, "perdu");
                using (var engine = Connect(proxy.RegPort))
                {
                    Send(first, "a");
                    Send(second, "b");
                    // Both chunks were forwarded before this read, so one Receive returns them
                    // together and in order.
                    Assert.Equal("ab", Receive(engine));

                    Send(engine, "son");
                    Assert.Equal("son", Receive(first));
                    Assert.Equal("son", Receive(second));

                    // Closing one client must not stop the broadcast to the rest.
                    first.Close();
                    Thread.Sleep(300);
                    Send(engine, "encore");
                    Assert.Equal("encore", Receive(second));
                }
            }
            proxy.Stop();
        }

        [Fact]
        public void StopClosesEverythingAndStartWorksAgain()
        {
            var proxy = new Uplauncher.SoundProxy.SoundProxy();
            proxy.Start();
            var oldClientPort = proxy.ClientPort;
            using (var engine = Connect(proxy.RegPort))
            {
                proxy.Stop();
                Assert.False(proxy.Started);
                Assert.True(IsClosed(engine));
                // The stopped listener refuses new connections on its old port.
                Assert.Throws<SocketException>(() => Connect(oldClientPort));
            }

            proxy.Start();
            using (var engine = Connect(proxy.RegPort))
            using (var client = Connect(proxy.ClientPort))
            {
                Send(client, "de nouveau");
                Assert.Equal("de nouveau", Receive(engine));
            }
            proxy.Stop();
        }
    }
}
