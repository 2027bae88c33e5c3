/*
 * Maps MLO, Breaker and Fuse to their MainTypeDescription text through the static import; any
 * other MainType value gives an empty string.
 */
namespace ZallaNix.Utilities.Shared
{
    using static DistributionEquipmentShared;

    public static class MainTypeExtensions
    {
        public static string GetDescription(this MainType mainType)
        {
            return mainType switch
            {
                MainType.MLO => MainTypeDescription.MLODescription,
                MainType.Breaker => MainTypeDescription.BreakerDescription,
                MainType.Fuse => MainTypeDescription.FuseDescription,
                _ => string.Empty
            };
        }
    }
}
