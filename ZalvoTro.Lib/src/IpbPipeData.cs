using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZalvoTro.Lib
{
    /// <summary>
    /// Serializes and deserializes objects to be sent between client and the service.
    /// </summary>
    public class IpbPipeStream
    {
        private readonly Stream ioStream;
        private readonly UnicodeEncoding streamEncoding;
        private CancellationToken cancellationToken;

        public IpbPipeStream(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
            cancellationToken = new CancellationToken(false);
        }

        /// <summary>
        /// Assumes ReadAsync fills the one-byte buffer; a closed stream leaves it zero.
        /// </summary>
        private async Task<byte> ReadByte()
        {
            var buffer = new byte[1];
            await ioStream.ReadAsync(buffer, 0, 1, cancellationToken);
            return buffer[0];
        }
        /// <summary>
        /// Reads until len bytes are in, as a long message may arrive in pieces; a closed stream
        /// leaves the rest of the buffer zero.
        /// </summary>
        private async Task<byte[]> ReadBytes(int len)
        {
            var buffer = new byte[len];
            var read = 0;
            while (read < len)
            {
                var count = await ioStream.ReadAsync(buffer, read, len - read, cancellationToken);
                if (count == 0)
                    break;
                read += count;
            }
            return buffer;
        }

        /// <summary>
        /// Length is a two-byte big-endian count of UTF-16 bytes, e.g. 0x01, 0x2C gives 300 bytes
        /// (150 chars). Zero length yields null.
        /// </summary>
        private async Task<string> ReadString()
        {
            var len = await ReadByte() * 256;
            len += await ReadByte();
            if (len <= 0)
                return null;
            var inBuffer = await ReadBytes(len);
            return streamEncoding.GetString(inBuffer);
        }
        private async Task WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            var len = outBuffer.Length;

            // Caps the prefix at 65535 because it only has two bytes; longer bodies are cut,
            // possibly mid-character.
            if (len > ushort.MaxValue)
                len = ushort.MaxValue;

            // Write length, high byte first
            byte[] lengthBuffer = new byte[2] { (byte)(len / 256), (byte)(len & 255) };
            await ioStream.WriteAsync(lengthBuffer, 0, 2);

            // Write message body
            await ioStream.WriteAsync(outBuffer, 0, len);
            await ioStream.FlushAsync();
        }

        #region Basic API
        /// <summary>
        /// Sends an object to the service. (CLIENT SIDE ONLY).
        /// </summary>
        /// <param name="obj">The serializable object to send to the service.</param>
        public async Task Send(object obj)
        {
            // Null and default-valued members are left out, so false flags and null strings are
            // not sent and the reader sees its defaults.
            var json = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
            await WriteString(json);
        }
        /// <summary>
        /// Reads a command from the client (SERVER SIDE ONLY).
        /// </summary>
        /// <returns>The command received from the client</returns>
        public async Task<IpbPipeCommand> ReadCommand()
        {
            var data = await ReadString();
            if (data == null)
                return null;

            return JsonConvert.DeserializeObject<IpbPipeCommand>(data);
        }

        /// <summary>
        /// Reads a response from the service (CLIENT SIDE ONLY).
        /// </summary>
        /// <returns>The response received from the service</returns>
        public async Task<IpbPipeResponse> ReadResponse()
        {
            var data = await ReadString();
            if (data == null)
                return null;

            try
            {
                return JsonConvert.DeserializeObject<IpbPipeResponse>(data);
            }
            catch (Exception e)
            {
                // Wraps parse errors with the raw text so the failing payload reaches
                // ExceptionMessage.
                throw new Exception($"Failed to parse response: {data}.", e);
            }
        }
        #endregion

    }
    /// <summary>
    /// Message sent from client to service; unused fields are omitted by Send.
    /// </summary>
    public class IpbPipeCommand
    {
        public static readonly IpbPipeCommand GetStatusCommand = new IpbPipeCommand { Type = IpbPipeCommandType.GetStatus };
        public static readonly IpbPipeCommand UpdateNowCommand = new IpbPipeCommand { Type = IpbPipeCommandType.UpdateNow };

        public IpbPipeCommandType Type { get; set; }
        public string RegKey { get; set; }
        public string ServerName { get; set; }
        public string ServerHost { get; set; }
        public bool IsVerbose { get; set; }
        public bool EnableUpdates { get; set; }

        public static IpbPipeCommand NewDeviceRegistrationCommand(string registrationKey, string deviceName, string serverHost)
        {
            return new IpbPipeCommand { Type = IpbPipeCommandType.DeviceRegistration, RegKey = registrationKey, ServerName = deviceName, ServerHost = serverHost};
        }
        public static IpbPipeCommand NewChangeSettingsCommand(string serverName, bool verbose, bool enableUpdates)
        {
            return new IpbPipeCommand { Type = IpbPipeCommandType.ChangeSettings, ServerName = serverName, IsVerbose = verbose, EnableUpdates = enableUpdates };
        }
    }

    /// <summary>
    /// Command types
    /// </summary>
    public enum IpbPipeCommandType
    {
        // Simple types
        DeviceRegistration = 1,
        GetStatus = 2,

        // Late types
        UpdateNow = 8,
        ChangeSettings = 9
    }

    public class IpbPipeResponseFilter
    {
        public string Name { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsLoading { get; set; }
        public List<KeyValuePair<string, string>> Stats { get; set; }
        public List<KeyValuePair<string, string>> RuleActions { get; set; }
    }

    /// <summary>
    /// Contains information required in the service reply.
    /// </summary>
    public class IpbPipeResponse
    {
        public ServiceStatus Status { get; set; }
        public bool IsVerbose { get; set; }
        public bool IsDataDownloading { get; set; }
        public bool IsUpdatesEnabled { get; set; }
        public IEnumerable<IpbPipeResponseFilter> Filters { get; set; }

        public string ServerName { get; set; }

        public int UpdateRestartTime { get; set; }
        public int UpdateErrorCode { get; set; }
    }

    /// <summary>
    /// Service statuses
    /// </summary>
    public enum ServiceStatus
    {
        Unknown,

        NoKey = 2,
        NoServerConnection,
        Connecting,
        WrongKey = 6,
        Connected,
        AccessDenied,
        NotPaid
    }

    public struct IpbPipeNameValuePair
    {
        public string Name;
        public string Value;
    }
}
