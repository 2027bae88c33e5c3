/*
 * Holds the ElementId of the chosen distribution equipment; the view model reads and writes it as
 * an integer through ActivePanel.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace ZallaNix.UIForm
{
    public class SelectDistributionEquipmentModel : INotifyPropertyChanged
    {
        public SelectDistributionEquipmentModel()
        {

        }

        public ElementId ID { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
