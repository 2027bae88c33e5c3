namespace ZallaNix
{
    /// <summary>Column names of the wire ampacity table (ElectricalSchemas.GetWireAmpacitySchema).</summary>
    public static class tblWireAmpacity
    {
        public static class Fields
        {
            public const string sxWireAmpacity = "sxWireAmpacity";
            public const string iAmpacity = "iAmpacity";
        }
    }
}
