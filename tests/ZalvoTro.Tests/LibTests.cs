/*
 * Checks that IpbPipeStream.ReadResponse, started before any byte arrives, returns a whole
 * response whose bytes come over an anonymous pipe in two writes half a second apart.
 */
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;
using ZalvoTro.Lib;

namespace ZalvoTro.Tests
{
    /// <summary>
    /// The client library's messages over a pipe.
    /// </summary>
    public class LibTests
    {
        [Fact]
        public void ResponseArrivingInPiecesIsReadWhole()
        {
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                var message = new MemoryStream();
                // The response is serialized into memory first, so its bytes can be written to the
                // pipe in chunks.
                new IpbPipeStream(message).Send(new IpbPipeResponse { Status = ServiceStatus.Connected, ServerName = "web one" }).Wait();
                // The read starts before any write; its Result is only taken after both writes.
                var response = new IpbPipeStream(client).ReadResponse();
                // Only the first 10 bytes go now; a reader that stopped at the first chunk would
                // not get the server name.
                server.Write(message.ToArray(), 0, 10);
                server.Flush();
                Thread.Sleep(500);
                server.Write(message.ToArray(), 10, (int)message.Length - 10);
                Assert.Equal("web one", response.Result.ServerName);
            }
        }
    }
}
