// Stands in for the application server: it listens on loopback and serves the contract
// IKNmFnempWCF over net.tcp (.NET Message Framing, duplex session, binary session encoding),
// so that the real WCF client reaches it as it would reach the real server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmFnempBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// Serves each connection as one session, with one StandInService per session. The provider
    /// data is held here for the whole server.
    /// </summary>
    public class StandInServer
    {
        private const string Namespace = "http://kactus";
        private static readonly Type[] KnownTypes = { typeof(object[]) };
        private static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly TcpListener listener;
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private int sessionCount;

        /// <summary>
        /// The rows and the params of each provider.
        /// </summary>
        public readonly Dictionary<string, List<object>> Rows = new Dictionary<string, List<object>>();
        public readonly ConcurrentDictionary<string, object> Params = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// The service of every session opened so far.
        /// </summary>
        public readonly List<StandInService> Sessions = new List<StandInService>();
        /// <summary>
        /// When set, the next call runs, then its connection is closed before the reply is sent, as
        /// when the connection is lost after the server did the work.
        /// </summary>
        public volatile bool LoseNextReply;

        /// <summary>
        /// Port 0 takes a free port, which Port tells once the server has started.
        /// </summary>
        public StandInServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            EndSessions();
        }

        /// <summary>
        /// Closes every open connection, as the real server does after its inactivity time-out, so
        /// that a client's next call meets a lost session.
        /// </summary>
        public void EndSessions()
        {
            lock (connections)
            {
                foreach (TcpClient connection in connections)
                {
                    connection.Close();
                }
                connections.Clear();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    lock (connections)
                    {
                        connections.Add(connection);
                    }
                    new Thread(() => Serve(connection)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Reads the client's preamble, then answers each sized message until the client ends
        /// the session or the connection is lost.
        /// </summary>
        private void Serve(TcpClient connection)
        {
            try
            {
                NetworkStream stream = connection.GetStream();
                int record;
                while ((record = stream.ReadByte()) != 0x0C)
                {
                    switch (record)
                    {
                        case 0x00:
                            ReadBytes(stream, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            stream.ReadByte();
                            break;
                        case 0x02:
                            ReadBytes(stream, ReadLength(stream));
                            break;
                        default:
                            throw new IOException("Registro inesperado en el preámbulo: " + record);
                    }
                }
                stream.WriteByte(0x0B);

                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                StandInService service = new StandInService(this, Interlocked.Increment(ref sessionCount));
                lock (Sessions)
                {
                    Sessions.Add(service);
                }
                while ((record = stream.ReadByte()) == 0x06)
                {
                    byte[] data = ReadBytes(stream, ReadLength(stream));
                    Message reply = Dispatch(service, encoder.ReadMessage(new ArraySegment<byte>(data), Buffers), encoder.MessageVersion);
                    if (LoseNextReply)
                    {
                        LoseNextReply = false;
                        break;
                    }
                    ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, Buffers);
                    stream.WriteByte(0x06);
                    WriteLength(stream, bytes.Count);
                    stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                }
                if (record == 0x07)
                {
                    stream.WriteByte(0x07);
                }
            }
            catch (Exception)
            {
                // The connection was lost, ended by EndSessions, or sent what is not read here.
            }
            finally
            {
                connection.Close();
                lock (connections)
                {
                    connections.Remove(connection);
                }
            }
        }

        /// <summary>
        /// Reads the parameters of the operation named by the action, calls it on the session's
        /// service and builds its reply, or a SOAP fault with the text of what it raised.
        /// </summary>
        private static Message Dispatch(StandInService service, Message request, MessageVersion version)
        {
            string action = request.Headers.Action;
            string name = action.Substring(action.LastIndexOf('/') + 1);
            MethodInfo method = typeof(IKNmFnempWCF).GetMethod(name);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(name, Namespace);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        reader.MoveToContent();
                        args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(reader, false);
                    }
                }
            }

            Message reply;
            try
            {
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(version, action + "Response", new ReplyWriter(method, args, result));
            }
            catch (TargetInvocationException loExccepcion)
            {
                reply = Message.CreateMessage(version, new FaultCode("Sender"), loExccepcion.InnerException.Message, (string)null);
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, KnownTypes);
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            stream.ReadExactly(data, 0, count);
            return data;
        }

        /// <summary>
        /// A length is 7 bits a byte, lowest first, the high bit set on every byte but the last.
        /// </summary>
        private static int ReadLength(Stream stream)
        {
            int length = 0;
            int shift = 0;
            int value;
            do
            {
                value = stream.ReadByte();
                if (value < 0)
                {
                    throw new EndOfStreamException();
                }
                length |= (value & 0x7F) << shift;
                shift += 7;
            }
            while ((value & 0x80) != 0);
            return length;
        }

        private static void WriteLength(Stream stream, int length)
        {
            while (length >= 0x80)
            {
                stream.WriteByte((byte)(length | 0x80));
                length >>= 7;
            }
            stream.WriteByte((byte)length);
        }

        /// <summary>
        /// Writes the body &lt;name&gt;Response: the result when the operation returns a value,
        /// then each out and ref parameter in order.
        /// </summary>
        private class ReplyWriter : BodyWriter
        {
            private readonly MethodInfo method;
            private readonly object[] args;
            private readonly object result;

            public ReplyWriter(MethodInfo method, object[] args, object result) : base(true)
            {
                this.method = method;
                this.args = args;
                this.result = result;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Namespace);
                if (method.ReturnType != typeof(void))
                {
                    Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                }
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                    {
                        Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, args[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
