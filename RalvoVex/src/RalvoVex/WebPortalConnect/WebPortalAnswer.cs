/*
 * Carries a portal reply: an answer type, a user id and a configuration.
 */
namespace RalvoVex.WebPortalConnect
{
    public class WebPortalAnswer
    {
        public WebPortalAnswerType Answer { get; set; }
        public int UserId { get; set; }
        public ServerConfigurationMessage Config { get; set; }
    }
}
