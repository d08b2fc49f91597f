using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Uplauncher.SoundProxy
{
    /// <summary>
    /// Relais local entre les clients du jeu (ClientPort) et le moteur de son (RegPort).
    /// </summary>
    public class SoundProxy
    {
        private readonly List<Socket> m_clients = new List<Socket>();
        private TcpListener m_clientListener;
        private TcpListener m_regListener;
        private Socket m_reg;

        public bool Started { get; private set; }

        public int ClientPort { get; private set; }

        public int RegPort { get; private set; }

        public void Start()
        {
            // Port 0 lets the system pick a free loopback port, and the chosen ports are read back
            // below.
            m_clientListener = new TcpListener(IPAddress.Loopback, 0);
            m_regListener = new TcpListener(IPAddress.Loopback, 0);
            m_clientListener.Start();
            m_regListener.Start();
            ClientPort = ((IPEndPoint)m_clientListener.LocalEndpoint).Port;
            RegPort = ((IPEndPoint)m_regListener.LocalEndpoint).Port;

            // These locals keep each accept thread on the listener it was started with, even after
            // a later Start replaces the fields.
            var clientListener = m_clientListener;
            var regListener = m_regListener;
            Run(() => Accept(clientListener, false));
            Run(() => Accept(regListener, true));
            Started = true;
        }

        public void Stop()
        {
            Started = false;
            m_clientListener.Stop();
            m_regListener.Stop();
            lock (m_clients)
            {
                foreach (var client in m_clients)
                {
                    client.Close();
                }
                m_clients.Clear();
                if (m_reg != null)
                {
                    m_reg.Close();
                    m_reg = null;
                }
            }
        }

        private static void Run(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener listener, bool isReg)
        {
            try
            {
                while (true)
                {
                    var socket = listener.AcceptSocket();
                    // This lock guards both the client list and m_reg for every thread.
                    lock (m_clients)
                    {
                        if (!isReg)
                        {
                            m_clients.Add(socket);
                        }
                        else
                        {
                            // Only one engine is kept, so a new engine connection closes and
                            // replaces the previous one.
                            if (m_reg != null)
                            {
                                m_reg.Close();
                            }
                            m_reg = socket;
                        }
                    }
                    Run(() => Relay(socket, isReg));
                }
            }
            catch (Exception)
            {
                // Le listener est arrêté par Stop.
            }
        }

        private void Relay(Socket socket, bool isReg)
        {
            // Each relay has its own buffer, and data is forwarded in chunks of at most 8192 bytes
            // with no framing.
            var buffer = new byte[8192];
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                {
                    // Forwarding under the lock keeps each chunk whole and in order, and keeps the
                    // client list from changing during the broadcast.
                    lock (m_clients)
                    {
                        if (!isReg)
                        {
                            // Sans moteur de son connecté, ce que les clients envoient est perdu.
                            Send(m_reg, buffer, read);
                        }
                        else
                        {
                            foreach (var client in m_clients)
                            {
                                Send(client, buffer, read);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Connexion fermée, par l'autre bout ou par Stop.
            }

            lock (m_clients)
            {
                m_clients.Remove(socket);
                // This identity check stops the relay of a replaced engine from clearing its
                // replacement.
                if (m_reg == socket)
                {
                    m_reg = null;
                }
            }
            socket.Close();
        }

        /// <summary>
        /// Failures are swallowed so that one broken client does not stop the broadcast to the
        /// others.
        /// </summary>
        private static void Send(Socket socket, byte[] buffer, int count)
        {
            try
            {
                if (socket != null)
                {
                    socket.Send(buffer, count, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                // Cette connexion se ferme, son propre relais la retire.
            }
        }
    }
}
