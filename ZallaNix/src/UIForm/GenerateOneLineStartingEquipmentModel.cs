/*
 * Carries the result of the starting-equipment dialog back to its caller: the chosen element ID
 * and the reason the dialog closed.
 */
using System.ComponentModel;

using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public class GenerateOneLineStartingEquipmentModel : INotifyPropertyChanged
    {
        public enum CloseReason
        {
            Okay = 0,
            PanelEdit = 1,
            Select = 2,
        }

        public GenerateOneLineStartingEquipmentModel()
        {
        }

        /// <summary>
        /// Stays null until ActivePanel is set; the view model then reports -1.
        /// </summary>
        public ElementId ID { get; set; }

        /// <summary>
        /// Defaults to Okay, the enum's zero value.
        /// </summary>
        public CloseReason Reason { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
