/*
 * Runs the add service in one process: a server on loopback port 9900 answers the "add" target,
 * and the same process sends it the two command-line integers and prints the JSON reply before
 * stopping the server.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Obnora.JNInterface;

namespace Obnora.JNInterface.Example
{
    public class Program
    {
        public static void Main(String[] args)
        {
            var server = new JNServer(9900, IPAddress.Loopback);
            server.addInterface("add", message => new JNReturnMessage(true,
                Convert.ToInt64(message.getParam("a")) + Convert.ToInt64(message.getParam("b"))));
            Task.Run(() => server.start());
            Thread.Sleep(500); // start() blocks until stop(): give it time to listen

            // int.Parse throws before any call if fewer than two arguments are given or either is
            // not an integer.
            var invokeMessage = new JNInvokeMessage("add").setParam("a", int.Parse(args[0])).setParam("b", int.Parse(args[1]));
            var returnMessage = new JNClient(9900).Invoke(invokeMessage);
            Console.WriteLine(returnMessage.toJson());
            server.stop();
        }
    }
}
