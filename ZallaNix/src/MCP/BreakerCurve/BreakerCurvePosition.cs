namespace ZallaNix.Electrical
{
    /// <summary>Which breaker a curve belongs to: a panel's main, its first or second feeder's OCP, or a device's own breaker.</summary>
    public enum BreakerCurvePosition { Main, Feeder1, Feeder2, Device }
}
