namespace RalvoVex.Firewall
{
    public unsafe partial struct FirewallStatistics
    {
        /// <summary>
        /// Counts are kept by rule position, in the order of the configuration file.
        /// </summary>
        public ushort GetActuationCount(int ruleNum)
        {
            return Actuations[ruleNum];
        }
    }
}
