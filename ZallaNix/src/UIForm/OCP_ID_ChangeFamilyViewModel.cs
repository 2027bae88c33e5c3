/*
 * View model for the OCP and ID graphic dialog. Init loads the feeder graphics and layers the
 * starting choices: first-in-list defaults, then the document's stored defaults, then this
 * document's saved per-document selection, each later layer overriding the earlier ones. The
 * Active* getters pick a fallback whenever the model's value is missing or not in the current
 * list, and the graphic getters write that fallback back into the model. Group setters clear the
 * model graphic and re-raise every dependent property so the combo boxes cascade. SaveAndClose
 * writes the current choices back to per-document data and invokes the window's close callback.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static ZallaNix.OneLineDiagram.FeederGraphics;
using Group = ZallaNix.OneLineDiagram.FeederGraphics.Group;
using System.Windows.Input;
using System.CodeDom;
using System.Windows;
using Autodesk.Revit.Exceptions;

namespace ZallaNix.UIForm
{
    public class OCP_ID_ChangeFamilyViewModel : ViewModelBase
    {
        public OCP_ID_ChangeFamilyModel Model { get; set; }

        Document doc { get; set; }

        public Action CloseAction { get; set; }

        public System.Windows.Input.ICommand OkayButton { get; set; }

        Group OCPGroup;
        Group FeederIdGroup;

        public OCP_ID_ChangeFamilyViewModel()
        {
            // The OK command can run only after Init, since SaveAndClose reads doc and the model.
            OkayButton = new RelayCommand(SaveAndClose);
        }

        /// <summary>
        /// Returns false, leaving the groups unset, when the feeder graphics cannot be loaded for
        /// the document.
        /// </summary>
        public bool Init(OCP_ID_ChangeFamilyModel m, Document _doc)
        {
            Model = m;
            doc = _doc;
            if (!OneLineDiagram.FeederGraphics.Load(doc)) return false;

            // The first group of each kind is the baseline; the stored defaults below override it
            // when they match a known graphic.
            FeederIdGroup = FeederIdGroupList.FirstOrDefault();
            OCPGroup = OCPGroupList.FirstOrDefault();

            // Reading ActiveOCPGraphic here also stores the first graphic of the group in the
            // model, because the getter writes its fallback back.
            if (ActiveOCPGraphic != null)
            {
                OneLineDiagram.LoadFamilySymbolList(ActiveOCPGraphic.File, doc);
            }

            if (ActiveFeederIdGraphic != null)
            {
                OneLineDiagram.LoadFamilySymbolList(ActiveFeederIdGraphic.File, doc);
            }



            DMElementInfo docDeviceinfo = ElementInfo.GetDocumentInfo(doc);

            string sOCPFamily = docDeviceinfo.GetString("OLD_opc_default");
            string sOCPType = docDeviceinfo.GetString("OLD_opcType_default");
            // The stored family is applied only when some OCP graphic has that File; otherwise the
            // first-in-list defaults stay.
            if (OCPGraphicList.Any(x => x.File == sOCPFamily))
            {
                OneLineDiagram.FeederGraphics.OneLine oCP = OCPGraphicList.First(x => x.File == sOCPFamily);
                // The group must be set before the graphic, because changing the group clears the
                // model's graphic.
                ActiveOCPGroup = OCPGroupList.First(x => x.Id == oCP.GroupId);
                // The graphic is re-fetched from the active group's list so that the object stored
                // is the one the getter checks with Contains.
                ActiveOCPGraphic = OCPGraphics.First(x => x.File == oCP.File);
                ActiveOCPType = sOCPType;
            }

            
            
            // Feeder ID defaults are applied only when the document flag FeederId_IncludeId is
            // set; their type comes from the family's default rather than from a stored setting.
            if (docDeviceinfo.GetBool("FeederId_IncludeId")) 
            {
                FeederTagGroupModel model = new FeederTagGroupModel();
                model.SetDefaultFamily(doc);
                if (FeederIdGraphicList.Any(x => x.File == model.FeederIdGraphic))
                {
                    OneLineDiagram.FeederGraphics.OneLine oFeederId = FeederIdGraphicList.First(x => x.File == model.FeederIdGraphic);
                    ActiveFeederIdGroup = FeederIdGroupList.First(x => x.Id == oFeederId.GroupId);
                    ActiveFeederIdGraphic = FeederIdGraphics.First(x => x.File == oFeederId.File);
                    ActiveFeederIdType = OneLineDiagram.GetDefaultTypeFromFamily(ActiveFeederIdGraphic.File, doc);
                }
            }

            PerDocumentData PDD = PerDocumentData.GetData(doc);

            // Saved per-document choices are applied last and so take precedence; each group, and
            // its graphic and type, is applied only if it is still present in the loaded lists.
            if(PDD.OCP_FeederIdFamilyType.DoesSavedDataExists)
            {
                if(OCPGroupList.Any(x => x.Id == PDD.OCP_FeederIdFamilyType.iOCPGroupId))
                {
                    ActiveOCPGroup = OCPGroupList.First(x => x.Id == PDD.OCP_FeederIdFamilyType.iOCPGroupId);
                    if (OCPGraphics.Any(x => x.File == PDD.OCP_FeederIdFamilyType.sOCPGraphic))
                    {
                        ActiveOCPGraphic = OCPGraphics.First(x => x.File == PDD.OCP_FeederIdFamilyType.sOCPGraphic);
                        ActiveOCPType = PDD.OCP_FeederIdFamilyType.sOCPType;
                    }
                }

                if (FeederIdGroupList.Any(x => x.Id == PDD.OCP_FeederIdFamilyType.iFeederIdGroupId))
                {
                    ActiveFeederIdGroup = FeederIdGroupList.First(x => x.Id == PDD.OCP_FeederIdFamilyType.iFeederIdGroupId);
                    if (FeederIdGraphics.Any(x => x.File == PDD.OCP_FeederIdFamilyType.sFeederIdGraphic))
                    {
                        ActiveFeederIdGraphic = FeederIdGraphics.First(x => x.File == PDD.OCP_FeederIdFamilyType.sFeederIdGraphic);
                        ActiveFeederIdType = PDD.OCP_FeederIdFamilyType.sFeederIdType;
                    }
                }
            }

            
                

                return true;
            
        }
        public System.Windows.Input.ICommand LoadFamily_Click { get; set; }

        /// <summary>
        /// Expects an active group and graphic on both sides, since their Id and File are read
        /// directly; OCPGroup is the same field that ActiveOCPGroup returns.
        /// </summary>
        public void SaveAndClose(object obj )
        {

            PerDocumentData PDD = PerDocumentData.GetData(doc);

            PDD.OCP_FeederIdFamilyType.DoesSavedDataExists = true;
            PDD.OCP_FeederIdFamilyType.iOCPGroupId = OCPGroup.Id;
            PDD.OCP_FeederIdFamilyType.sOCPGraphic = ActiveOCPGraphic.File;
            PDD.OCP_FeederIdFamilyType.sOCPType = ActiveOCPType;
            PDD.OCP_FeederIdFamilyType.iFeederIdGroupId = ActiveFeederIdGroup.Id;
            PDD.OCP_FeederIdFamilyType.sFeederIdGraphic = ActiveFeederIdGraphic.File;
            PDD.OCP_FeederIdFamilyType.sFeederIdType = ActiveFeederIdType;

            PDD.SaveData();
            CloseAction();
        }

        public string Title { get { return "Select Circuit Graphics"; } }

        public string OCPGroupLabel { get { return "OCP Group:"; } }

        public string FeederIdGroupLabel { get { return "ID Group:"; } }

        public string OCPGraphicLabel { get { return "OCP Graphic"; } }
        public string FeederIdGraphicLabel { get { return "ID Graphic"; } }

        public string OCPTypeLabel { get { return "OCP Type"; } }
        public string FeederIdTypeLabel { get { return "ID Type"; } }



        /// <summary>
        /// These expose the static FeederGraphics group lists, so every view model instance sees
        /// the same collections.
        /// </summary>
        public ObservableCollection<Group> OCPGroups { get { return OneLineDiagram.FeederGraphics.OCPGroupList; } }

        public ObservableCollection<Group> FeederIdGroups { get { return OneLineDiagram.FeederGraphics.FeederIdGroupList; } }

        public Group ActiveOCPGroup
        {
            get { return OCPGroup; }
            set
            {
                // When the group changes, the model's graphic is cleared so that the
                // ActiveOCPGraphic getter re-defaults to the new group's first entry. All
                // dependent properties are raised even when the same group is assigned again.
                if (OCPGroup != value)
                {
                    // Change the group
                    if (Model != null)
                        Model.OCPGraphic = null;//clear out the graphic so we redefault it
                }
                OCPGroup = value;
                RaisePropertyChanged("ActiveOCPGroup");
                RaisePropertyChanged("OCPGraphics");
                RaisePropertyChanged("ActiveOCPGraphic");
                RaisePropertyChanged("OCPTypes");
                RaisePropertyChanged("ActiveOCPType");
            }
        }

        public Group ActiveFeederIdGroup
        {
            get
            {
                return FeederIdGroup;
            }
            set
            {
                if (FeederIdGroup != value)
                {
                    // Change the group
                    if (Model != null)
                        Model.FeederIdGraphic = null;//clear out the graphic so we redefault it

                   
                }
                FeederIdGroup = value;
                RaisePropertyChanged("ActiveFeederIdGroup");
                RaisePropertyChanged("FeederIdGraphics");
                RaisePropertyChanged("ActiveFeederIdGraphic");
                RaisePropertyChanged("FeederIdTypes");
                RaisePropertyChanged("ActiveFeederIdType");
            }
        }

        /// <summary>
        /// Graphics for the active group, taken from GraphicListWithNone by group Id; null when no
        /// group is active or the Id has no entry.
        /// </summary>
        public List<OneLine> OCPGraphics
        {
            get
            {
                if (ActiveOCPGroup != null)
                {
                    List<OneLine> list;
                    if (OneLineDiagram.FeederGraphics.GraphicListWithNone.TryGetValue(ActiveOCPGroup.Id, out list))
                        return list;
                }

                return null;
            }
        }

        public List<OneLine> FeederIdGraphics
        {
            get
            {
                if (ActiveFeederIdGroup != null)
                {
                    List<OneLine> list;
                    if (OneLineDiagram.FeederGraphics.GraphicListWithNone.TryGetValue(ActiveFeederIdGroup.Id, out list))
                        return list;
                }

                return null;
            }
        }

        public OneLine ActiveOCPGraphic
        {
            get
            {
                if (Model == null)
                    return null;

                // The model's graphic is kept only if it belongs to the active group's list, so a
                // graphic left over from another group is replaced.
                if (Model.OCPGraphic != null && OCPGraphics != null && OCPGraphics.Contains(Model.OCPGraphic)) //Out of bounds
                    return Model.OCPGraphic;

                // Side effect: a getter call stores the first graphic in the model, so simply
                // binding the control fixes the default selection.
                if (OCPGraphics != null && OCPGraphics.Count > 0)
                {
                    // Make the graphics be the first
                    Model.OCPGraphic = OCPGraphics[0];
                    return OCPGraphics[0];
                }

                return null;
            }
            set
            {
                if (Model != null )
                {
                    // An assignment whose Name matches the current graphic's Name is ignored, so a
                    // different graphic that has the same Name is not stored.
                    if(Model.OCPGraphic == null || Model.OCPGraphic.Name != value.Name)
                    {
                        Model.OCPGraphic = value;
                        RaisePropertyChanged("ActiveOCPGraphic");
                        RaisePropertyChanged("OCPTypes");
                    }
                }
            }
        }

        public OneLine ActiveFeederIdGraphic
        {
            get
            {
                if (Model == null)
                    return null;

                if (Model.FeederIdGraphic != null && FeederIdGraphics != null && FeederIdGraphics.Contains(Model.FeederIdGraphic)) //Out of bounds
                    return Model.FeederIdGraphic;

                if (FeederIdGraphics != null && FeederIdGraphics.Count > 0)
                {
                    // Make the graphics be the first
                    Model.FeederIdGraphic = FeederIdGraphics[0];
                    return FeederIdGraphics[0];
                }

                return null;
            }
            set
            {
                if (Model != null)
                {
                    if (Model.FeederIdGraphic == null || Model.FeederIdGraphic.Name != value.Name)
                    {
                        Model.FeederIdGraphic = value;
                        RaisePropertyChanged("ActiveFeederIdGraphic");
                        RaisePropertyChanged("FeederIdTypes");
                    }
                }
            }
        }

        /// <summary>
        /// Each read calls LoadFamilySymbolList again with the active graphic's file; ActiveOCPType
        /// reads this property up to twice per call.
        /// </summary>
        public ObservableCollection<string> OCPTypes
        {
            get
            {
                if (ActiveOCPGraphic != null)
                    return OneLineDiagram.LoadFamilySymbolList(ActiveOCPGraphic.File, doc);
                return null;
            }
        }

        public ObservableCollection<string> FeederIdTypes
        {
            get
            {
                if (ActiveFeederIdGraphic != null)
                    return OneLineDiagram.LoadFamilySymbolList(ActiveFeederIdGraphic.File, doc);
                return null;
            }
        }

        public string ActiveOCPType
        {
            get
            {
                if (Model == null)
                    return "";

                // Fallback order for the type: the model's type if the family lists it; otherwise
                // the family's default type when the list is non-empty; otherwise the stored
                // string. For example, a stored "" with types ["A","B"] yields the family default,
                // which is not written back to the model.
                if (OCPTypes != null && OCPTypes.Contains(Model.OCPType)) //Out of bounds
                    return Model.OCPType;

                if (OCPTypes != null && OCPTypes.Count > 0)
                {
                    return OneLineDiagram.GetDefaultTypeFromFamily(ActiveOCPGraphic.File, doc);
                }

                return Model.OCPType;
            }
            set
            {
                if(Model!=null)
                    Model.OCPType = value;
                RaisePropertyChanged("ActiveOCPType");
            }

        }

        /// <summary>
        /// Same fallback order as ActiveOCPType, using the ID graphic's family and list.
        /// </summary>
        public string ActiveFeederIdType
        {
            get
            {
                if (Model == null)
                    return "";

                if (FeederIdTypes != null && FeederIdTypes.Contains(Model.FeederIdType)) //Out of bounds
                    return Model.FeederIdType;

                if (FeederIdTypes != null && FeederIdTypes.Count > 0)
                {
                    return OneLineDiagram.GetDefaultTypeFromFamily(ActiveFeederIdGraphic.File, doc);
                }

                return Model.FeederIdType;
            }
            set
            {
                if (Model != null)
                    Model.FeederIdType = value;
                RaisePropertyChanged("ActiveFeederIdType");
            }
        }

    }
}
