namespace ZallaNix.UIForm
{
    /// <summary>Breaker size methods an instance stores in iBreakerSizeOverride: the equipment codes
    /// 0 to 7 of FamilyOptions.iEqu_breakerSize_*, and the same plus 8 for breaker families
    /// (EquipmentSizingInfo reads them).</summary>
    public enum eOneLine_BreakerSize
    {
        Compressor_MocpBreaker = FamilyOptions.iEqu_breakerSize_MOCP,
        Compressor_175Percent_MocpBreaker = FamilyOptions.iEqu_breakerSize_BCSC175,
        Compressor_225Percent_MocpBreaker = FamilyOptions.iEqu_breakerSize_BCSC225,
        Multimotor_DualElementFuse_175Percent = FamilyOptions.iEqu_breakerSize_FLA175,
        Multimotor_DualElementFuse_225Percent = FamilyOptions.iEqu_breakerSize_FLA225,
        Multimotor_InverseTimeCircuitBreaker_250Percent = FamilyOptions.iEqu_breakerSize_FLA250,
        Automatic = FamilyOptions.iEqu_breakerSize_auto,
        Breaker_Compressor_MocpBreaker = FamilyOptions.iEqu_breakerSize_MOCP_familyDefault,
        Breaker_Compressor_175Percent_MocpBreaker = FamilyOptions.iEqu_breakerSize_BCSC175_familyDefault,
        Breaker_Compressor_225Percent_MocpBreaker = FamilyOptions.iEqu_breakerSize_BCSC225_familyDefault,
        Breaker_Multimotor_DualElementFuse_175Percent = FamilyOptions.iEqu_breakerSize_FLA175_familyDefault,
        Breaker_Multimotor_DualElementFuse_225Percent = FamilyOptions.iEqu_breakerSize_FLA225_familyDefault,
        Breaker_Multimotor_InverseTimeCircuitBreaker_250Percent = FamilyOptions.iEqu_breakerSize_FLA250_familyDefault
    }

    /// <summary>The instance's "use the family's method" breaker code, as ElementInfo initializes it.</summary>
    public enum eOneLine_BreakerSizeType
    {
        Default = FamilyOptions.iEqu_breakerSize_auto_familyDefault
    }

    /// <summary>Wire size methods an instance stores in iWireSizeOverride: FamilyOptions.iEqu_wireSize_*
    /// codes, and the same plus 6 for breaker families.</summary>
    public enum eOneLine_WireSize
    {
        Multimotor_MoreThanMca_NecArticle440_35 = FamilyOptions.iEqu_wireSize_MCA,
        Compressor_100Percent_NecArticle440_32_And_33 = FamilyOptions.iEqu_wireSize_BCSC,
        Loads = FamilyOptions.iEqu_wireSize_autoLoads,
        Breaker = FamilyOptions.iEqu_wireSize_autoBreaker,
        Automatic = FamilyOptions.iEqu_wireSize_auto,
        Breaker_Multimotor_MoreThanMca_NecArticle440_35 = FamilyOptions.iEqu_wireSize_MCA_familyDefault,
        Breaker_Compressor_100Percent = FamilyOptions.iEqu_wireSize_BCSC_familyDefault,
        Breaker_Loads = FamilyOptions.iEqu_wireSize_autoLoads_familyDefault,
        Breaker_Equipment = FamilyOptions.iEqu_wireSize_autoBreaker_familyDefault
    }

    /// <summary>The instance's "use the family's method" wire code, as ElementInfo initializes it.</summary>
    public enum eOneLine_WireSizeType
    {
        Default = FamilyOptions.iEqu_wireSize_auto_familyDefault
    }

    /// <summary>Masks of a family's iDeviceType bits (FamilyOptions.iDevice_*).</summary>
    public enum DeviceType
    {
        bitPanelOrLoad = FamilyOptions.iDevice_distributionEquipment
    }
}
