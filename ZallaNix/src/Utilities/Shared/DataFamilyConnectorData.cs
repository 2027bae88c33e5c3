namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Family Load Data
    /// </summary>
    public class DataFamilyConnectorData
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
        /// iLoadMode
        /// </summary>
        public int iLoadMode;

        /// <summary>
        /// sLoad_SharedParameter
        /// if USE Shared Parameter
        /// </summary>
        public string sLoad_SharedParameter;

        /// <summary>
        /// dLoadDefault
        /// if USE DEFAULT
        /// </summary>
        public double dLoadDefault;
    }
}
