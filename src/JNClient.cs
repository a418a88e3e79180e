using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Obnora.JNInterface
{
    public class JNClient
    {
        private string host = "127.0.0.1";
        private int port = 9900;
        private int timeoutSeconds = 10;

        public JNClient(int port, string host, int timeoutSeconds)
        {
            this.port = port;
            this.host = host;
            this.timeoutSeconds = timeoutSeconds;
        }
        public JNClient(int port, string host)
        {
            this.port = port;
            this.host = host;
        }
        public JNClient(int port)
        {
            this.port = port;
        }
        public JNClient()
        {
        }

        public JNReturnMessage Invoke(JNInvokeMessage invokeMessage)
        {
            return Invoke(invokeMessage, this.port, this.host, this.timeoutSeconds);
        }

        public JNReturnMessage Invoke(JNInvokeMessage invokeMessage, int port)
        {
            return Invoke(invokeMessage, port, this.host, this.timeoutSeconds);
        }

        public JNReturnMessage Invoke(JNInvokeMessage invokeMessage, int port, string host)
        {
            return Invoke(invokeMessage, port, host, this.timeoutSeconds);
        }

        public JNReturnMessage Invoke(JNInvokeMessage invokeMessage, int port, string host, int timeoutSeconds)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Seconds become milliseconds, e.g. 10 becomes 10000; this bounds each read
                    // below.
                    client.ReceiveTimeout = timeoutSeconds * 1000;
                    client.Connect(host, port);
                    if (client.Connected)
                    {
                        using (var stream = client.GetStream())
                        {
                            var sender = new StreamWriter(stream, Encoding.UTF8);
                            sender.Write(invokeMessage.toJson() + "eof\n");
                            sender.Flush();

                            var receiver = new StreamReader(stream, Encoding.UTF8);
                            // Returns only when the server closes its side, which it does after
                            // writing the reply.
                            var returnStr = receiver.ReadToEnd();
                            var eofPos = returnStr.LastIndexOf("eof");
                            // A reply with no "eof" gives -1 here, so Substring throws and the
                            // catch below returns that as an error reply.
                            returnStr = returnStr.Substring(0, eofPos);
                            var returnMessage = JsonConvert.DeserializeObject<JNReturnMessage>(returnStr);
                            return returnMessage;
                        }
                    }
                    else
                    {
                        return new JNReturnMessage { error = String.Format("can't connect server {0}:{1}", host, port) };
                    }

                }
            }
            catch (Exception ex)
            {
                return new JNReturnMessage { error = String.Format("client exception {0}:{1}", ex.ToString(), ex.Message) };
            }

        }
    }
}
