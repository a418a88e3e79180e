/*
 * Checks JNServer and JNClient end to end by calling a server that has fixed targets and asserting
 * on the ok, value and error of each reply. Each test starts its own server on its own port and
 * stops it at the end. The first call to a fresh server goes through invokeStarted, which waits
 * until the server listens. One test writes raw bytes over TCP to check the wire format, in which
 * a JSON reply is followed by "eof\n".
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obnora.JNInterface;
using Xunit;

namespace Obnora.JNInterface.Tests
{
    public class JNServerTests
    {
        /// <summary>
        /// The targets are: echo returns "text", add sums "a" and "b" as longs, fail throws, none
        /// returns null, and slow sleeps 2 s before returning a million-character string. The
        /// server is started as LongRunning because start blocks until stop.
        /// </summary>
        private static JNServer startServer(int port)
        {
            var server = new JNServer(port);
            server.addInterface("echo", message => new JNReturnMessage(true, message.getParam("text")));
            server.addInterface("add", message => new JNReturnMessage(true,
                Convert.ToInt64(message.getParam("a")) + Convert.ToInt64(message.getParam("b"))));
            server.addInterface("fail", message => { throw new InvalidOperationException("no luck"); });
            server.addInterface("none", message => null);
            server.addInterface("slow", message => { Thread.Sleep(2000); return new JNReturnMessage(true, new String('x', 1000000)); });
            Task.Factory.StartNew(server.start, TaskCreationOptions.LongRunning);
            return server;
        }

        // start() blocks while it listens, so the first call retries until the port answers.
        private static JNReturnMessage invokeStarted(int port, JNInvokeMessage invokeMessage)
        {
            var returnMessage = new JNClient(port).Invoke(invokeMessage);
            // Only connection-level failures, which carry the "client exception" prefix, are
            // retried, at most 50 times with 100 ms between tries, so about 5 s in all. Any other
            // error is returned at once.
            for (int i = 0; i < 50 && returnMessage.error != null && returnMessage.error.StartsWith("client exception"); i++)
            {
                Thread.Sleep(100);
                returnMessage = new JNClient(port).Invoke(invokeMessage);
            }
            return returnMessage;
        }

        [Fact]
        public void callsEachTargetWithItsParameters()
        {
            var server = startServer(19901);
            // The add target converts both parameters with Convert.ToInt64, so 2 + 40 comes back
            // as 42L, not as an int.
            var sum = invokeStarted(19901, new JNInvokeMessage("add").setParam("a", 2).setParam("b", 40));
            var echo = new JNClient(19901).Invoke(new JNInvokeMessage("echo").setParam("text", "hello"));
            server.stop();

            Assert.True(sum.ok);
            Assert.Equal(42L, sum.value);
            Assert.True(echo.ok);
            Assert.Equal("hello", echo.value);
        }

        [Fact]
        public void unknownTargetIsNotFound()
        {
            var server = startServer(19902);
            var returnMessage = invokeStarted(19902, new JNInvokeMessage("missing"));
            server.stop();

            Assert.False(returnMessage.ok);
            Assert.Equal("not found target:missing", returnMessage.error);
        }

        [Fact]
        public void invalidMessagesAreRefused()
        {
            var server = startServer(19903);
            // A message with a null target gets the "invalid invoke message" error.
            var noTarget = invokeStarted(19903, new JNInvokeMessage(null));
            String raw;
            using (var client = new TcpClient("127.0.0.1", 19903))
            using (var stream = client.GetStream())
            {
                // The body is not JSON but ends with the "eof\n" marker. ReadToEnd returns only
                // when the server closes the stream, so the assertion also shows that the server
                // replies once and then closes.
                var bytes = Encoding.UTF8.GetBytes("not json eof\n");
                stream.Write(bytes, 0, bytes.Length);
                raw = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
            server.stop();

            Assert.Equal("invalid invoke message", noTarget.error);
            Assert.Equal("{\"ok\":false,\"error\":\"invalid invoke message\",\"value\":null}eof\n", raw);
        }

        [Fact]
        public void failingTargetsGiveErrors()
        {
            var server = startServer(19907);
            // Errors name the target: an exception gives "target exception <name>:<message>", and
            // a null return gives "no return from target:<name>".
            var thrown = invokeStarted(19907, new JNInvokeMessage("fail"));
            var none = new JNClient(19907).Invoke(new JNInvokeMessage("none"));
            server.stop();

            Assert.Equal("target exception fail:no luck", thrown.error);
            Assert.Equal("no return from target:none", none.error);
        }

        [Fact]
        public void serverOutlivesAClientThatTimedOut()
        {
            var server = startServer(19908);
            Assert.True(invokeStarted(19908, new JNInvokeMessage("echo")).ok);
            // With a third argument of 1, this call must fail with a client exception while slow
            // is still running. The 2 s sleep lets slow finish on the abandoned connection before
            // echo checks that the server still answers.
            var late = new JNClient(19908, "127.0.0.1", 1).Invoke(new JNInvokeMessage("slow"));
            Thread.Sleep(2000);
            var echo = new JNClient(19908).Invoke(new JNInvokeMessage("echo").setParam("text", "still here"));
            server.stop();

            Assert.StartsWith("client exception", late.error);
            Assert.Equal("still here", echo.value);
        }

        [Fact]
        public void defaultServerListensOnLoopbackOnly()
        {
            var server = startServer(19909);
            var local = invokeStarted(19909, new JNInvokeMessage("echo"));
            var other = new JNClient(19909, "127.0.0.2").Invoke(new JNInvokeMessage("echo"));
            server.stop();

            Assert.True(local.ok);
            Assert.StartsWith("client exception", other.error);
        }

        [Fact]
        public void noServerGivesClientException()
        {
            // No server is started on 19904, so the connection itself fails.
            var returnMessage = new JNClient(19904).Invoke(new JNInvokeMessage("add"));

            Assert.False(returnMessage.ok);
            Assert.StartsWith("client exception", returnMessage.error);
        }

        [Fact]
        public void stopClosesThePort()
        {
            var server = startServer(19905);
            Assert.True(invokeStarted(19905, new JNInvokeMessage("echo")).ok);
            server.stop();

            Assert.StartsWith("client exception", new JNClient(19905).Invoke(new JNInvokeMessage("echo")).error);
        }

        [Fact]
        public void textHoldingEofComesBackWhole()
        {
            var server = startServer(19906);
            // The text holds "eof" twice, and the value must come back whole, so "eof" inside the
            // payload does not end the message early.
            var returnMessage = invokeStarted(19906, new JNInvokeMessage("echo").setParam("text", "thereof eof"));
            server.stop();

            Assert.True(returnMessage.ok);
            Assert.Equal("thereof eof", returnMessage.value);
        }

        [Fact]
        public void getParamIsNullWhenNotSet()
        {
            // getParam gives null for any key not set, both on an empty message and after another
            // key has been set.
            var invokeMessage = new JNInvokeMessage("add");
            Assert.Null(invokeMessage.getParam("a"));
            invokeMessage.setParam("a", 1);
            Assert.Null(invokeMessage.getParam("b"));
        }
    }
}
