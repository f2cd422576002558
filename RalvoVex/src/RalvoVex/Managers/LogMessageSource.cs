/*
 * Tags each event-log entry with the component that wrote it; FirewallConnect uses its own member
 * for all of its entries.
 */
namespace RalvoVex.Managers
{
    internal enum LogMessageSource
    {
        Misc,
        ClientAppConnect,
        FirewallConnect,
        IsapiManager,
        WebPortalSocket,
        BadActorsMonitor,
        Updates,
        WebPortalDownload,
    }
}
