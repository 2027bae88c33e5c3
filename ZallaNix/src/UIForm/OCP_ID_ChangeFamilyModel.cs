/*
 * Holds the dialog's current OCP and ID graphic and type selections and raises PropertyChanged on
 * each assignment so bound views refresh. The view model reads and writes these properties. It
 * sets a graphic to null when the group changes, so that its getter picks a new default.
 */
using Autodesk.Revit.DB;
using static ZallaNix.OneLineDiagram.FeederGraphics;

namespace ZallaNix.UIForm
{
    public class OCP_ID_ChangeFamilyModel : System.ComponentModel.INotifyPropertyChanged
    {
        Document _doc;
        OneLineDiagram.FeederGraphics.OneLine _OCPGraphic;
        OneLineDiagram.FeederGraphics.OneLine _FeederIdGraphic;

        string _OCPType;
        string _FeederIdType;

        /// <summary>
        /// Starts with no graphics and empty type strings; the view model's getters treat these as
        /// unset and substitute defaults.
        /// </summary>
        public OCP_ID_ChangeFamilyModel(Document doc)
        {
            _doc = doc;
            _OCPGraphic = null;
            _OCPType = "";

            _FeederIdGraphic = null;
            _FeederIdType = "";



        }

        public OneLineDiagram.FeederGraphics.OneLine OCPGraphic
        {
            get { return _OCPGraphic; }
            // Notifies on every assignment, even when the value is unchanged; the same holds for
            // the other three setters.
            set
            {
                _OCPGraphic = value;
                RaisePropertyChanged("OCPGraphic");
            }
        }
        public OneLineDiagram.FeederGraphics.OneLine FeederIdGraphic
        {
            get { return _FeederIdGraphic; }
            set
            {
                _FeederIdGraphic = value;
                RaisePropertyChanged("FeederIdGraphic");
            }
        }

        public string OCPType
        {
            get { return _OCPType; }
            set
            {
                _OCPType = value;
                RaisePropertyChanged("OCPType");
            }
        }

        public string FeederIdType
        {
            get { return _FeederIdType; }
            set
            {
                _FeederIdType = value;
                RaisePropertyChanged("FeederIdType");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Checks for subscribers first, so a model with no bound view can still be assigned
        /// without error.
        /// </summary>
        void RaisePropertyChanged(string property) { if (PropertyChanged != null) { PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property)); } }

    }
}
