namespace ZallaNix.UIForm
{
    /// <summary>Field keys the panel editor reads: the family's device type, the main disconnect's
    /// panel fields and the wire ampacity table's columns.</summary>
    internal static class FK
    {
        public static string iDeviceType => ElementInfo.FamilyFields.iDeviceType;
        public const string iSizeMainBreakerTrip = DMElementInfoKeys.iSizeMainBreakerTrip;
        public const string sxWireAmpacityMainBreakerTrip = DMElementInfoKeys.sxWireAmpacityMainBreakerTrip;
        public const string iSizeMainBreakerFrame = DMElementInfoKeys.iSizeMainBreakerFrame;
        public const string sxWireAmpacityMainBreakerFrame = DMElementInfoKeys.sxWireAmpacityMainBreakerFrame;
        public const string sxWireAmpacity = tblWireAmpacity.Fields.sxWireAmpacity;
        public const string iAmpacity = tblWireAmpacity.Fields.iAmpacity;
    }
}
