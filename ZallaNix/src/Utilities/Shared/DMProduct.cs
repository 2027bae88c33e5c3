namespace ZallaNix.Utilities.Shared
{
    /// <summary>The product a family, load or key belongs to (see DorleRaOptions.GetAppName).</summary>
    public enum DMProduct
    {
        Elec,
        Fire,
        Data,
    }
}
