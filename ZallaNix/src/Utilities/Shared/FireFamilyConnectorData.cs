namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Family Load Data
    /// </summary>
    public class FireFamilyConnectorData
    {
        /// <summary>
        /// device name
        /// </summary>
        public string Description;

        /// <summary>
        /// IxFamilyConnector
        /// </summary>
        public int IxFamilyConnector;

        /// <summary>
        /// IxFamilyType
        /// </summary>
        public int IxFamilyType;

        /// <summary>
        /// iStandbyLoadMode
        /// </summary>
        public int iStandbyLoadMode;

        /// <summary>
        /// sStandbyLoad_SharedParameter
        /// if USE Shared Parameter
        /// </summary>
        public string sStandbyLoad_SharedParameter;

        /// <summary>
        /// dStandbyLoadDefault
        /// if USE DEFAULT
        /// </summary>
        public double dStandbyLoadDefault;

        /// <summary>
        /// iAlarmLoadMode
        /// </summary>
        public int iAlarmLoadMode;

        /// <summary>
        /// sAlarmLoad_SharedParameter
        /// if USE Shared Parameter
        /// </summary>
        public string sAlarmLoad_SharedParameter;


        /// <summary>
        /// dAlarmLoadDefault
        /// if USE Default
        /// </summary>
        public double dAlarmLoadDefault;
    }
}
