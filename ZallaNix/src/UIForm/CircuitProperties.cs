namespace ZallaNix.UIForm
{
    /// <summary>Size codes stored on a circuit for its neutral, ground and conduit; 2 is a given size.
    /// Circuit reads them the same way when it sizes the circuit.</summary>
    public static class CircuitProperties
    {
        public const int Auto = 0;
        public const int None = 1;
        public const int Double = 3;
        public const int InternalCircuitFeederCalloutEquipment = 4;
        public const int InternalCircuitFeederCalloutService = 5;
    }

    /// <summary>A circuit's room-name-in-description setting (iRoomNameInCircuit), as Circuit reads it.</summary>
    public static class RoomNameInCircuit
    {
        public const int Default = 0;
        public const int Yes = 1;
        public const int No = 2;
    }

    /// <summary>Codes of a circuit's length method (iCircuitDistanceMethod).</summary>
    public static class CircuitDistanceMethod
    {
        public const int Default = Circuit.iCircuitDistanceMethodDefault;
        public const int Fixed = Circuit.iCircuitDistanceMethodCustom;
        public const int CircuitDistanceMethodEuclidean = Options.iCircuitDistanceMethod_shortest;
        public const int CircuitDistanceMethodMinkowski = Options.iCircuitDistanceMethod_orthogonal;
        public const int RevitCalculatedLength = Options.iCircuitDistanceMethod_revit;
    }
}
