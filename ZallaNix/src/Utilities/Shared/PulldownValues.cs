namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// Where a connector load value comes from, stored as its number: the family's default, a
    /// custom value, or a parameter of the element.
    /// </summary>
    public enum PulldownValues
    {
        Default,
        Custom,
        Parameter,
    }
}
