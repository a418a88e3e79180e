/*
 * Listens on TCP, by default at loopback port 9900, and answers invoke messages by calling
 * registered handlers. start blocks its thread accepting connections and hands each one to the
 * thread pool until stop ends the loop. Each connection carries one request. Text is read up to
 * the "eof" marker, parsed into a JNInvokeMessage and dispatched by targetName. The resulting
 * JNReturnMessage is written back with the same marker before the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obnora.JNInterface
{
    public class JNServer
    {
        private TcpListener server = null;
        /// <summary>
        /// Maps a targetName to its handler; handleClient reads it on pool threads.
        /// </summary>
        private Dictionary<String, IJNInterface> interfaces = new Dictionary<string, IJNInterface>();

        public JNServer()
        {
            server = new TcpListener(System.Net.IPAddress.Loopback, 9900);
        }

        public JNServer(int port)
        {
            server = new TcpListener(System.Net.IPAddress.Loopback, port);
        }

        public JNServer(int port, IPAddress localaddr)
        {
            server = new TcpListener(localaddr, port);
        }

        public void addInterface(String key, IJNInterface jnInterface)
        {
            // Dictionary.Add throws ArgumentException if the key is already registered.
            interfaces.Add(key, jnInterface);
        }

        public void start()
        {
            server.Start();
            while (true)
            {
                TcpClient client;
                try
                {
                    // Socket errors other than Interrupted are not caught and leave start with an
                    // exception.
                    client = server.AcceptTcpClient();
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted)
                {
                    return; // stop() was called
                }
                ThreadPool.QueueUserWorkItem(handleClient, client);
            }
        }

        public void stop()
        {
            server.Stop();
        }

        private void handleClient(Object state)
        {
            using (TcpClient client = state as TcpClient)
            {
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var builder = new StringBuilder();
                    String line;
                    int eofPos;
                    // Json.NET's default output has no raw newlines, so a request from JNClient is
                    // one line; lines without the marker are joined with no separator.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if ((eofPos = line.LastIndexOf("eof")) == -1)
                        {
                            builder.Append(line);
                        }
                        else
                        {
                            // Text after the last "eof" on the line is dropped, and reading stops
                            // there.
                            builder.Append(line.Substring(0, eofPos));
                            break;
                        }
                    }
                    var msgStr =builder.ToString();
                    JNInvokeMessage invokeMessage = null;
                    try
                    {
                        invokeMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<JNInvokeMessage>(msgStr);
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        // Malformed JSON falls through to the invalid message reply below.
                        invokeMessage = null;
                    }
                    IJNInterface jnInterface;
                    JNReturnMessage message=null;
                    if (invokeMessage == null || invokeMessage.targetName == null)
                    {
                        message = new JNReturnMessage { error = "invalid invoke message" };
                    }
                    else if(interfaces.TryGetValue(invokeMessage.targetName, out jnInterface)){
                        try
                        {
                            // A null from the handler becomes an error reply, so message is never
                            // null when it is written.
                            message = jnInterface(invokeMessage) ?? new JNReturnMessage { error = String.Format("no return from target:{0}", invokeMessage.targetName) };
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message goes back, not its type or stack trace.
                            message = new JNReturnMessage { error = String.Format("target exception {0}:{1}", invokeMessage.targetName, ex.Message) };
                        }
                    }
                    else{
                         message = new JNReturnMessage{error=String.Format("not found target:{0}",invokeMessage.targetName)};
                    }
                    try
                    {
                        var sender = new StreamWriter(stream, System.Text.Encoding.UTF8);
                        // The marker lets JNClient cut the reply; disposing the client afterwards
                        // closes the connection, which ends the client's ReadToEnd.
                        sender.Write(message.toJson() + "eof\n");
                        sender.Flush();
                    }
                    catch (IOException)
                    {
                        // the client has gone, e.g. after its timeout: there is no one to answer
                    }

                }
            }
        }

    }
}
