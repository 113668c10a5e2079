using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    /// <summary>
    /// Session sharing for seamless applications. The process that holds a seamless session
    /// listens on a named pipe (RdpController.m_PipeName); a later start with the same settings
    /// hands its application to that session instead of opening a second one.
    /// Message, client to host: four BinaryWriter strings (length-prefixed UTF-8) - program,
    /// arguments, working directory, connection name; host to client: one byte, 1 when the
    /// application was handed to the session, 0 when that failed.
    /// </summary>
    internal static class NamedPipeNames
    {
        /// <summary>
        /// A pipe name may not hold a backslash (Windows) or a slash (Mono's socket file), and the
        /// user name part of m_PipeName can be "domain\user".
        /// </summary>
        internal static string ToPipeName(string name)
        {
            return name.Replace('\\', '_').Replace('/', '_');
        }
    }

    public class NamedPipeHost
    {
        private readonly string m_PipeName;
        private readonly RdpController m_Controller;
        /// <summary>
        /// The thread that created the host (the UI thread, through the login event) is the one
        /// that may use the control, so requests are sent to its context when there is one.
        /// </summary>
        private readonly SynchronizationContext m_Context;
        private NamedPipeServerStream m_Server;
        private Thread m_ListenThread;
        private volatile bool m_Shutdown;

        public NamedPipeHost(string pipeName, RdpController controller)
        {
            m_PipeName = NamedPipeNames.ToPipeName(pipeName);
            m_Controller = controller;
            m_Context = SynchronizationContext.Current;
        }

        /// <summary>
        /// Creates the pipe and starts listening on a background thread. False when the pipe
        /// cannot be created, e.g. when another process already listens under the name.
        /// </summary>
        public bool ConnectToPipe()
        {
            try
            {
                m_Server = new NamedPipeServerStream(m_PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage("Cannot create named pipe " + m_PipeName + ": " + ex.Message);
                return false;
            }
            m_ListenThread = new Thread(Listen) { IsBackground = true, Name = "NamedPipeHost" };
            m_ListenThread.Start();
            return true;
        }

        /// <summary>
        /// Stops listening and closes the pipe. waitForListener also waits for a request being
        /// handled to finish, so it must not be set on the thread that runs the requests. Calling
        /// it again does nothing.
        /// </summary>
        public void Shutdown(bool waitForListener)
        {
            if (m_Shutdown)
            {
                return;
            }
            m_Shutdown = true;
            m_Server?.Dispose();
            if (waitForListener)
            {
                m_ListenThread?.Join();
            }
        }

        private void Listen()
        {
            try
            {
                // One client at a time; the next one waits until this one is done. A client that
                // goes away mid-request ends only its own request.
                while (true)
                {
                    m_Server.WaitForConnection();
                    try
                    {
                        HandleRequest(m_Server);
                    }
                    catch (IOException ex)
                    {
                        Debugging.DebugMessage("Named pipe request failed: " + ex.Message);
                    }
                    m_Server.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Shutdown disposes the pipe under a waiting or reading listener, which ends here.
                if (!m_Shutdown)
                {
                    Debugging.DebugMessage("Named pipe host stopped: " + ex.Message);
                }
            }
        }

        private void HandleRequest(Stream pipe)
        {
            BinaryReader reader = new BinaryReader(pipe);
            string program = reader.ReadString();
            string args = reader.ReadString();
            string workingDir = reader.ReadString();
            string connectionName = reader.ReadString();
            DebuggingEx.VerboseDebugMessage("Named pipe request for " + program);
            bool started = true;
            try
            {
                if (m_Context != null)
                {
                    m_Context.Send(_ => m_Controller.StartNewSeamlessApplication(program, args, workingDir, connectionName), null);
                }
                else
                {
                    m_Controller.StartNewSeamlessApplication(program, args, workingDir, connectionName);
                }
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage("Cannot start " + program + " in the session: " + ex.Message);
                started = false;
            }
            pipe.WriteByte(started ? (byte)1 : (byte)0);
            pipe.Flush();
            // Waits until the client has read the answer and closed its end, so closing this end
            // cannot drop the answer.
            pipe.ReadByte();
        }
    }

    public class NamedPipeClient : IDisposable
    {
        /// <summary>
        /// A session that listens answers at once; when nobody listens the start goes on after this.
        /// </summary>
        private const int ConnectTimeoutMs = 1000;

        private NamedPipeClientStream m_Client;

        public NamedPipeClient(string pipeName)
        {
            m_Client = new NamedPipeClientStream(".", NamedPipeNames.ToPipeName(pipeName), PipeDirection.InOut);
        }

        /// <summary>
        /// True when a session of this process' settings took the application.
        /// </summary>
        public bool SendSeamlessDataOnNamedPipe(string program, string args, string workingDir, string connectionName)
        {
            try
            {
                m_Client.Connect(ConnectTimeoutMs);
                BinaryWriter writer = new BinaryWriter(m_Client);
                writer.Write(program ?? "");
                writer.Write(args ?? "");
                writer.Write(workingDir ?? "");
                writer.Write(connectionName ?? "");
                writer.Flush();
                bool started = m_Client.ReadByte() == 1;
                m_Client.Dispose();
                return started;
            }
            catch (Exception ex)
            {
                DebuggingEx.VerboseDebugMessage("No session took the application: " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            m_Client?.Dispose();
            m_Client = null;
        }
    }
}
