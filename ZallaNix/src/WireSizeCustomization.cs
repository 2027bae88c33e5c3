namespace ZallaNix
{
    partial class WireSizeCustomization
    {
        /// <summary>
        /// Being const, this value is copied into callers at compile time, so changing it requires
        /// rebuilding them.
        /// </summary>
        public const int DefaultSizingOption = -1;
    }
}
