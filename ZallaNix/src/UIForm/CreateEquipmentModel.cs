/*
 * Holds the choices for creating a piece of distribution equipment as bindable properties:
 * callout, primary and secondary distribution systems, insert level, one-line graphic and type,
 * model family and type, and bus size. Most setters store the value and then raise
 * PropertyChanged. MainDisconnectType and the two "None" flags are plain auto-properties and raise
 * nothing. The chosen model family is resolved against a Revit document, and its type is then
 * found by name. IsDistributionSystemValid opens that family, reads the pole count and voltage
 * from its connectors inside a transaction that is rolled back, and compares them with the phase,
 * wire count and voltage ranges of the chosen distribution system.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;


namespace ZallaNix.UIForm
{
    /// <summary>
    /// Setters that store a value and then raise PropertyChanged let bound controls refresh when
    /// the model is changed from code.
    /// </summary>
    public class CreateEquipmentModel : INotifyPropertyChanged
    {
        Document _doc;
        string _callout;
        DistributionSysType _distributionSystem;
        /// <summary>
        /// Created empty in the constructor and exposed only through DistributionSystemChoices, so
        /// callers fill it by adding to this same list instance.
        /// </summary>
        List<DistributionSysType> _distributionSystemOptions;
        DistributionSysType _secondaryDistributionSystem;
        OneLineDiagram.EquipmentGraphics.OneLine _oneLineGraphic;
        string _oneLineType;
        OneLineDiagram.EquipmentGraphics.Model _modelFamily;
        /// <summary>
        /// Matched exactly (case-sensitive) against FamilySymbol.Name in ModelFamilySymbol.
        /// </summary>
        string _modelType;
        double _busSize;
        Level _level;
        /// <summary>
        /// Every selection starts empty (null, "" or 0.0). The main disconnect defaults to
        /// DistributionEquipment.sMainBreaker, and both "None" flags start false.
        /// </summary>
        public CreateEquipmentModel(Document doc)
        {
            _doc = doc;
            _callout = "";
            _distributionSystem = null;
            _level = null;
            _distributionSystemOptions = new List<DistributionSysType>();
            _secondaryDistributionSystem = null;
            _oneLineGraphic = null;
            _oneLineType = "";
            _modelFamily = null;
            _modelType = "";
            _busSize = 0.0;
            MainDisconnectType = DistributionEquipment.sMainBreaker;
            IsDistributionSystemNone = false;
            IsSecondaryDistributionSystemNone = false;
        }
        /// <summary>
        /// Auto-property with no change notification, unlike the properties backed by fields.
        /// </summary>
        public string MainDisconnectType { get; set; }
        public string Callout
        {
            get { return _callout; }
            set
            {
                _callout = value;
                this.RaisePropertyChanged("Callout");
            }
        }
        public bool IsDistributionSystemNone { get; set; }
        public DistributionSysType DistributionSystem
        {
            get { return _distributionSystem; }
            set
            {
                _distributionSystem = value;
                this.RaisePropertyChanged("DistributionSystem");
            }
        }
        public Level InsertLevel
        {
            get { return _level; }
            set
            {
                _level = value;
                this.RaisePropertyChanged("InsertLevel");
            }
        }
        /// <summary>
        /// Read-only and returns the same list each time, so additions to it are not announced
        /// through PropertyChanged.
        /// </summary>
        public List<DistributionSysType> DistributionSystemChoices
        {
            get { return _distributionSystemOptions; }
        }
        public bool IsSecondaryDistributionSystemNone { get; set; }
        public DistributionSysType SecondaryDistributionSystem
        {
            get { return _secondaryDistributionSystem; }
            set
            {
                _secondaryDistributionSystem = value;
                this.RaisePropertyChanged("SecondaryDistributionSystem");
            }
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
        public OneLineDiagram.EquipmentGraphics.Model ModelFamily
        {
            get { return _modelFamily; }
            set
            {
                _modelFamily = value;
                this.RaisePropertyChanged("ModelFamily");
            }
        }
        public string ModelType
        {
            get { return _modelType; }
            set
            {
                _modelType = value;
                this.RaisePropertyChanged("ModelType");
            }
        }
        public double BusSize
        {
            get { return _busSize; }
            set
            {
                _busSize = value;
                this.RaisePropertyChanged("BusSize");
            }
        }
        /// <summary>
        /// Returns null when no model family is chosen; otherwise it delegates to the chosen
        /// Model's own Family lookup for the given document.
        /// </summary>
        public Family Family(Document doc)
        {
            if (_modelFamily == null)
            {
                return null;
            }
                        
            return _modelFamily.Family(doc);
        }
        /// <summary>
        /// Walks the family's symbol ids and returns the first FamilySymbol whose Name equals
        /// _modelType. It returns null when there is no family or no name matches, for example
        /// while _modelType is still "".
        /// </summary>
        public FamilySymbol ModelFamilySymbol(Document doc)
        {
            Family f = Family(doc);
            if (f == null)
            {
                return null;
            }

            foreach (ElementId id in f.GetFamilySymbolIds())
            {
                Element felem = doc.GetElement(id);
                // The 'as' cast turns a non-FamilySymbol element into null, which the null check
                // then skips.
                FamilySymbol fs = felem as FamilySymbol;
                if (fs != null)
                {
                    if (fs.Name == _modelType)
                    {
                        return fs;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Starts at true and can only become false after connector data has been read. So no
        /// family, no distribution system, no matching type, or a family document that could not be
        /// opened all give true.
        /// </summary>
        public bool IsDistributionSystemValid(Document doc)
        {
            bool ret = true;

            Family f = Family(doc);
            if (f != null && _distributionSystem != null)
            {

                FamilySymbol fs = ModelFamilySymbol(doc);
                // The family document is opened only when a matching type exists, because the type
                // is set by fs.Name inside the transaction.
                Document familyDoc = fs == null ? null : DMUtil.EditFamilyWithoutWarnings(doc, f);
                if (familyDoc != null)
                {
                    try
                    {
                        // Changing the current family type is a model change and needs an open
                        // transaction. RollBack at the end discards it, so the family is left
                        // unchanged.
                        using (var trans = new Transaction(familyDoc, "Temporary"))
                        {
                            trans.Start();

                            // 0 means no connector has been seen yet and -1 means the connectors
                            // disagree. For example, poles 3, 3, 1 give 3, then 3, then -1. A
                            // result of 0 or -1 matches none of the 1/2/3 branches, so ret stays
                            // true.
                            int numPhase = 0;
                            double volLine = 0;

                            DMUtil.SetFamilyType(familyDoc, fs.Name);

                            FilteredElementCollector collector = new FilteredElementCollector(familyDoc);
                            collector.OfClass(typeof(ConnectorElement));
                            foreach (Element e in collector.ToElements())
                            {
                                // Connectors without the parameter are ignored and do not affect
                                // the pole count.
                                Parameter param = e.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                                if (param != null)
                                {
                                    int p = param.AsInteger();
                                    if (numPhase == 0)
                                    {
                                        numPhase = p;
                                    }
                                    else if (numPhase != p)
                                    {
                                        numPhase = -1;//inconclusive
                                    }
                                }
                            
                                param = e.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
                                if (param != null)
                                {
                                    // The stored parameter value is converted with
                                    // DMUtil.RevitGetVoltsConversion before it is compared with
                                    // the distribution system's voltage ranges.
                                    double v = DMUtil.RevitGetVoltsConversion(doc, param.AsDouble());
                                    if (volLine == 0)
                                    {
                                        volLine = v;
                                    }
                                    else if (volLine != v)
                                    {
                                        volLine = -1;//inconclusive
                                    }
                                }
                            }

                            ret = true; // match until proven otherwise
                            // One pole needs a system that is not three-phase, has exactly 2
                            // wires, and has a line-to-ground range containing the voltage. For
                            // example, 120 V against a 2-wire single-phase system with a range of
                            // 110 to 130 passes.
                            if (numPhase == 1)
                            {
                                if (_distributionSystem.ElectricalPhase == ElectricalPhase.ThreePhase)
                                {
                                    ret = false;
                                }
                                else if (_distributionSystem.NumWires != 2)
                                {
                                    ret = false;
                                }
                                else if (_distributionSystem.VoltageLineToGround == null || 
                                                _distributionSystem.VoltageLineToGround.MinValue > volLine || _distributionSystem.VoltageLineToGround.MaxValue < volLine)
                                {
                                    ret = false;
                                }
                            }
                            else if (numPhase == 2)
                            {
                                if (_distributionSystem.ElectricalPhase == ElectricalPhase.ThreePhase)
                                {
                                    ret = false;
                                }
                                else if (_distributionSystem.VoltageLineToLine == null || 
                                                _distributionSystem.VoltageLineToLine.MinValue > volLine || _distributionSystem.VoltageLineToLine.MaxValue < volLine)
                                {
                                    ret = false;
                                }
                            }
                            else if (numPhase == 3)
                            {
                                if (_distributionSystem.ElectricalPhase == ElectricalPhase.SinglePhase)
                                {
                                    ret = false;
                                }
                                else if (_distributionSystem.VoltageLineToLine == null || 
                                                _distributionSystem.VoltageLineToLine.MinValue > volLine || _distributionSystem.VoltageLineToLine.MaxValue < volLine)
                                {
                                    ret = false;
                                }
                            }
                            trans.RollBack();
                        }
                        // Closes without saving. The finally block closes again only if the
                        // document is still a valid object, which covers exceptions thrown before
                        // this point, and it ignores any error from that second close.
                        familyDoc.Close(false);
                    }
                    finally
                    {
                        if (familyDoc != null && familyDoc.IsValidObject)
                        {
                            try
                            {
                                familyDoc.Close(false);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            return ret;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void RaisePropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

    }
}
