/*
 * Copies one family type's stored electrical settings onto another type of the family being
 * edited, and exposes OK and Cancel commands for the dialog. CopyFamilyTypeSettings reads each
 * value from the source type index and writes it to the target index in the DMElementInfo of the
 * document's owner family. It then saves that info and clears infoFamily. DialogResult is the only
 * shared state between the two commands and the view: each command sets it and raises a change
 * notification. The file also holds the transformer k-factor option list and a small private
 * FeederGroupSet holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using static ZallaNix.OneLineDiagram;



namespace ZallaNix.UIForm
{
    public partial class EditFamilyViewModel : ViewModelBase
    {
        /// <summary>
        /// Option label held as a compile-time constant, so every use shares the same literal text.
        /// </summary>
        const string sUseProjectOneLineGraphic = "Use project options setting";
        /// <summary>
        /// Transformer k-factor choices in a fixed order of eleven entries: "None", eight standard
        /// K ratings from K-1 to K-40, the shared-parameter choice taken from FamilyOptions, then
        /// "Custom". The array is public, static and writable, so a change to any element is seen
        /// by every instance.
        /// </summary>
        public static string[] sXFMR_kfactor_withSharedParameters = new string[]
        {
            "None",
            "K-1", "K-4", "K-7", "K-9", "K-13", "K-20", "K-30", "K-40",
            FamilyOptions.sSharedParameter_UseParameter,
            "Custom"
        };

        /// <summary>
        /// Groups the feeder lookup data so it can be passed around as one object. All four fields
        /// are public and have no initializers, so each one stays null until a caller assigns it.
        /// </summary>
        private sealed class FeederGroupSet
        {
            /// <summary>
            /// Feeder group names, kept as a list so their order is preserved.
            /// </summary>
            public List<string> GroupNames;
            /// <summary>
            /// Maps a family name to the name of its group; it may be null until assigned, so
            /// callers must set it before invoking it.
            /// </summary>
            public Func<string, string> GroupNameForFamily;
            /// <summary>
            /// Returns the one-line graphics for a given group name.
            /// </summary>
            public Func<string, List<FeederGraphics.OneLine>> GraphicsInGroup;
            /// <summary>
            /// Maps a display label to a family name; duplicate labels cannot coexist as keys.
            /// </summary>
            public Dictionary<string, string> LabelToFamily;
        }

        /// <summary>
        /// Copies only the fields listed below, each with the accessor that matches its stored type
        /// (Int, String, Double, or Bool), from type index ixFromFamilyType to ixToFamilyType.
        /// Fields not listed keep their old values in the target. Neither index is checked here. If
        /// both indexes are equal, each value is read and written back unchanged. If any Get or Set
        /// throws, Save is never reached, so the stored data is not updated by this call.
        /// </summary>
        private void CopyFamilyTypeSettings(int ixFromFamilyType, int ixToFamilyType)
        {
            // Works on the settings of the family that owns the document being edited
            // (model.doc.OwnerFamily). The source and target are both type slots inside this one
            // info object.
            DMElementInfo info = ElementInfo.GetFamilyInfo(model.doc.OwnerFamily);

            #region // Transformer Settings
            // Transformer block. Most settings here come as a group: a selector or value, an
            // optional custom number, and a shared-parameter pair of an int flag plus a string
            // parameter name. For example, impedance copies iXFMR_impedance,
            // dXFMR_customImpedance, iXFMR_impedance_SharedParameter and
            // sXFMR_impedance_SharedParameter together, so the target ends up matching the source
            // in all four.
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dXFMR_kVAValue));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValue_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sXFMR_kVAValue_SharedParameter));
            // The k-factor is stored as both an int and a string. Both are copied, so the target
            // keeps the same pairing of the two that the source had.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_kFactor_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sXFMR_kFactor_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_impedance, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_impedance));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dXFMR_customImpedance));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_impedance_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sXFMR_impedance_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_xr, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_xr));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dXFMR_customXR, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dXFMR_customXR));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_xr_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sXFMR_xr_SharedParameter));
            #endregion
            #region // Disconnect Settings
            // Disconnect block. Trip and frame each carry a setting, an ampacity and a
            // shared-parameter pair; the disconnect type carries a value and a shared-parameter
            // pair.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripSetting));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTripAmpacity));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectTrip_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectTrip_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_DisconnectType_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sPanel_DisconnectType_SharedParameter));
            #endregion
            #region // Bus Amps
            // The bus-amps flag is forced to true on the target rather than copied. Example: if
            // the source holds false, the target still ends up true, while the amps value and the
            // shared-parameter pair below are copied as stored.
            info.SetBool(ixToFamilyType, ElementInfo.FamilyFields.bPanel_BusAmps, true);
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_BusAmps_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sPanel_BusAmps_SharedParameter));
            #endregion
            #region // OCP and Family/Type Data Fields
            // Cross-reference fields are stored as triples of an int, a family name and a type
            // name. Each triple is copied as a whole so the target's family and type names stay
            // consistent with its int.
            info.SetInt(ixToFamilyType, DownstreamOCPFieldName.iFamily, info.GetInt(ixFromFamilyType, DownstreamOCPFieldName.iFamily));
            info.SetString(ixToFamilyType, DownstreamOCPFieldName.sFamily, info.GetString(ixFromFamilyType, DownstreamOCPFieldName.sFamily));
            info.SetString(ixToFamilyType, DownstreamOCPFieldName.sType, info.GetString(ixFromFamilyType, DownstreamOCPFieldName.sType));
            // Only the third one-line reference (index 2) is copied here. Indexes 0 and 1 are
            // copied further down with the riser references, so all three are copied by the end of
            // the method.
            info.SetInt(ixToFamilyType, OneLineFieldName.iOneLineFamily2, info.GetInt(ixFromFamilyType, OneLineFieldName.iOneLineFamily2));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineFamily2, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineFamily2));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineType2, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineType2));
            // Distribution-equipment fields: an int, plus int-and-size-string pairs for ground and
            // neutral.
            info.SetInt(ixToFamilyType, DistributionEquipmentField.iIG, info.GetInt(ixFromFamilyType, DistributionEquipmentField.iIG));
            info.SetInt(ixToFamilyType, DistributionEquipmentField.iGround, info.GetInt(ixFromFamilyType, DistributionEquipmentField.iGround));
            info.SetString(ixToFamilyType, DistributionEquipmentField.sGroundSize, info.GetString(ixFromFamilyType, DistributionEquipmentField.sGroundSize));
            info.SetInt(ixToFamilyType, DistributionEquipmentField.iNeutral, info.GetInt(ixFromFamilyType, DistributionEquipmentField.iNeutral));
            info.SetString(ixToFamilyType, DistributionEquipmentField.sNeutralSize, info.GetString(ixFromFamilyType, DistributionEquipmentField.sNeutralSize));
            #endregion
            #region // upstream data fields
            // Upstream prefix, suffix and description. Prefix and suffix are plain strings with a
            // shared-parameter pair. The description also has its own int selector, so it is
            // copied as four fields.
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iDE_upstreamSuffix_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamSuffix_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iDE_upstreamPrefix_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamPrefix_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iDE_upstreamDescription_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sDE_upstreamDescription_SharedParameter));
            #endregion
            #region // motor settings
            // Motor block. The X/R and multiplier settings each pair an int selector with a custom
            // double; wire size and breaker size each pair an int with a shared-parameter pair.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_motorXR, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_motorXR));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dEqu_customMotorXR, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dEqu_customMotorXR));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_motorMultiplier, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_motorMultiplier));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dEqu_customMotorMultiplier, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dEqu_customMotorMultiplier));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_wireSize, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_wireSize));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_wireSize_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sEqu_wireSize_SharedParameter));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iEqu_breakerSize_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sEqu_breakerSize_SharedParameter));
            // MOCP, MCA and FLA are doubles, each followed by its shared-parameter int and name.
            // The number and its parameter link move together.
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dMOCP, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dMOCP));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iMOCP_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iMOCP_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sMOCP_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sMOCP_SharedParameter));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dMCA, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dMCA));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iMCA_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iMCA_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sMCA_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sMCA_SharedParameter));
            info.SetDouble(ixToFamilyType, ElementInfo.FamilyFields.dFLA, info.GetDouble(ixFromFamilyType, ElementInfo.FamilyFields.dFLA));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iFLA_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iFLA_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sFLA_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sFLA_SharedParameter));
            #endregion
            // update cross-reference data fields
            #region // update feeder ID field
            info.SetInt(ixToFamilyType, FeederIdFieldName.iFamily, info.GetInt(ixFromFamilyType, FeederIdFieldName.iFamily));
            // Completes the feeder ID triple; its int part is copied on the line above.
            info.SetString(ixToFamilyType, FeederIdFieldName.sFamily, info.GetString(ixFromFamilyType, FeederIdFieldName.sFamily));
            info.SetString(ixToFamilyType, FeederIdFieldName.sType, info.GetString(ixFromFamilyType, FeederIdFieldName.sType));
            #endregion
            #region // update OCP field
            // Overcurrent-protection reference triple, copied the same way as the feeder ID
            // triple.
            info.SetInt(ixToFamilyType, OCPFieldName.iFamily, info.GetInt(ixFromFamilyType, OCPFieldName.iFamily));
            info.SetString(ixToFamilyType, OCPFieldName.sFamily, info.GetString(ixFromFamilyType, OCPFieldName.sFamily));
            info.SetString(ixToFamilyType, OCPFieldName.sType, info.GetString(ixFromFamilyType, OCPFieldName.sType));
            #endregion
            #region // update OneLineFieldNames
            // One-line references 0 and 1, each as an int, a family name and a type name.
            info.SetInt(ixToFamilyType, OneLineFieldName.iOneLineFamily0, info.GetInt(ixFromFamilyType, OneLineFieldName.iOneLineFamily0));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineFamily0, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineFamily0));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineType0, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineType0));
            info.SetInt(ixToFamilyType, OneLineFieldName.iOneLineFamily1, info.GetInt(ixFromFamilyType, OneLineFieldName.iOneLineFamily1));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineFamily1, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineFamily1));
            info.SetString(ixToFamilyType, OneLineFieldName.sOneLineType1, info.GetString(ixFromFamilyType, OneLineFieldName.sOneLineType1));

            // Riser references 0, 1 and 2, each copied as a triple in the same way.
            info.SetInt(ixToFamilyType, OneLineFieldName.iRiserFamily0, info.GetInt(ixFromFamilyType, OneLineFieldName.iRiserFamily0));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserFamily0, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserFamily0));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserType0, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserType0));
            info.SetInt(ixToFamilyType, OneLineFieldName.iRiserFamily1, info.GetInt(ixFromFamilyType, OneLineFieldName.iRiserFamily1));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserFamily1, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserFamily1));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserType1, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserType1));
            info.SetInt(ixToFamilyType, OneLineFieldName.iRiserFamily2, info.GetInt(ixFromFamilyType, OneLineFieldName.iRiserFamily2));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserFamily2, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserFamily2));
            info.SetString(ixToFamilyType, OneLineFieldName.sRiserType2, info.GetString(ixFromFamilyType, OneLineFieldName.sRiserType2));
            #endregion
            #region // update one line visibility field
            // One-line visibility is copied as an int value and a shared-parameter name. No
            // separate shared-parameter int is copied for this field.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iShowOnOneLine, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iShowOnOneLine));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter));
            #endregion
            #region // update intersystem guard fields
            // Intersystem-guard setting for the device, as an int value plus a shared-parameter
            // name.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.device_iIG, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.device_iIG));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.device_sIG_SharedParameter));
            #endregion
            #region // circuit description
            // As with bus amps, the circuit-description flag is set to true on the target whatever
            // the source holds. The shared-parameter pair and the description text are then copied
            // from the source.
            info.SetBool(ixToFamilyType, ElementInfo.FamilyFields.bTypeCircuitDescription, true);
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter));
            info.SetString(ixToFamilyType, ElementInfo.FamilyFields.sCircuitDescription, info.GetString(ixFromFamilyType, ElementInfo.FamilyFields.sCircuitDescription));
            #endregion
            #region // update format settings
            // Format selectors for bus amps and transformer kVA, copied after their values so the
            // target has both the values and their display settings.
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings));
            info.SetInt(ixToFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting, info.GetInt(ixFromFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting));
            #endregion
            // The edits above only change the in-memory info; this call stores them.
            info.Save();
            // Clears infoFamily after the save. Code that reads this field afterwards must handle
            // null.
            infoFamily = null;
        }

        /// <summary>
        /// The result the dialog reports: true after OK and false after Cancel. The setter notifies
        /// on every assignment, even when the value is unchanged, so a view bound to this property
        /// is informed on each button press.
        /// </summary>
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                // The property name is passed as a string literal, so it must match "DialogResult"
                // exactly or bindings will not receive the change.
                RaisePropertyChanged("DialogResult");
            }
        }

        /// <summary>
        /// The command is created on first access and cached in _cmdOK, so every later read returns
        /// the same instance. The command parameter p is ignored.
        /// </summary>
        public ICommand CmdOK
        {
            get
            {
                if (_cmdOK == null)
                {
                    // Running the command only calls BtnOK; it adds no other behavior.
                    _cmdOK = new RelayCommand(p => BtnOK());
                }
                return _cmdOK;
            }
        }
        /// <summary>
        /// Accepts the dialog by setting DialogResult to true, which raises the change notification
        /// through the property setter.
        /// </summary>
        private void BtnOK()
        {
            DialogResult = true;
        }
        /// <summary>
        /// Created lazily and cached in _cmdCancel in the same way as CmdOK; its parameter is also
        /// ignored.
        /// </summary>
        public ICommand CmdCancel
        {
            get
            {
                if (_cmdCancel == null)
                {
                    _cmdCancel = new RelayCommand(p => BtnCancel());
                }
                return _cmdCancel;
            }
        }
        /// <summary>
        /// Rejects the dialog by setting DialogResult to false. Nothing here undoes changes already
        /// saved by CopyFamilyTypeSettings.
        /// </summary>
        private void BtnCancel()
        {
            DialogResult = false;
        }
    }
}
