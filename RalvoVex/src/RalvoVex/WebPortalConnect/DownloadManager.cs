/*
 * Fetches rule files from the web portal by type and id and saves them to disk, keeping at most
 * one operation per type-and-id key. Download registers a DownloadOperation in the concurrent
 * dictionary, or reuses or replaces an existing one depending on its version. It then awaits Start
 * and removes exactly that entry, raising OnAllDownloaded once the dictionary is empty. Start
 * retries every two seconds until an attempt saves the file or the operation is cancelled.
 * StartNewConfig and EndNewConfig bracket a configuration pass: every operation is first marked
 * unused, Download calls re-mark the ones still requested, and EndNewConfig cancels the rest.
 */
using ZalvoTro.Lzma;
using RalvoVex.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace RalvoVex.WebPortalConnect
{
    class DownloadManager : IDisposable
    {
        /// <summary>
        /// These helpers send every message under the WebPortalDownload source; the numeric event
        /// ids passed at each call site tell the messages apart.
        /// </summary>
        private static void Log(string message, int eventId, LogLevel logLevel) => EventLogManager.Write(LogMessageSource.WebPortalDownload, message, eventId, logLevel);
        private static void LogError(string message, int eventId, Exception ex) => EventLogManager.WriteError(LogMessageSource.WebPortalDownload, message, eventId, ex);
        private static void LogError(string message, int eventId) => EventLogManager.WriteError(LogMessageSource.WebPortalDownload, message, eventId, null);

        #region Internal Types

        /// <summary>
        /// The member name is used as text in the request URL and in the dictionary key, so
        /// renaming a member changes both.
        /// </summary>
        public enum FileType
        {
            Multiset = 0,
            FlaggedMultiset = 1,
            StaticResponse = 2
        }

        /// <summary>
        /// A single file fetch for one type, id and version; its cancellation source is shared by
        /// Cancel and the HTTP request of the current attempt.
        /// </summary>
        private class DownloadOperation : IDisposable
        {        
            private readonly FileType Type;
            private readonly int Id;
            /// <summary>
            /// Public so the manager can tell whether a repeated request for the same key asks for
            /// the same version.
            /// </summary>
            public readonly long Ver;
            private readonly string ServerKey;

            public DownloadOperation(string serverKey, FileType type, int id, long ver)
            {
                Type = type;
                Id = id;
                Ver = ver;
                ServerKey = serverKey;
            }

            /// <summary>
            /// Produces the same string as the manager's dictionary key, for example "Multiset7"
            /// for a Multiset with id 7.
            /// </summary>
            public override string ToString() => $"{Type}{Id}";

            /// <summary>
            /// This is true only while Start runs, so Cancel on an operation that was never started
            /// does nothing.
            /// </summary>
            private bool isDownloading = false;
            private readonly CancellationTokenSource CancelTs = new CancellationTokenSource();
            /// <summary>
            /// A new operation starts as true, so one added during a configuration pass is not
            /// cancelled by EndNewConfig.
            /// </summary>
            public bool InUse { get; set; } = true;

            /// <summary>
            /// For an unmatched type this returns null, and the downloaded data is then not saved.
            /// </summary>
            private string FileNamePrefix
            {
                get
                {
                    switch (Type) {
                        case FileType.Multiset: return "ipbl";
                        case FileType.FlaggedMultiset: return "ipbf";
                        case FileType.StaticResponse: return "ipbr";
                        default: return null;
                    }
                }
            }

            /// <summary>
            /// The payload's first three bytes must match these three characters before it is
            /// saved.
            /// </summary>
            private string FileHeaderId
            {
                get
                {
                    switch (Type) {
                        case FileType.Multiset: return "IBL";
                        case FileType.FlaggedMultiset: return "IBF";
                        case FileType.StaticResponse: return "IBR";
                        default: return null;
                    }
                }
            }

            public void Cancel()
            {
                if (!isDownloading) return;

                Log($"Cancelling download {Type} {Id}...", 7, LogLevel.Verbose);
                CancelTs.Cancel();
            }
                     
            /// <summary>
            /// Decompresses the whole buffer in memory and returns the inflated bytes.
            /// </summary>
            private static byte[] DecompressGzip(byte[] input)
            {
                using (var inputStream = new MemoryStream(input))
                using (var reader = new GZipStream(inputStream, CompressionMode.Decompress))
                using (MemoryStream outputStream = new MemoryStream()) {
                    reader.CopyTo(outputStream);
                    return outputStream.ToArray();
                }
            }

            /// <summary>
            /// Download returns true on success or cancellation and false on any other failure, so
            /// only real failures lead to another attempt after a two-second wait.
            /// </summary>
            public async Task Start()
            {
                isDownloading = true;
                try {
                    bool isDone;
                    do {
                        isDone = await Download();
                        if (!isDone)
                            await Task.Delay(2000);
                    } while (!isDone);
                } finally {
                    isDownloading = false; 
                }
            }

            /// <summary>
            /// Reports failure by returning false rather than throwing; a new HttpClient is created
            /// for each attempt.
            /// </summary>
            private async Task<bool> Download()
            {
                try {                    
                    using (var httpClient = new HttpClient())
                    {
                        // The request carries a fixed Host header, the server key as X-Auth and
                        // the encodings this code can decode.
                        httpClient.DefaultRequestHeaders.Clear();
                        httpClient.DefaultRequestHeaders.Host = "service2.webportal.example";
                        httpClient.DefaultRequestHeaders.Add("X-Auth", ServerKey);
                        httpClient.DefaultRequestHeaders.Add("X-Accept-Encoding", ACCEPT_ENCODING_HEADER);
                        // For example, a FlaggedMultiset with id 12 fills {obj} with
                        // "FlaggedMultiset" and {id} with "12".
                        var url = DOWNLOAD_URL
                            .Replace("{host}", RalvoVex.ServerHost)
                            .Replace("{obj}", Type.ToString())
                            .Replace("{id}", Id.ToString());

                        // The token lets Cancel abort the request; the resulting exception is
                        // classed as cancellation in the catch below.
                        using (var responseMessage = await httpClient.GetAsync(url, CancelTs.Token))
                        {
                            // Returns the first value of the named header, or null when the
                            // response lacks it.
                            string getHeader(string name)
                            {
                                if (!responseMessage.Headers.Contains(name))
                                    return null;
                                return responseMessage.Headers.GetValues(name).FirstOrDefault();
                            }

                            // Any non-200 status throws, and the outer catch turns that into a
                            // retry.
                            if (responseMessage.StatusCode != HttpStatusCode.OK)
                                throw new Exception($"Server status code {responseMessage.StatusCode}.");

                            // The name and build are used only in the success log message.
                            string objName = getHeader("X-Name"); if (objName != null) objName = HttpUtility.UrlDecode(objName);
                            string objBuild = getHeader("X-Build");
                            var data = await responseMessage.Content.ReadAsByteArrayAsync();
                            var enc = getHeader("X-Content-Encoding");
                            // Any failure in here, including an unknown encoding or an empty
                            // result, is rethrown wrapped as a decompression failure.
                            try {
                                // A missing X-Content-Encoding header yields null and is handled
                                // the same as "plain".
                                switch (enc?.ToLowerInvariant())
                                {
                                    case "gzip":
                                        Log($"GZIP-compressed data ({Type} {Id}).", 8, LogLevel.Verbose);
                                        data = DecompressGzip(data);
                                        break;
                                    case "lzma":
                                        Log($"LZMA-compressed data ({Type} {Id}).", 9, LogLevel.Verbose);
                                        data = LzmaHelper.Decompress(data);
                                        break;
                                    case "plain":
                                    case null:
                                        Log($"Uncomressed data ({Type} {Id}).", 10, LogLevel.Verbose);
                                        break;
                                    default:
                                        throw new Exception($"Unknown encoding: {enc}.");
                                }
                                if (data.Length == 0)
                                    throw new Exception("NO result.");
                            } catch (Exception e) {
                                throw new Exception($"Failed to decompress {enc}.", e);
                            }

                            var fileHeaderId = FileHeaderId;
                            // The data must be at least 10 bytes long and begin with the three
                            // header characters of its type, otherwise the attempt fails and is
                            // retried.
                            if (data.Length < 10 || (data[0] != fileHeaderId[0] || data[1] != fileHeaderId[1] || data[2] != fileHeaderId[2]))
                                throw new Exception("Broken file header.");

                            // The file name is the prefix followed by the id, for example
                            // "ipbl7.bin" for a Multiset with id 7.
                            if (FileNamePrefix != null)
                                FileManager.SaveFile($"{FileNamePrefix}{Id}.bin", data);

                            Log($"Downloaded {Type} \"{objName}\" ({Id}). Built {objBuild}.", 11, LogLevel.Info);
                            return true;
                        }
                    }
                } catch (Exception e) {
                    // Cancellation counts as finished so that Start stops looping; any other error
                    // is logged and reported back as a failure.
                    if (CancelTs.IsCancellationRequested) {
                        Log($"Downloading of {Type} {Id} cancelled", 12, LogLevel.Verbose);
                        return true;
                    } else {
                        LogError($"Downloading of {Type} {Id} failed. Will retry.", 13, e);
                        return false;
                    }
                }
            }

            /// <summary>
            /// Disposing only cancels an in-progress download.
            /// </summary>
            public void Dispose() => Cancel();
        }

        #endregion Internal Types

        private const string
            DOWNLOAD_URL = "https://{host}/client/get/{obj}.ashx?id={id}",
            ACCEPT_ENCODING_HEADER = "gzip,lzma";

        /// <summary>
        /// The key is the type name followed by the id, so each file has at most one entry,
        /// whatever its version.
        /// </summary>
        private readonly ConcurrentDictionary<string, DownloadOperation> Downloads = new ConcurrentDictionary<string, DownloadOperation>();
        
        private string ServerKey { get; }

        public DownloadManager(string serverKey) => ServerKey = serverKey;

        public event Action OnAllDownloaded;

        /// <summary>
        /// True while any operation is still registered, including cancelled ones whose Download
        /// call has not returned yet.
        /// </summary>
        public bool IsDownloading => Downloads.Count > 0;

        /// <summary>
        /// Marks every current operation unused; Download calls made for the new configuration mark
        /// the ones still wanted again.
        /// </summary>
        public void StartNewConfig()
        {
            foreach (var d in Downloads.Values)
                d.InUse = false;
        }

        /// <summary>
        /// Cancels operations that were not requested again since StartNewConfig; they leave the
        /// dictionary when their own Download call ends.
        /// </summary>
        public void EndNewConfig()
        {
            foreach (var d in Downloads.Values.Where(v => !v.InUse)) {
                Log($"Download of {d} is not needed anymore.", 1, LogLevel.Warning);
                d.Cancel();
            }
        }

        /// <summary>
        /// Callers cannot await this method; completion of the whole set is reported only through
        /// OnAllDownloaded.
        /// </summary>
        public async void Download(FileType type, int id, long ver)
        {
            // The operation is disposed when this method returns, including early returns where it
            // was never started, in which case Cancel does nothing.
            using (var oper = new DownloadOperation(ServerKey, type, id, ver)) {
                var key = type.ToString() + id;
                DownloadOperation f;
                if (Downloads.TryGetValue(key, out f)) {
                    // If the same version is already running, the existing operation is kept and
                    // marked as in use for the current configuration pass.
                    if (f.Ver == ver) {
                        Log($"Download of {key} already started", 2, LogLevel.Verbose);
                        f.InUse = true;
                        return;
                    } else {
                        Log($"Restarting download of {key}", 3, LogLevel.Info);
                        // For a different version, the old operation is cancelled and replaced
                        // with the new one under the same key.
                        f.Cancel();
                        Downloads.TryRemove(key, out var _);
                        Downloads.AddOrUpdate(key, oper, (k, v) => oper);
                    }
                } else {
                    Log($"Start new download of {key}", 4, LogLevel.Info);
                    // Another call added the same download meanwhile, and that one runs it.
                    if (!Downloads.TryAdd(key, oper)) {
                        LogError($"Can't add {key} to Download collection.", 5);
                        return;
                    }
                }

                await oper.Start();

                ((ICollection<KeyValuePair<string, DownloadOperation>>)Downloads).Remove(new KeyValuePair<string, DownloadOperation>(key, oper));

                // The removal above deletes the entry only while it still maps to this operation,
                // so a replaced operation cannot remove its successor; the event fires when the
                // last operation finishes, whether it succeeded or was cancelled.
                if (Downloads.Count == 0) {
                    OnAllDownloaded?.Invoke();
                }
            }
        }

        /// <summary>
        /// Cancels every registered operation and empties the dictionary; each Download call still
        /// awaiting Start then ends after its cancellation.
        /// </summary>
        public void Dispose()
        {
            if (Downloads.Count > 0)
                Log($"Cancelling all {Downloads.Count} downloads.", 6, LogLevel.Warning);
            foreach (var d in Downloads.Values)
                d.Dispose();
            Downloads.Clear();
        }
    }
}
