/*
 * View model for the basic dialog. It ignores the document it receives and exposes only an OK
 * command, which sets DialogResult to true and raises change notification.
 */
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm {
  public class BaseDialogViewModel : ViewModelBase {
    private ICommand _cmdOK;

    private bool? _dialogResult = null;

    public BaseDialogViewModel(Document doc) {
    }

    public bool? DialogResult {
      get { return _dialogResult; }
      set {
        _dialogResult = value;
        RaisePropertyChanged("DialogResult");
      }
    }

    /// <summary>
    /// The command is created on the first get and reused after that, so every binding gets the
    /// same instance.
    /// </summary>
    public ICommand CmdOK {
      get {
        if (_cmdOK == null) {
          _cmdOK = new RelayCommand(
            (p) => OkClick());
        }
        return _cmdOK;
      }
    }

    private void OkClick() {
      DialogResult = true;
    }
  }
}
