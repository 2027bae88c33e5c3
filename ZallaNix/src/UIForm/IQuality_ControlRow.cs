using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>One setting of one element that the override review lists when it is set by hand.</summary>
    public interface IQuality_ControlRow
    {
        bool Is_Manually_Set();
        bool Is_Workshare_Status_Ok();
        string GetDevice();
        string GetDeviceType();
        ElementId GetId();
        string GetProperty();
        string GetValue();
        string GetComment();
        void SetComment(string comment);
        void DoEdit();
    }
}
