/*
 * Holds the fixed event ids the service writes with: EventIds runs from 1 to 14 and MessageId from
 * 20 to 32, so the two ranges stay apart.
 */
namespace RalvoVex.Managers
{
    /// <summary>
    /// Event ids of the service's own entries (LogMessageSource.Misc); FileManager's are in
    /// MessageId, numbered on from these.
    /// </summary>
    internal static class EventIds
    {
        /// <summary>
        /// Ids are unique only within one source: other sources also use 1 to 8, and
        /// EventLogManager prefixes each entry's text with its source to tell them apart.
        /// </summary>
        public const int ServiceStart = 1;
        public const int ServiceStarted = 2;
        public const int ServiceStop = 3;
        public const int ServiceStopped = 4;
        public const int ServiceStopFailed = 5;
        public const int ServiceShutdown = 6;
        public const int ServiceStopSelf = 7;
        public const int ServiceStopSelfFailed = 8;
        public const int StopFiltering = 9;
        public const int StartFiltering = 10;
        public const int StartDisconnectTimer = 11;
        public const int StopDisconnectTimer = 12;
        public const int ReadBeakon = 13;
        public const int SetBeakon = 14;
    }

    /// <summary>
    /// The level of an entry comes from the LogLevel passed with the id, not from the id itself.
    /// </summary>
    internal static class MessageId
    {
        public const int ZalvoTroDataFileWillBeDeleted = 20;
        public const int ZalvoTroDataFileDeleted = 21;
        public const int ZalvoTroDataFileFailedToDelete = 22;
        public const int UsageDataFilesDeleted = 23;
        public const int UsageStaticResponseFileMissing = 24;
        public const int UsageStaticResponseBadFile = 25;
        public const int UsageStaticResponseWrongId = 26;
        public const int UsageStaticResponseFailedUnzip = 27;
        public const int UsageFailedReadFile = 28;
        public const int UsageFailedCreateDirectory = 29;
        public const int UsageFailedSaveFile = 30;
    }
}
