/*
 * Drives the export/import customization dialog over an Export_Import_OptionsModel. IsImport picks
 * the title and whether Browse shows an open or a save dialog for .dmc files. Setting
 * File_Location stores the path, calls UpdateFromFile and re-evaluates whether OK is enabled. Each
 * category has a pass-through Include flag, shown as a checkbox, and a DoesExist flag used as its
 * enabled state. Neither raises notifications itself, so RefreshCheckBoxes re-announces them all
 * after bulk changes. OK sets DialogResult to true and then calls SaveFileToProject; Cancel sets
 * it to false.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
  public class Export_Import_OptionsViewModel : ViewModelBase
  {
    private bool? _dialogResult = null;
    private ICommand _cmdOK;
    private ICommand _cmdCancel;

    /// <summary>
    /// Browse, clear-all and check-all commands are made once here; the OK and Cancel commands are
    /// made lazily by their getters.
    /// </summary>
    public Export_Import_OptionsViewModel(Export_Import_OptionsModel _model)
    {
      Model = _model;
      BrowseFile_Location_Click = new RelayCommand(BrowseFile_Location);
      ClearAll_Click = new RelayCommand(ClearAll_Toggles);
      CheckAll_Click = new RelayCommand(CheckAll_Toggles);
      if (Model.IsImport)
      {
        DialogTitle = "Import Customization";
      }
      else
      {
        DialogTitle = "Export Customization";
      }
    }
    /// <summary>
    /// This is false exactly when the model's FilePath equals the empty string. File_Location's
    /// setter raises its change, so the button updates after a path is picked.
    /// </summary>
    public bool CmdOk_IsEnabled
    {
      get
      {
        bool retval = true;
        if (Model.FilePath == "") retval = false;
        return retval;
      }
    }

    /// <summary>
    /// The option properties read straight from the model, so after bulk toggles or a newly read
    /// file this raises change for all eleven option and enabled pairs.
    /// </summary>
    private void RefreshCheckBoxes()
    {
      RaisePropertyChanged("Options_General");
      RaisePropertyChanged("Options_General_IsEnabled");
      RaisePropertyChanged("Options_WireCallouts");
      RaisePropertyChanged("Options_WireCallouts_IsEnabled");
      RaisePropertyChanged("Options_CircuitDescriptions");
      RaisePropertyChanged("Options_CircuitDescriptions_IsEnabled");
      RaisePropertyChanged("Options_Lengths");
      RaisePropertyChanged("Options_Lengths_IsEnabled");
      RaisePropertyChanged("Options_VoltageDrop");
      RaisePropertyChanged("Options_VoltageDrop_IsEnabled");
      RaisePropertyChanged("Options_SCG");
      RaisePropertyChanged("Options_SCG_IsEnabled");
      RaisePropertyChanged("Options_OLD");
      RaisePropertyChanged("Options_OLD_IsEnabled");
      RaisePropertyChanged("Options_FeederId");
      RaisePropertyChanged("Options_FeederId_IsEnabled");
      RaisePropertyChanged("Options_Schedules");
      RaisePropertyChanged("Options_Schedules_IsEnabled");
      RaisePropertyChanged("Wires_Conduits_Amps");
      RaisePropertyChanged("Wires_Conduits_Amps_IsEnabled");
      RaisePropertyChanged("XFMR_OCP");
      RaisePropertyChanged("XFMR_OCP_IsEnabled");
    }
    public string DialogTitle { get; set; }
    Export_Import_OptionsModel Model { get; set; }

    /// <summary>
    /// The setter raises no change for File_Location itself; the browse methods raise it after
    /// assigning.
    /// </summary>
    public string File_Location
    {
      get { return Model.FilePath; }
      set
      {
        Model.FilePath = value;
        Model.UpdateFromFile();
        RaisePropertyChanged("CmdOk_IsEnabled");
      }
    }
    public bool Options_General
    {
      get { return Model.Include_Options_General; }
      set { Model.Include_Options_General = value; }
    }
    public bool Options_General_IsEnabled
    {
      get { return Model.DoesExist_Options_General; }
      set { Model.DoesExist_Options_General = value; }
    }
    public bool Options_WireCallouts
    {
      get { return Model.Include_Options_WireCallouts; }
      set { Model.Include_Options_WireCallouts = value; }
    }
    public bool Options_WireCallouts_IsEnabled
    {
      get { return Model.DoesExist_Options_WireCallouts; }
      set { Model.DoesExist_Options_WireCallouts = value; }
    }
    public bool Options_CircuitDescriptions
    {
      get { return Model.Include_Options_CircuitDescriptions; }
      set { Model.Include_Options_CircuitDescriptions = value; }
    }
    public bool Options_CircuitDescriptions_IsEnabled
    {
      get { return Model.DoesExist_Options_CircuitDescriptions; }
      set { Model.DoesExist_Options_CircuitDescriptions = value; }
    }
    public bool Options_Lengths
    {
      get { return Model.Include_Options_Lengths; }
      set { Model.Include_Options_Lengths = value; }
    }
    public bool Options_Lengths_IsEnabled
    {
      get { return Model.DoesExist_Options_Lengths; }
      set { Model.DoesExist_Options_Lengths = value; }
    }
    public bool Options_VoltageDrop
    {
      get { return Model.Include_Options_VoltageDrop; }
      set { Model.Include_Options_VoltageDrop = value; }
    }
    public bool Options_VoltageDrop_IsEnabled
    {
      get { return Model.DoesExist_Options_VoltageDrop; }
      set { Model.DoesExist_Options_VoltageDrop = value; }
    }
    public bool Options_SCG
    {
      get { return Model.Include_Options_SCG; }
      set { Model.Include_Options_SCG = value; }
    }
    public bool Options_SCG_IsEnabled
    {
      get { return Model.DoesExist_Options_SCG; }
      set { Model.DoesExist_Options_SCG = value; }
    }
    public bool Options_OLD
    {
      get { return Model.Include_Options_OLD; }
      set { Model.Include_Options_OLD = value; }
    }
    public bool Options_OLD_IsEnabled
    {
      get { return Model.DoesExist_Options_OLD; }
      set { Model.DoesExist_Options_OLD = value; }
    }
    public bool Options_FeederId
    {
      get { return Model.Include_Options_FeederId; }
      set { Model.Include_Options_FeederId = value; }
    }
    public bool Options_FeederId_IsEnabled
    {
      get { return Model.DoesExist_Options_FeederId; }
      set { Model.DoesExist_Options_FeederId = value; }
    }
    public bool Options_Schedules
    {
      get { return Model.Include_Options_Schedules; }
      set { Model.Include_Options_Schedules = value; }
    }
    public bool Options_Schedules_IsEnabled
    {
      get { return Model.DoesExist_Options_Schedules; }
      set { Model.DoesExist_Options_Schedules = value; }
    }
    public bool Wires_Conduits_Amps
    {
      get { return Model.Include_Wires_Conduits_Amps; }
      set { Model.Include_Wires_Conduits_Amps = value; }
    }
    public bool Wires_Conduits_Amps_IsEnabled
    {
      get { return Model.DoesExist_Wires_Conduits_Amps; }
      set { Model.DoesExist_Wires_Conduits_Amps = value; }
    }
    public bool XFMR_OCP
    {
      get { return Model.Include_XFMR_OCP; }
      set { Model.Include_XFMR_OCP = value; }
    }
    public bool XFMR_OCP_IsEnabled
    {
      get { return Model.DoesExist_XFMR_OCP; }
      set { Model.DoesExist_XFMR_OCP = value; }
    }

    public ICommand ClearAll_Click { get; set; }
    private void ClearAll_Toggles(object obj)
    {
      UpdateAll_Toggles(false);
    }
    public ICommand CheckAll_Click { get; set; }
    private void CheckAll_Toggles(object obj)
    {
      UpdateAll_Toggles(true);
    }
    /// <summary>
    /// Only categories whose DoesExist flag is set are changed, so unavailable options keep their
    /// value. E.g. with only General and Lengths present, Check all sets just those two to true.
    /// </summary>
    private void UpdateAll_Toggles(bool toggle)
    {
      if (Model.DoesExist_Options_General) { Options_General = toggle; }
      if (Model.DoesExist_Options_WireCallouts) { Options_WireCallouts = toggle; }
      if (Model.DoesExist_Options_CircuitDescriptions) { Options_CircuitDescriptions = toggle; }
      if (Model.DoesExist_Options_Lengths) { Options_Lengths = toggle; }
      if (Model.DoesExist_Options_VoltageDrop) { Options_VoltageDrop = toggle; }
      if (Model.DoesExist_Options_SCG) { Options_SCG = toggle; }
      if (Model.DoesExist_Options_OLD) { Options_OLD = toggle; }
      if (Model.DoesExist_Options_FeederId) { Options_FeederId = toggle; }
      if (Model.DoesExist_Options_Schedules) { Options_Schedules = toggle; }
      if (Model.DoesExist_Wires_Conduits_Amps) { Wires_Conduits_Amps = toggle; }
      if (Model.DoesExist_XFMR_OCP) { XFMR_OCP = toggle; }
      RefreshCheckBoxes();
    }
    public ICommand BrowseFile_Location_Click { get; set; }
    /// <summary>
    /// The dialog opens at the folder of the current path. If GetDirectoryName throws on a
    /// malformed path, the exception is swallowed and the dialog keeps its default folder. The
    /// dialog is parented to the Revit window.
    /// </summary>
    private void BrowseFile_Location_Import()
    {
      OpenFileDialog fd = new OpenFileDialog();
      try
      {
        fd.InitialDirectory = Path.GetDirectoryName(Model.FilePath) + "\\";
      }
      catch (Exception)
      {
      }
      fd.Filter = "EBIM Customization|*.dmc";
      fd.RestoreDirectory = true;
      fd.FileName = Model.FilePath;
      DialogResult fdr = fd.ShowDialog(new RevitWindowHandle(Model.Uidoc.Application));
      if (fdr == System.Windows.Forms.DialogResult.OK)
      {
        // Assigning through the property rather than the model runs UpdateFromFile and refreshes
        // OK before the checkboxes are re-read.
        File_Location = fd.FileName;
        RaisePropertyChanged("File_Location");
        if (Model.IsImport)
        {
          RefreshCheckBoxes();
        }
      }
    }
    /// <summary>
    /// This works like the import browse but with a save dialog, so the chosen file need not exist
    /// yet.
    /// </summary>
    private void BrowseFile_Location_Export()
    {
      SaveFileDialog fd = new SaveFileDialog();
      try
      {
        fd.InitialDirectory = Path.GetDirectoryName(Model.FilePath) + "\\";
      }
      catch (Exception)
      {
      }
      fd.Filter = "EBIM Customization|*.dmc";
      fd.RestoreDirectory = true;
      fd.FileName = Model.FilePath;
      DialogResult fdr = fd.ShowDialog(new RevitWindowHandle(Model.Uidoc.Application));
      if (fdr == System.Windows.Forms.DialogResult.OK)
      {
        File_Location = fd.FileName;
        RaisePropertyChanged("File_Location");
        if (Model.IsImport)
        {
          RefreshCheckBoxes();
        }
      }
    }
    /// <summary>
    /// The command parameter is ignored; IsImport alone selects the dialog.
    /// </summary>
    public void BrowseFile_Location(object obj)
    {
      if (Model.IsImport)
      {
        BrowseFile_Location_Import();
      }
      else
      {
        BrowseFile_Location_Export();
      }
    }
    /// <summary>
    /// OK and Cancel report only through this value, which raises a change on every assignment.
    /// </summary>
    public bool? DialogResult
    {
      get { return _dialogResult; }
      set
      {
        _dialogResult = value;
        RaisePropertyChanged("DialogResult");
      }
    }

    /// <summary>
    /// The command is created on first read and cached, so every binding gets the same instance.
    /// </summary>
    public ICommand CmdOK
    {
      get { if (_cmdOK == null) { _cmdOK = new RelayCommand(p => BtnOK()); } return _cmdOK; }
    }

    /// <summary>
    /// No option is checked here; the result is true before SaveFileToProject runs, and the save's
    /// outcome does not change it.
    /// </summary>
    private void BtnOK()
    {
      DialogResult = true;
      Model.SaveFileToProject();
    }

    public ICommand CmdCancel
    {
      get { if (_cmdCancel == null) { _cmdCancel = new RelayCommand(p => BtnCancel()); } return _cmdCancel; }
    }

    private void BtnCancel()
    {
      DialogResult = false;
    }
  }
}
