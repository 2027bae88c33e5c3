/*
 * Pairs an equipment type with a connection type in two public fields; a new instance starts as
 * Panel with OCP1.
 */
namespace ZallaNix
{
    public class TCCInfo
    {
        public enum EquipmentType { Panel, Equipment, Custom }
        public enum ConnectionType { OCP1, OCP2, Main }

        public TCCInfo.EquipmentType eType;
        public TCCInfo.ConnectionType cType;

        public TCCInfo()
        {
            eType = TCCInfo.EquipmentType.Panel;
            cType = TCCInfo.ConnectionType.OCP1;
        }

    }
}
