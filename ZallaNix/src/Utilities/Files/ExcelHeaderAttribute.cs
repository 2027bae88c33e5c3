namespace ZallaNix.Utilities.Files
{
    /// <summary>
    /// Use this to map default list headers to the property of an object
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class ExcelHeaderAttribute : System.Attribute
    {
        public string HeaderName { get; private set; }

        public ExcelHeaderAttribute(string headerName)
        {
            HeaderName = headerName;
        }
    }
}
