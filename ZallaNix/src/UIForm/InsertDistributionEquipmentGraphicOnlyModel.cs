/*
 * Holds a chosen one-line graphic, its type name and the equipment group type as bindable state
 * for the graphic-only dialog. The graphic and type setters raise PropertyChanged. SetFamily fills
 * the model from an existing family instance. It sorts the instance as transformer, panel or
 * other, and asks DistributionEquipment which graphic file and type name fit. It then picks the
 * first graphic with that file from the groups of the matching type.
 */
using Autodesk.Revit.DB;


using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ZallaNix.UIForm
{
    public class InsertDistributionEquipmentGraphicOnlyModel : INotifyPropertyChanged
    {
        Document _doc;
        OneLineDiagram.EquipmentGraphics.OneLine _oneLineGraphic;
        string _oneLineType;
        /// <summary>
        /// Set by the constructor and overwritten by SetFamily. GroupType exposes it read-only and
        /// raises no change notification.
        /// </summary>
        OneLineDiagram.EquipmentGraphics.Group.GroupType _type;

        public InsertDistributionEquipmentGraphicOnlyModel(Document doc, OneLineDiagram.EquipmentGraphics.Group.GroupType typ)
        {
            _doc = doc;
            _oneLineGraphic = null;
            _oneLineType = "";
            _type = typ;
        }
        public OneLineDiagram.EquipmentGraphics.OneLine OneLineGraphic
        {
            get { return _oneLineGraphic; }
            set
            {
                _oneLineGraphic = value;
                this.RaisePropertyChanged("OneLineGraphic");
            }
        }
        public string OneLineType
        {
            get { return _oneLineType; }
            set
            {
                _oneLineType = value;
                this.RaisePropertyChanged("OneLineType");
            }
        }
        public OneLineDiagram.EquipmentGraphics.Group.GroupType GroupType
        {
            get { return _type; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        /// <summary>
        /// Always resets the group type first, so a null instance leaves the type as OTHER and the
        /// graphic and type unchanged.
        /// </summary>
        public void SetFamily(FamilyInstance fiModel)
        {
            _type = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;
            if (fiModel == null)
            {
                return;
            }

            // A transformer is checked only among panels. Anything that is not a panel stays
            // OTHER.
            if (DistributionEquipment.IsPanel(fiModel))
            {
                if (DistributionEquipment.IsXFMR(fiModel))
                {
                    _type = OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER;
                }
                else
                {
                    _type = OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
                }
            }

            // The equipment graphics are loaded for the instance's document before GroupList and
            // OneLineList are read below.
            OneLineDiagram.EquipmentGraphics.Load(fiModel.Document);

            string graphicFile;
            string graphicType;
            // The number of downstream panels found is passed to GetOneLineGraphicType along with
            // the generation settings.
            List<FamilyInstance> downstreamPanels = DistributionEquipment.FindDownstreamPanels(fiModel, DistributionEquipment.SortOrder.equipmentName, true);
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo(fiModel);
            // New defaults are used only when the document's "OLD_default_graphics" value equals
            // Options.iOLD_default_graphics_OneLine.
            bool useNewDefaults = docInfo.GetInt("OLD_default_graphics") == Options.iOLD_default_graphics_OneLine;
            DistributionEquipment.GetOneLineGraphicType(fiModel, downstreamPanels.Count, new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(docInfo, useNewDefaults), out graphicFile, out graphicType);

            // Returns at the first graphic whose File equals graphicFile within a group of the
            // matching type. If nothing matches, OneLineGraphic and OneLineType keep their
            // previous values.
            foreach (OneLineDiagram.EquipmentGraphics.Group grp in OneLineDiagram.EquipmentGraphics.GroupList)
            {
                if (grp.Type == _type)
                {
                    List<OneLineDiagram.EquipmentGraphics.OneLine> list = null;
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(grp.Id, out list))
                    {
                        foreach (OneLineDiagram.EquipmentGraphics.OneLine oneLine in list)
                        {
                            if (oneLine.File == graphicFile)
                            {
                                OneLineGraphic = oneLine;
                                OneLineType = graphicType;
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
