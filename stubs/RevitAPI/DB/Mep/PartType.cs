// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public enum PartType
    {
        Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap, TapPerpendicular, TapAdjustable, SpudPerpendicular, SpudAdjustable, Transformer = 15, PanelBoard, SwitchBoard, OtherPanel, EquipmentSwitch, Panelboard = PanelBoard, Switchboard = SwitchBoard
    }
}
