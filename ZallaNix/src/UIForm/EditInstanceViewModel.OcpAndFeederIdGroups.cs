/*
 * Supplies the riser-type, OCP and feeder-ID pickers of the multi-device edit view model. Each
 * picker has a lazily built item list, a selected item and an enabled flag, and each pick is
 * written to every selected device through SaveField with a per-field save action. OCP choices
 * cascade from group to graphic to type: reading the group list builds the graphic list, and that
 * build also fills the group list and selection and, in its custom branch, the type list. Choosing
 * a new group or graphic clears the caches below it so their getters rebuild on the next read. A
 * value shared by all selected devices is shown as it is, disagreement is shown as
 * EditMultiUtil.Varies, and family-level defaults are wrapped by DMFamily.FamilyDefault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using ZallaNix;

namespace ZallaNix.UIForm
{
  public partial class EditInstanceViewModel : ViewModelBase
  {
    /// <summary>
    /// Builds the riser-type list in order of precedence: mixed one-line-diagram membership gives
    /// only Varies; all on a diagram gives the already-inserted value; a Varies graphic gives
    /// Varies; otherwise it gives the types of the chosen graphic's family, with Varies prepended
    /// when devices disagree on sRiserType0.
    /// </summary>
    private List<string> GetRiserTypeItemSource()
    {
      // Ensures the riser graphics list has been built before riserGraphicsSelectedItem is read
      // further down.
      if (this.riserGraphicsItemSource == null)
      {
        this.riserGraphicsItemSource = this.GetRiserGraphicsItemSource();
        this.RaisePropertyChanged(nameof(RiserGraphicsItemSource));
      }

      // Some but not all selected devices are on a one-line diagram, so no single type can be
      // offered.
      if (this.AnyOnOneLineDiagram && !this.AllOnOneLineDiagram)
      {
        this.SetRiserTypeState(new List<string>() { EditMultiUtil.Varies });
        return new List<string>() { EditMultiUtil.Varies };
      }

      if (this.AllOnOneLineDiagram)
      {
        // If any device reports a different already-inserted value from the first, the shared text
        // becomes Varies followed by " (Already inserted)".
        string alreadyInsertedString = this.GetRiserTypeAlreadyInserted(this.FirstSelectedPanelListItem);
        if (
          !this.SelectedDevices.All<PanelListItem>(x =>
            this.GetRiserTypeAlreadyInserted(x) == alreadyInsertedString))
        {
          alreadyInsertedString = EditMultiUtil.Varies + " (Already inserted)";
        }

        this.SetRiserTypeState(new List<string>() { alreadyInsertedString });
        return new List<string>() { alreadyInsertedString };
      }

      string familyDefault = this.GetRiserTypeDefault(this.FirstSelectedPanelListItem);
      if (!this.SelectedDevices.All<PanelListItem>(x =>
        this.GetRiserTypeDefault(x) == familyDefault))
      {
        familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
      }

      if (this.riserGraphicsSelectedItem == EditMultiUtil.Varies)
      {
        this.SetRiserTypeState(new List<string>() { EditMultiUtil.Varies });
        return new List<string>() { EditMultiUtil.Varies };
      }

      // The selected entry is a display name; when GetOneLineFromName resolves it within the
      // selected riser group, its File is passed to TypeList, otherwise the name itself is.
      string str = this.riserGraphicsSelectedItem;
      OneLineDiagram.EquipmentGraphics.OneLine oneLineFromName = this.GetOneLineFromName(this.riserGroupSelectedItem, str);
      if (oneLineFromName != null)
      {
        str = oneLineFromName.File;
      }

      List<string> generalList = OneLineDiagram.FeederGraphics.TypeList(str, this.Doc).ToList<string>();
      string stringValue = this.FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(
        OneLineDiagram.OneLineFieldName.sRiserType0);
      // Devices disagree on the stored riser type, so Varies is put first and SetRiserTypeState
      // marks it as the selection.
      if (!this.SelectedDevices.All<PanelListItem>(x =>
        x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sRiserType0) == stringValue))
      {
        generalList.Insert(0, EditMultiUtil.Varies);
        this.SetRiserTypeState(generalList, EditMultiUtil.Varies, true);
        return generalList;
      }

      // All devices agree: the backing fields are set directly, bypassing
      // SetRiserTypeSelectedItem, so no SaveField runs while the list is being built.
      this.riserTypeItemSource = generalList;
      this.riserTypeSelectedItem = stringValue;
      this.RaisePropertyChanged(nameof(RiserTypeSelectedItem));
      this.RiserTypeIsEnabled = true;
      return generalList;
    }

    public string RiserTypeSelectedItem
    {
      get => this.riserTypeSelectedItem;
      set => this.SetRiserTypeSelectedItem(value);
    }

    /// <summary>
    /// Null or empty values return early and are never saved to the devices or redrawn.
    /// </summary>
    private void SetRiserTypeSelectedItem(string value)
    {
      if (string.IsNullOrEmpty(value))
        return;
      this.riserTypeSelectedItem = value;
      this.SaveField(new Action<PanelListItem, string>(this.RiserTypeSave), value);
      this.RaisePropertyChanged(nameof(RiserTypeSelectedItem));
      this.UpdateOneLine();
    }

    /// <summary>
    /// Registers the device's current sRiserType0 together with RiserTypeSave, so the initial state
    /// can be restored through the same save action.
    /// </summary>
    private void RiserTypeInitValue(PanelListItem pli)
    {
      this.InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(this.RiserTypeSave),
        pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OneLineFieldName.sRiserType0));
    }

    /// <summary>
    /// The Info reference is taken before the string is written, and then that Info is saved inside
    /// the running transaction.
    /// </summary>
    private void RiserTypeSave(PanelListItem pli, string value)
    {
      DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
      pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OneLineFieldName.sRiserType0, value);
      info.SaveDuringTransaction();
    }

    /// <summary>
    /// Built once from the model's OCP group names and lookups and cached in _ocpGroupSet for later
    /// reads.
    /// </summary>
    private FeederGroupSet OcpGroupSet
    {
      get
      {
        if (this._ocpGroupSet == null)
          this._ocpGroupSet = new FeederGroupSet
          {
            GroupNames = this.model.OcpGroupNameList,
            GroupNameForFamily = this.model.OcpGroupNameForFamily,
            GraphicsInGroup = this.model.OcpGraphicsInGroup,
          };
        return this._ocpGroupSet;
      }
    }

    private FeederGroupSet FeederIdGroupSet
    {
      get
      {
        if (this._feederIdGroupSet == null)
          this._feederIdGroupSet = new FeederGroupSet
          {
            GroupNames = this.model.FeederIdGroupNameList,
            GroupNameForFamily = this.model.FeederIdGroupNameForFamily,
            GraphicsInGroup = this.model.FeederIdGraphicsInGroup,
          };
        return this._feederIdGroupSet;
      }
    }

    /// <summary>
    /// Order is Varies (only when varies), the default entry, the None name, the group names, then
    /// the orphan group if not already listed; for example default "X", groups A and B and orphan
    /// "Custom Graphic" give X, None, A, B, Custom Graphic.
    /// </summary>
    private List<string> BuildFeederGroupItemSource(
      FeederGroupSet set, string defaultEntry, bool varies, string orphanGroup)
    {
      List<string> lstreturn = new List<string>();
      if (varies)
        lstreturn.Add(EditMultiUtil.Varies);
      lstreturn.Add(defaultEntry);
      lstreturn.Add(OneLineDiagram.FeederGraphics.NoneName);
      lstreturn.AddRange(set.GroupNames);
      if (orphanGroup != null && !lstreturn.Contains(orphanGroup))
        lstreturn.Add(orphanGroup);
      return lstreturn;
    }

    /// <summary>
    /// Precedence is varies, then a non-custom choice shown as the default entry, then the None
    /// file shown as the None name, then the family's group, falling back to sCustomFeederGroup
    /// when the family has no group.
    /// </summary>
    private string GetFeederGroupSelectedItem(
      FeederGroupSet set, bool isCustom, string sFamily, string defaultEntry, bool varies)
    {
      if (varies) return EditMultiUtil.Varies;
      if (!isCustom) return defaultEntry;
      if (sFamily == OneLineDiagram.FeederGraphics.NoneFile) return OneLineDiagram.FeederGraphics.NoneName;
      return set.GroupNameForFamily(sFamily) ?? EditInstanceViewModel.sCustomFeederGroup;
    }

    /// <summary>
    /// A fixed group is any entry outside the set's group names, such as the default entry, the
    /// None name or Varies; sCustomFeederGroup is treated as not fixed even though it is not a
    /// group name.
    /// </summary>
    private bool IsFixedFeederGroup(FeederGroupSet set, string groupName)
    {
      if (groupName == EditInstanceViewModel.sCustomFeederGroup) return false;
      return !set.GroupNames.Contains(groupName);
    }

    public bool OcpGroupIsVisible => true;

    private bool ocpGroupIsEnabled { get; set; }

    public bool OcpGroupIsEnabled
    {
      get => this.ocpGroupIsEnabled;
      set
      {
        this.ocpGroupIsEnabled = value;
        this.RaisePropertyChanged("OcpGroupIsEnabled");
      }
    }

    private List<string> ocpGroupItemSource { get; set; }

    public List<string> OcpGroupItemSource
    {
      get
      {
        // The group list has no builder of its own; GetOcpGraphicsItemSource fills
        // ocpGroupItemSource as a side effect, so reading the graphics list here produces it.
        if (this.ocpGroupItemSource == null)
        {
          List<string> dummy = this.OcpGraphicsItemSource; // triggers graphic load + group/graphic state
          this.RaisePropertyChanged("OcpGraphicsItemSource");
        }

        return this.ocpGroupItemSource;
      }
    }

    public string OcpGroupSelectedItem
    {
      get => this.ocpGroupSelectedItem;
      set => this.SetOcpGroupSelectedItem(value);
    }

    /// <summary>
    /// Ignores empty values and repeats of the current group, so rebinding the same item does not
    /// save or redraw.
    /// </summary>
    private void SetOcpGroupSelectedItem(string value)
    {
      if (string.IsNullOrEmpty(value)) return;
      if (this.ocpGroupSelectedItem == value) return;
      this.ocpGroupSelectedItem = value;
      this.RaisePropertyChanged("OcpGroupSelectedItem");
      if (!this.IsVaries(value))
      {
        // A fixed entry is saved as the graphic value itself; OcpGraphicsSave stores it as
        // iDefault when DMFamily.IsFamilyDefault holds, otherwise it maps it through
        // ocpFamilyLabelToFamily.
        if (this.IsFixedFeederGroup(this.OcpGroupSet, value))
        {
          this.SaveField(new Action<PanelListItem, string>(this.OcpGraphicsSave), value);
        }
        else
        {
          // A real group gets its first graphic saved to every device, plus a type; an empty group
          // saves nothing.
          OneLineDiagram.FeederGraphics.OneLine visibleDefault = this.model.OcpGraphicsInGroup(value).FirstOrDefault<OneLineDiagram.FeederGraphics.OneLine>();
          if (visibleDefault != null)
          {
            this.SaveField(new Action<PanelListItem, string>(this.OcpGraphicsSave), visibleDefault.Name);
            // The family's default type is preferred; if there is none, the first type in its list
            // is used, and an empty string is saved when the list is empty too.
            string sType = OneLineDiagram.GetDefaultTypeFromFamily(visibleDefault.File, this.Doc);
            if (string.IsNullOrEmpty(sType))
              sType = OneLineDiagram.FeederGraphics.TypeList(visibleDefault.File, this.Doc).FirstOrDefault<string>();
            this.SaveField(new Action<PanelListItem, string>(this.OcpTypeSave), sType ?? "");
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(this.Doc, visibleDefault.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
          }
        }
      }
      // Clearing both caches makes the graphics and type getters rebuild from the new group on
      // their next read, which the raised notifications prompt.
      this.ocpGraphicsItemSource = null;
      this.ocpTypeItemSource = null;
      this.RaisePropertyChanged("OcpGraphicsItemSource");
      this.RaisePropertyChanged("OcpGraphicsSelectedItem");
      this.RaisePropertyChanged("OcpTypeItemSource");
      this.RaisePropertyChanged("OcpTypeSelectedItem");
      this.UpdateOneLine();
    }

    private string sUseUpstreamOCP => "Use upstream distribution equipment graphic";

    /// <summary>
    /// Reads the family-type-level setting rather than the instance: a custom family listed in
    /// OCPGraphicListWithNone yields that graphic's name wrapped as a family default, anything else
    /// yields the wrapped upstream text.
    /// </summary>
    private string GetOcpGraphicsDefault(PanelListItem pli)
    {
      string familyDefault = DMFamily.FamilyDefault("Use upstream distribution equipment graphic");
      // The family type's index is looked up by the type name of the instance's symbol; iFamily
      // and sFamily are then read at that index.
      int ixFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(((Element) pli.fi.Symbol).Name));
      int iFamily = pli.InfoFamilyClassObject.Info.GetInt(ixFamilyType, OneLineDiagram.OCPFieldName.iFamily);
      string sFamily = pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.OCPFieldName.sFamily);
      if (iFamily == OneLineDiagram.OCPFieldValue.iCustom &&
          OneLineDiagram.FeederGraphics.OCPGraphicListWithNone.Any<OneLineDiagram.FeederGraphics.OneLine>(x => x.File == sFamily))
        familyDefault = DMFamily.FamilyDefault(OneLineDiagram.FeederGraphics.OCPGraphicListWithNone
          .First<OneLineDiagram.FeederGraphics.OneLine>(x => x.File == sFamily).Name);
      return familyDefault;
    }

    private bool ocpGraphicsIsEnabled { get; set; }

    public bool OcpGraphicsIsEnabled
    {
      get => this.ocpGraphicsIsEnabled;
      set
      {
        this.ocpGraphicsIsEnabled = value;
        this.RaisePropertyChanged("OcpGraphicsIsEnabled");
      }
    }

    private List<string> ocpGraphicsItemSource { get; set; }

    public List<string> OcpGraphicsItemSource
    {
      get
      {
        if (this.ocpGraphicsItemSource == null)
        {
          // The build also sets the group list, group selection and, for custom graphics, the type
          // list.
          this.ocpGraphicsItemSource = this.GetOcpGraphicsItemSource();
        }

        return this.ocpGraphicsItemSource;
      }
    }

    /// <summary>
    /// Runs inside the SaveSuspension from SuspendFieldSave, disposed on return; it sets the group
    /// list and selection first, then fills the graphic and type state in one of two branches.
    /// </summary>
    private List<string> GetOcpGraphicsItemSource()
    {
      using (SaveSuspension saveSuspension = this.SuspendFieldSave())
      {
        // An empty list is stored before any notification is raised, so a reentrant read of
        // OcpGraphicsItemSource, or the null check in GetOcpTypeItemSource, sees a built list
        // instead of starting another build.
        this.ocpGraphicsItemSource = new List<string>();
        string familyDefault = this.GetOcpGraphicsDefault(this.FirstSelectedPanelListItem);
        // Devices whose family-type defaults differ are shown a wrapped Varies default instead.
        if (!this.SelectedDevices.All<PanelListItem>(x => this.GetOcpGraphicsDefault(x) == familyDefault))
          familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
        int iFamily = this.FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OCPFieldName.iFamily);
        // The instance's own family choice is read from the first device only; varies
        // becomes true when the devices disagree on iFamily, or when all are custom but name
        // different families.
        string stringValue = this.FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sFamily);
        bool isCustom = iFamily == OneLineDiagram.OCPFieldValue.iCustom;
        // Example: two devices both custom, naming families A and B, agree on iFamily but not on
        // sFamily, so varies is true.
        bool varies = !this.SelectedDevices.All<PanelListItem>(x => x.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OCPFieldName.iFamily) == iFamily) || isCustom && !this.SelectedDevices.All<PanelListItem>(x => x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sFamily) == stringValue);
        string overrideGroup = null;
        // A single custom family that is not None and belongs to no model group gets a "Custom
        // Graphic" entry added to the group list so it can be shown.
        if (!varies && isCustom && stringValue != OneLineDiagram.FeederGraphics.NoneFile && this.model.OcpGroupNameForFamily(stringValue) == null)
          overrideGroup = "Custom Graphic";
        this.ocpGroupItemSource = this.BuildFeederGroupItemSource(this.OcpGroupSet, familyDefault, varies, overrideGroup);
        this.RaisePropertyChanged("OcpGroupItemSource");
        this.ocpGroupSelectedItem = this.GetFeederGroupSelectedItem(this.OcpGroupSet, isCustom, stringValue, familyDefault, varies);
        this.RaisePropertyChanged("OcpGroupSelectedItem");
        this.OcpGroupIsEnabled = true;
        List<string> oneLineDiagramEntries;
        // Custom families in a non-fixed group get a choosable graphic list; every other case
        // shows the group entry alone.
        if (isCustom && !this.IsFixedFeederGroup(this.OcpGroupSet, this.ocpGroupSelectedItem))
        {
          // The family is registered with the model first, so ocpFamilyToLabel has a label for it.
          if (!this.model.ocpFamilyToLabel.ContainsKey(stringValue))
            this.model.AddToOcpGraphics(stringValue);
          string graphicLabel = this.model.ocpFamilyToLabel[stringValue];
          // For the "Custom Graphic" group the only graphic is the family's own label; otherwise
          // the names of the graphics in the selected group are listed.
          List<string> list = (this.ocpGroupSelectedItem == "Custom Graphic" ? new List<string>()
          {
            graphicLabel
          } : this.model.OcpGraphicsInGroup(this.ocpGroupSelectedItem).Select<OneLineDiagram.FeederGraphics.OneLine, string>(x => x.Name).ToList<string>());
          // If the stored graphic is not in the group, the group's first graphic is shown, or an
          // empty string when the group is empty.
          if (!list.Contains(graphicLabel))
            graphicLabel = list.FirstOrDefault<string>() ?? "";
          this.OcpGraphicsIsEnabled = true;
          this.ocpGraphicsSelectedItem = graphicLabel;
          this.RaisePropertyChanged("OcpGraphicsSelectedItem");
          // The type list is rebuilt here because the new graphic selection decides which family's
          // types apply.
          this.ocpTypeItemSource = this.GetOcpTypeItemSource();
          this.RaisePropertyChanged("OcpTypeItemSource");
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          oneLineDiagramEntries = list;
        }
        else
        {
          // Varies, default and None selections show the same single entry in the graphic and type
          // pickers, both disabled.
          List<string> oneLineDiagramEntries2 = new List<string>() { this.ocpGroupSelectedItem };
          this.ocpGraphicsSelectedItem = this.ocpGroupSelectedItem;
          this.RaisePropertyChanged("OcpGraphicsSelectedItem");
          this.OcpGraphicsIsEnabled = false;
          this.ocpTypeItemSource = new List<string>() { this.ocpGroupSelectedItem };
          this.RaisePropertyChanged("OcpTypeItemSource");
          this.ocpTypeSelectedItem = this.ocpGroupSelectedItem;
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          this.OcpTypeIsEnabled = false;
          oneLineDiagramEntries = oneLineDiagramEntries2;
        }
        return oneLineDiagramEntries;
      }
    }

    /// <summary>
    /// When true, GetOcpTypeItemSource skips the cross-device type check and takes the first
    /// device's type.
    /// </summary>
    private bool ocpTypeLoadedFromInfo { get; set; }

    public string OcpGraphicsSelectedItem
    {
      get => this.ocpGraphicsSelectedItem;
      set => this.SetOcpGraphicsSelectedItem(value);
    }

    /// <summary>
    /// Unlike the group setter, this has no empty or unchanged guard, so every assignment is saved
    /// to all devices at once.
    /// </summary>
    private void SetOcpGraphicsSelectedItem(string value)
    {
      this.ocpGraphicsSelectedItem = value;
      this.SaveField(new Action<PanelListItem, string>(this.OcpGraphicsSave), value);
      this.RaisePropertyChanged("OcpGraphicsSelectedItem");
      // Varies and wrapped defaults have no types of their own, so the type picker just repeats
      // the value and is disabled.
      if (this.IsVaries(value) || this.IsDefault(value))
      {
        this.ocpTypeItemSource = new List<string>()
        {
          value
        };
        this.RaisePropertyChanged("OcpTypeItemSource");
        this.ocpTypeSelectedItem = value;
        this.RaisePropertyChanged("OcpTypeSelectedItem");
        this.OcpTypeIsEnabled = false;
        this.UpdateOneLine();
      }
      else
      {
        // The type list is cleared and rebuilt for the new graphic, and its first real type is
        // saved, or an empty string when the list has none.
        this.ocpTypeItemSource = null;
        this.RaisePropertyChanged("OcpTypeItemSource");
        List<string> ocpTypes = this.OcpTypeItemSource;
        this.OcpTypeSelectedItem = ocpTypes == null ? "" : (ocpTypes.FirstOrDefault<string>(x => !this.IsVaries(x)) ?? "");
        this.UpdateOneLine();
        // The label is registered first if the model lacks it, so the lookup on the next line
        // finds the family to check.
        if (!this.model.ocpFamilyLabelToFamily.ContainsKey(value))
          this.model.AddToOcpGraphics(value);
        OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(this.Doc, this.model.ocpFamilyLabelToFamily[value], OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
      }
    }

    /// <summary>
    /// The initial value is a wrapped "Does not matter" unless the device is custom, in which case
    /// its family's label is used, registered first if needed.
    /// </summary>
    private void OcpGraphicsInitValue(PanelListItem pli)
    {
      string familyDefault = DMFamily.FamilyDefault("Does not matter");
      int iFamily = pli.InfoFamilyInstanceClassObject.GetInt(OneLineDiagram.OCPFieldName.iFamily);
      if (iFamily == OneLineDiagram.OCPFieldValue.iCustom)
      {
        string key = pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sFamily);
        if (!this.model.ocpFamilyToLabel.ContainsKey(key))
          this.model.AddToOcpGraphics(key);
        familyDefault = this.model.ocpFamilyToLabel[key];
      }
      this.InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(this.OcpGraphicsSave), familyDefault);
    }

    /// <summary>
    /// Wrapped defaults store iDefault with an empty sFamily; any other label stores iCustom with
    /// the family mapped from the label, registering it if the model lacks it.
    /// </summary>
    private void OcpGraphicsSave(PanelListItem pli, string value)
    {
      DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
      int num = OneLineDiagram.OCPFieldValue.iCustom;
      string str = "";
      if (DMFamily.IsFamilyDefault(value))
      {
        num = OneLineDiagram.OCPFieldValue.iDefault;
      }
      else
      {
        if (!this.model.ocpFamilyLabelToFamily.ContainsKey(value))
          this.model.AddToOcpGraphics(value);
        str = this.model.ocpFamilyLabelToFamily[value];
      }
      pli.InfoFamilyInstanceClassObject.SetInt(OneLineDiagram.OCPFieldName.iFamily, num);
      pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OCPFieldName.sFamily, str);
      info.SaveDuringTransaction();
    }

    /// <summary>
    /// Works like GetOcpGraphicsDefault but wraps the family type's stored sType instead of the
    /// graphic name.
    /// </summary>
    private string GetOcpTypeDefault(PanelListItem pli)
    {
      string familyDefault = DMFamily.FamilyDefault("Use upstream distribution equipment graphic");
      int ixFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(((Element) pli.fi.Symbol).Name));
      int iFamily = pli.InfoFamilyClassObject.Info.GetInt(ixFamilyType, OneLineDiagram.OCPFieldName.iFamily);
      string sFamily = pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.OCPFieldName.sFamily);
      if (iFamily == OneLineDiagram.OCPFieldValue.iCustom && OneLineDiagram.FeederGraphics.OCPGraphicListWithNone.Any<OneLineDiagram.FeederGraphics.OneLine>(x => x.File == sFamily))
        familyDefault = DMFamily.FamilyDefault(pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.OCPFieldName.sType));
      return familyDefault;
    }

    private bool ocpTypeIsEnabled { get; set; }

    public bool OcpTypeIsEnabled
    {
      get => this.ocpTypeIsEnabled;
      set
      {
        this.ocpTypeIsEnabled = value;
        this.RaisePropertyChanged(nameof (OcpTypeIsEnabled));
      }
    }

    private List<string> ocpTypeItemSource { get; set; }

    public List<string> OcpTypeItemSource
    {
      get
      {
        if (this.ocpTypeItemSource == null)
        {
          this.ocpTypeItemSource = this.GetOcpTypeItemSource();
        }

        return this.ocpTypeItemSource;
      }
    }

    /// <summary>
    /// Chooses the type list from the current graphic selection: Varies, a wrapped default and
    /// "None" each give a one-entry disabled list; any other graphic gives its family's types.
    /// </summary>
    private List<string> GetOcpTypeItemSource()
    {
      // If the graphics list has not been built yet, the change is raised so its binding reads it
      // and the graphic selection gets set.
      if (this.ocpGraphicsItemSource == null)
        this.RaisePropertyChanged("OcpGraphicsItemSource");
      using (SaveSuspension saveSuspension = this.SuspendFieldSave())
      {
        string familyDefault = this.GetOcpTypeDefault(this.FirstSelectedPanelListItem);
        if (!this.SelectedDevices.All<PanelListItem>(x => this.GetOcpTypeDefault(x) == familyDefault))
          familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
        if (this.ocpGraphicsSelectedItem == EditMultiUtil.Varies)
        {
          this.ocpTypeSelectedItem = EditMultiUtil.Varies;
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          this.OcpTypeIsEnabled = false;
          return new List<string>()
          {
            EditMultiUtil.Varies
          };
        }
        if (DMFamily.IsFamilyDefault(this.ocpGraphicsSelectedItem))
        {
          this.ocpTypeSelectedItem = familyDefault;
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          this.OcpTypeIsEnabled = false;
          return new List<string>()
          {
            familyDefault
          };
        }
        // The literal "None" is matched here, not OneLineDiagram.FeederGraphics.NoneName.
        if (this.ocpGraphicsSelectedItem == "None")
        {
          this.ocpTypeSelectedItem = this.ocpGraphicsSelectedItem;
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          this.OcpTypeIsEnabled = false;
          return new List<string>()
          {
            this.ocpGraphicsSelectedItem
          };
        }
        this.OcpTypeIsEnabled = true;
        // The selected graphic label is mapped to its family file, whose types are listed and
        // sorted with DMUtil.NaturalComparer, disposed right after.
        string family = this.model.ocpFamilyLabelToFamily[this.ocpGraphicsSelectedItem];
        List<string> generalList = OneLineDiagram.FeederGraphics.TypeList(family, this.Doc).ToList<string>();
        using (DMUtil.NaturalComparer naturalComparer = new DMUtil.NaturalComparer())
          generalList.Sort(naturalComparer);
        string stringValue = this.FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sType);
        // Devices with different stored types give Varies first in the list and as the selection.
        if (!this.ocpTypeLoadedFromInfo && !this.SelectedDevices.All<PanelListItem>(x => x.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sType) == stringValue))
        {
          this.ocpTypeSelectedItem = EditMultiUtil.Varies;
          this.RaisePropertyChanged("OcpTypeSelectedItem");
          generalList.Insert(0, EditMultiUtil.Varies);
          return generalList;
        }
        this.ocpTypeSelectedItem = stringValue;
        this.RaisePropertyChanged("OcpTypeSelectedItem");
        return generalList;
      }
    }

    public string OcpTypeSelectedItem
    {
      get => this.ocpTypeSelectedItem;
      set => this.SetOcpTypeSelectedItem(value);
    }

    /// <summary>
    /// Every assignment is saved to all devices and redrawn, including the first type picked by
    /// SetOcpGraphicsSelectedItem.
    /// </summary>
    private void SetOcpTypeSelectedItem(string value)
    {
      this.ocpTypeSelectedItem = value;
      this.SaveField(new Action<PanelListItem, string>(this.OcpTypeSave), value);
      this.RaisePropertyChanged(nameof (OcpTypeSelectedItem));
      this.UpdateOneLine();
    }

    /// <summary>
    /// Registers the device's current sType with OcpTypeSave as its initial state.
    /// </summary>
    private void OcpTypeInitValue(PanelListItem pli)
    {
      this.InitPanelState_Add(pli.fi, new Action<PanelListItem, string>(this.OcpTypeSave), pli.InfoFamilyInstanceClassObject.GetString(OneLineDiagram.OCPFieldName.sType));
    }

    /// <summary>
    /// Only sType is written; the graphic fields are left to OcpGraphicsSave.
    /// </summary>
    private void OcpTypeSave(PanelListItem pli, string value)
    {
      DMElementInfo info = pli.InfoFamilyInstanceClassObject.Info;
      pli.InfoFamilyInstanceClassObject.SetString(OneLineDiagram.OCPFieldName.sType, value);
      info.SaveDuringTransaction();
    }

    public bool FeederIdGroupIsVisible => true;

    private bool feederIdGroupIsEnabled { get; set; }

    public bool FeederIdGroupIsEnabled
    {
      get => this.feederIdGroupIsEnabled;
      set
      {
        this.feederIdGroupIsEnabled = value;
        this.RaisePropertyChanged("FeederIdGroupIsEnabled");
      }
    }

    private List<string> feederIdGroupItemSource { get; set; }

    public List<string> FeederIdGroupItemSource
    {
      get
      {
        // As with the OCP group list, the feeder-ID group list is filled as a side effect of
        // building the feeder-ID graphics list.
        if (this.feederIdGroupItemSource == null)
        {
          List<string> dummy = this.FeederIdGraphicsItemSource; // triggers graphic load + group/graphic state
          this.RaisePropertyChanged("FeederIdGraphicsItemSource");
        }

        return this.feederIdGroupItemSource;
      }
    }

    public string FeederIdGroupSelectedItem
    {
      get => this.feederIdGroupSelectedItem;
      set => this.SetFeederIdGroupSelectedItem(value);
    }

    /// <summary>
    /// Mirrors SetOcpGroupSelectedItem using the feeder-ID group set, save actions and caches.
    /// </summary>
    private void SetFeederIdGroupSelectedItem(string value)
    {
      if (string.IsNullOrEmpty(value)) return;
      if (this.feederIdGroupSelectedItem == value) return;
      this.feederIdGroupSelectedItem = value;
      this.RaisePropertyChanged("FeederIdGroupSelectedItem");
      if (!this.IsVaries(value))
      {
        if (this.IsFixedFeederGroup(this.FeederIdGroupSet, value))
        {
          this.SaveField(new Action<PanelListItem, string>(this.FeederIdGraphicsSave), value);
        }
        else
        {
          // A real group saves its first graphic and that family's default or first type; an empty
          // group saves nothing.
          OneLineDiagram.FeederGraphics.OneLine visibleDefault = this.model.FeederIdGraphicsInGroup(value).FirstOrDefault<OneLineDiagram.FeederGraphics.OneLine>();
          if (visibleDefault != null)
          {
            this.SaveField(new Action<PanelListItem, string>(this.FeederIdGraphicsSave), visibleDefault.Name);
            string sType = OneLineDiagram.GetDefaultTypeFromFamily(visibleDefault.File, this.Doc);
            if (string.IsNullOrEmpty(sType))
              sType = OneLineDiagram.FeederGraphics.TypeList(visibleDefault.File, this.Doc).FirstOrDefault<string>();
            this.SaveField(new Action<PanelListItem, string>(this.FeederIdTypeSave), sType ?? "");
            OneLineDiagram.CheckFamilyExistsClass.CheckFamilyExists(this.Doc, visibleDefault.File, OneLineDiagram.CheckFamilyExistsClass.CallFromEnum.GENERAL);
          }
        }
      }
      // Both feeder-ID caches are cleared so the graphic and type getters rebuild for the new
      // group.
      this.feederIdGraphicsItemSource = null;
      this.feederIdTypeItemSource = null;
      this.RaisePropertyChanged("FeederIdGraphicsItemSource");
      this.RaisePropertyChanged("FeederIdGraphicsSelectedItem");
      this.RaisePropertyChanged("FeederIdTypeItemSource");
      this.RaisePropertyChanged("FeederIdTypeSelectedItem");
      this.UpdateOneLine();
    }

    private string sUseDefaultFeederGroup => "Feeder group default";

    /// <summary>
    /// Returns the wrapped "Feeder group default" unless the family type is custom and its sFamily
    /// is a file in FeederIdGraphicListWithNone, in which case that graphic's wrapped name is
    /// returned.
    /// </summary>
    private string GetFeederIdGraphicsDefault(PanelListItem pli)
    {
      string familyDefault = DMFamily.FamilyDefault("Feeder group default");
      int ixFamilyType = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(((Element) pli.fi.Symbol).Name));
      int iFamily = pli.InfoFamilyClassObject.Info.GetInt(ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily);
      // sFamily is read again from the family Info for each graphic checked by these lambdas.
      if (iFamily == OneLineDiagram.FeederIdFieldValue.iCustom && OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone.Any<OneLineDiagram.FeederGraphics.OneLine>(x => x.File == pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily)))
        familyDefault = DMFamily.FamilyDefault(OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone.First<OneLineDiagram.FeederGraphics.OneLine>(x => x.File == pli.InfoFamilyClassObject.Info.GetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily)).Name);
      return familyDefault;
    }

    private bool feederIdGraphicsIsEnabled { get; set; }
  }
}
