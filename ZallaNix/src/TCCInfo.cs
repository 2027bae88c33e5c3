/*
 * Holds an equipment type and a connection type as two public enum fields; a new instance starts
 * as Panel with OCP1.
 */
namespace ZallaNix
{
    public class TCCInfo
    {
        public EquipmentType eType;
        public ConnectionType cType;

        public TCCInfo()
        {
            eType = EquipmentType.Panel;
            cType = ConnectionType.OCP1;
        }

        public enum ConnectionType
        {
            OCP1 = 0,
            OCP2 = 1,
            Main = 2,
            Breaker = 3,
        }

        public enum EquipmentType
        {
            Panel = 0,
            Equipment = 1,
            Custom = 2,
            Utility = 3,
        }
    }
}
