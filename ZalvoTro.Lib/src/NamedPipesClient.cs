/*
 * Sends one JSON command at a time over the local named pipe and awaits its reply. SendAsync opens
 * the connection lazily, and Disconnect drops the pipe so the next send opens a fresh one. A flag
 * makes an overlapping send wait for the current one to finish.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;

namespace ZalvoTro.Lib
{
    internal class NamedPipesClient
    {
        private NamedPipeClientStream pipe;
        private IpbPipeStream stream;

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            pipe = new NamedPipeClientStream(".", "ip-block-pipe", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.None);
            stream = new IpbPipeStream(pipe);
            // Throws if no server answers within 3000 ms; IsConnected then stays false, so the
            // next SendAsync tries to connect again.
            pipe.Connect(3000);
            IsConnected = true;
        }
        public void Disconnect()
        {
            pipe?.Dispose();
            pipe = null;
            IsConnected = false;
        }
        public async Task<IpbPipeResponse> SendAsync(IpbPipeCommand command)
        {
            if (!IsConnected)
                Connect();
            while (isSending)
                await Task.Delay(100);
            isSending = true;
            try
            {
                await stream.Send(command);
                return await stream.ReadResponse();
            }
            finally
            {
                isSending = false;
            }
        }

        private bool isSending;

    }
}
