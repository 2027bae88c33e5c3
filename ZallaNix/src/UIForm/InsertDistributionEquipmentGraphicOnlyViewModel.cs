/*
 * View model for the graphic-only dialog. It lets the user pick a group, then a one-line graphic
 * within that group, then a type name from that graphic's family file, and it stores the picks in
 * an InsertDistributionEquipmentGraphicOnlyModel. Init must run before binding because the
 * properties depend on Model and doc. Init loads the equipment graphics and then settles each
 * level in order: the group first, then the graphic, then the type, falling back to the first
 * entry whenever the model's current value is not in the list. Several getters write their
 * fallback back into Model, so reading them can change the model. Changing the group clears the
 * chosen graphic, and changing the graphic announces a new type list.
 */
using Autodesk.Revit.DB;


using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZallaNix.UIForm
{
    public class InsertDistributionEquipmentGraphicOnlyViewModel : ViewModelBase
    {
        /// <summary>
        /// Public field assigned only by Init; it stays null after the parameterless constructor.
        /// </summary>
        public InsertDistributionEquipmentGraphicOnlyModel Model;
        Document doc;
        OneLineDiagram.EquipmentGraphics.Group group;

        public InsertDistributionEquipmentGraphicOnlyViewModel()
        {
        }
        /// <summary>
        /// Returns false and stops if the equipment graphics cannot be loaded for the document.
        /// Otherwise it returns true once the group, graphic and type have been reconciled.
        /// </summary>
        public bool Init(InsertDistributionEquipmentGraphicOnlyModel m, Document _doc)
        {
            Model = m;
            doc = _doc;
            if (OneLineDiagram.EquipmentGraphics.Load(doc) == false)
            {
                return false;
            }

            // The first group from the filtered Groups list is the default choice.
            if (Groups != null && Groups.Count > 0)
            {
                group = Groups[0];
            }

            // A graphic already on the model overrides that default with its own group, which is
            // looked up by GroupId in the full GroupList rather than in the filtered list.
            if (Model.OneLineGraphic != null)
            {
                foreach (OneLineDiagram.EquipmentGraphics.Group grp in OneLineDiagram.EquipmentGraphics.GroupList)
                {
                    if (grp.Id == m.OneLineGraphic.GroupId)
                    {
                        group = grp;
                        break;
                    }
                }
            }

            // The model's graphic is matched by Name against the group's graphics and replaced by
            // that list's instance, so that later Contains checks find it. Without a match, the
            // first graphic in the group is used.
            if (OneLineGraphics != null && OneLineGraphics.Count > 0)
            {
                if (Model.OneLineGraphic != null && OneLineGraphics.Any(x => x.Name == Model.OneLineGraphic.Name))
                {
                    Model.OneLineGraphic = OneLineGraphics.First(x => x.Name == Model.OneLineGraphic.Name);
                }
                else
                {
                    Model.OneLineGraphic = OneLineGraphics[0];
                }
            }

            // A type name not offered by the graphic's family file is replaced by the first name
            // offered.
            if (OneLineTypes != null && OneLineTypes.Count > 0)
            {
                if (OneLineTypes.Any(x => x == Model.OneLineType) == false)
                {
                    Model.OneLineType = OneLineTypes[0];
                }
            }

            // The result is discarded here. OneLineTypes makes the same LoadFamilySymbolList call
            // whenever it is read.
            if (ActiveOneLineGraphic != null)
            {
                OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
            }

            return true;
        }

        /// <summary>
        /// The group list follows Model.GroupType: panel and transformer groups get their own
        /// lists, and everything else, including a null Model, gets the OTHER list.
        /// </summary>
        public ObservableCollection<OneLineDiagram.EquipmentGraphics.Group> Groups
        {
            get
            {
                if (Model == null)
                {
                    return OneLineDiagram.EquipmentGraphics.GroupListOther;
                }
                if (Model.GroupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL)
                {
                    return OneLineDiagram.EquipmentGraphics.GroupListPanel;
                }
                if (Model.GroupType == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER)
                {
                    return OneLineDiagram.EquipmentGraphics.GroupListTransformer;
                }
                return OneLineDiagram.EquipmentGraphics.GroupListOther;
            }
        }

        public OneLineDiagram.EquipmentGraphics.Group ActiveGroup
        {
            // Switching to a different group clears the model's graphic. The getters then fall
            // back to the first graphic of the new group when the graphic and graphic-list
            // notifications below are read.
            set
            {
                if (group != value && Model != null)
                {
                    Model.OneLineGraphic = null;
                }
                group = value;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("OneLineGraphics");
                RaisePropertyChanged("ActiveOneLineGraphic");
            }

            get
            {
                return group;
            }
        }

        /// <summary>
        /// Looks up the active group's graphics by group Id. Returns null when there is no active
        /// group or no entry for its Id.
        /// </summary>
        public List<OneLineDiagram.EquipmentGraphics.OneLine> OneLineGraphics
        {
            get
            {
                if (ActiveGroup != null)
                {
                    List<OneLineDiagram.EquipmentGraphics.OneLine> list;
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(ActiveGroup.Id, out list))
                    {
                        return list;
                    }
                }
                return null;
            }
        }

        public OneLineDiagram.EquipmentGraphics.OneLine ActiveOneLineGraphic
        {
            // Reading this property has a side effect: when the model's graphic is null or not in
            // the current group, the first graphic of the group is written into Model and
            // returned.
            get
            {
                if (Model == null)
                {
                    return null;
                }
                if (Model.OneLineGraphic != null && OneLineGraphics != null && OneLineGraphics.Contains(Model.OneLineGraphic))
                {
                    return Model.OneLineGraphic;
                }
                if (OneLineGraphics != null && OneLineGraphics.Count > 0)
                {
                    Model.OneLineGraphic = OneLineGraphics[0];
                    return OneLineGraphics[0];
                }
                return null;
            }
            // Compares by Name and acts only when the name changes, in which case it also
            // announces a new type list.
            set
            {
                if (Model != null)
                {
                    if (Model.OneLineGraphic == null || Model.OneLineGraphic.Name != value.Name)
                    {
                        Model.OneLineGraphic = value;
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilt from the active graphic's family file on every read. Returns null when there is
        /// no active graphic.
        /// </summary>
        public ObservableCollection<string> OneLineTypes
        {
            get
            {
                if (ActiveOneLineGraphic != null)
                {
                    return OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                }
                return null;
            }
        }
        public string ActiveOneLineType
        {
            // Falls back the same way as ActiveOneLineGraphic: an unlisted type name is replaced
            // in Model by the first listed name. With no list at all, the model's current name is
            // returned unchanged.
            get
            {
                if (Model == null)
                {
                    return "";
                }
                if (OneLineTypes != null && OneLineTypes.Contains(Model.OneLineType))
                {
                    return Model.OneLineType;
                }
                if (OneLineTypes != null && OneLineTypes.Count > 0)
                {
                    Model.OneLineType = OneLineTypes[0];
                    return OneLineTypes[0];
                }
                return Model.OneLineType;
            }
            // Writes to Model without checking the name against OneLineTypes. The notification is
            // raised even when Model is null.
            set
            {
                if (Model != null)
                {
                    Model.OneLineType = value;
                }
                RaisePropertyChanged("ActiveOneLineType");
            }
        }
    }
}
