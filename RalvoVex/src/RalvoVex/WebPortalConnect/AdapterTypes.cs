/*
 * Enums exchanged with the web portal for answers, website status, rule types, rule conditions and
 * support modes; the byte-backed ones take one byte each.
 */
using System;

namespace RalvoVex.WebPortalConnect
{
    public enum WebPortalAnswerType
    {
        UpToDate,
        WrongKey,
        KeyAccepted,
        NoSubscription,
        NewConfig,
    }

    public enum WebsiteStatusEnum : byte
    {
        Disabled,
        NoFilterInstalled,
        NotActive,
        Active
    }

    public enum RuleTypeEnum : byte
    {
        FirewallRule,
        WebsiteRuleBlock,
        WebsiteRuleRedirect,
        WebsiteRuleMark
    }

    public enum RuleConditionEnum : byte
    {
        None,
        LessThan,
        MoreThan
    }

    /// <summary>
    /// Flags combine, so a value of 3 enables both ISAPI and FW.
    /// </summary>
    [Flags]
    public enum SupportModesEnum : byte
    {
        ISAPI = 1,
        FW = 2,
    }
}
