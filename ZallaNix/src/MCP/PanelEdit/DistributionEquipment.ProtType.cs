namespace ZallaNix
{
    internal static partial class DistributionEquipment
    {
        /// <summary>A panel's main disconnect set directly (ConvertsMainDisconnectType's 4-6; 1-3 are the family defaults).</summary>
        internal enum ProtType { MLO = 4, Breaker = 5, Fuse = 6 }
    }
}
