namespace ZallaNix.Utilities
{
    /// <summary>Codes of main disconnect settings.</summary>
    public static class MDS_Enums
    {
        /// <summary>
        /// A resolved main disconnect type (DistributionEquipment.GetMainDisconnectType): 4 is a
        /// panel with main lugs only.
        /// </summary>
        public enum eMainDisconnectType
        {
            NO_DISCONNECT = 4,
        }
    }
}
