/*
 * Wraps one connector's load settings as a bindable item built from a family ConnectorElement, a
 * Connector or a bare name. Standby, alarm and general load options are ParameterOptionBase values
 * that start at Default with an empty label, and the Has and UseFamilyDefaults properties test
 * them. DisplayText prefers Description and falls back to Name with Id, and Description changes
 * notify both. Element data is read lazily through ConnectorInfo, and sorting compares
 * descriptions.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.Utilities.Shared
{
    public class CustomConnectorLoad : ViewModelBase, IComparable<CustomConnectorLoad>
    {
        public int Id { get; }
        public string Name { get; }

        #region settings
        public int StandByLoadType => (int)StandByLoad.Setting;
        public int AlarmLoadType => (int)AlarmLoad?.Setting;
        public int IxFamilyType { set; get; } = -1;
        public ParameterOptionBase StandByLoad { get; set; } = new ParameterOptionBase(PulldownValues.Default, "");
        public ParameterOptionBase AlarmLoad { get; set; } = new ParameterOptionBase(PulldownValues.Default, "");
        public ParameterOptionBase Load { get; set; } = new ParameterOptionBase(PulldownValues.Default, "");
        #endregion settings

        #region ElementInfo
        /// <summary>
        /// ConnectorElement
        /// </summary>
        public ConnectorElement ConnectorElement { get; }

        /// <summary>
        /// Connector, can be from a family being loaded in
        /// </summary>
        public Connector Connector { get; }

        /// <summary>
        /// DMElementInfo
        /// </summary>
        private DMElementInfo _connectorInfo;
        public DMElementInfo ConnectorInfo
        {
            get
            {
                // A null result from GetConnectorElementInfo is not cached, so that lookup runs
                // again on the next access.
                if (_connectorInfo != null)
                {
                    return _connectorInfo;
                }

                // Items built from a Connector or a name have no ConnectorElement, so for them
                // this is always null.
                if(ConnectorElement == null)
                {
                    return null;
                }
                /// cache data for later retrieval.
                _connectorInfo = ElementInfoShared.GetConnectorElementInfo(ConnectorElement);

                return _connectorInfo;
            }
        }
        #endregion ElementInfo

        public CustomConnectorLoad(ConnectorElement element)
        {
            ConnectorElement = element ?? throw new ArgumentNullException(nameof(element));

            Id = ((Element)element).Id.GetIntValue();
            Name = element.Name;

            // Description is set only when the description parameter holds text; otherwise it
            // stays null and DisplayText falls back to ToStringWithId.
            var description = "";
            if(GetConnectorDescription(ref description))
            {
                Description = description;
            }
        }

        public CustomConnectorLoad(Connector connector)
        {
            Connector = connector ?? throw new ArgumentNullException(nameof(connector));

            Id = connector.Id;
            Name = connector.Description;
            Description = connector.Description;
        }

        /// <summary>
        /// The default id of -1 keeps ToStringWithId from appending an id, because only positive
        /// ids are shown.
        /// </summary>
        public CustomConnectorLoad(string name, int id = -1)
        {
            Id = id;
            Name = name;
            Description = name;
        }

        public override string ToString() => DisplayText;

        public string ToStringWithId()
        {
            // Name "Horn" with Id 42 gives "Horn, ID42"; with Id 0 or -1 it gives just the name,
            // or "" when Name is null.
            if (Id > 0)
            {
                return $"{Name}, ID{Id}";
            }
            else
            {
                return Name ?? "";
            }
        }

        public bool UseFamilyDefaultsOnly
        {
            get
            {
                // True when standby and alarm are each null, or at Default with a Value of 0 or
                // null; a Default option with Value 2 makes this false.
                return (StandByLoad == null || (StandByLoad.Setting == PulldownValues.Default && (StandByLoad.Value == 0 || StandByLoad.Value == null)))
                    && (AlarmLoad == null || (AlarmLoad.Setting == PulldownValues.Default && (AlarmLoad.Value == 0 || AlarmLoad.Value == null)));
            }
        }

        /// <summary>
        /// A lifted comparison against a null option or a null Value yields false, so only a
        /// positive value counts.
        /// </summary>
        public bool HasLoad => (AlarmLoad?.Value > 0) || (StandByLoad?.Value > 0);

        public bool UseFamilyDefaultsOnlyData
        {
            get
            {
                return (Load == null || (Load.Setting == PulldownValues.Default && (Load.Value == 0 || Load.Value == null)));
            }
        }

        public bool HasStandByLoad => StandByLoad?.Value > 0;

        public bool HasAlarmLoad => AlarmLoad?.Value > 0;

        /// <summary>
        /// Both conditions must hold on the same option: a positive value alone, left at Default,
        /// is not custom.
        /// </summary>
        public bool HasCustomLoad => (AlarmLoad?.Value > 0 && AlarmLoad.Setting == PulldownValues.Custom) || (StandByLoad?.Value > 0 && StandByLoad.Setting == PulldownValues.Custom);

        #region DisplayText
        private string _description;
        public string Description
        {
            get => _description;
            set
            {
                // Unchanged values raise no events; DisplayText is raised as well because it is
                // computed from Description.
                if (_description != value)
                {
                    _description = value;
                    RaisePropertyChanged(nameof(Description));
                    RaisePropertyChanged(nameof(DisplayText));
                }
            }
        }

        public string DisplayText => !string.IsNullOrEmpty(Description) ? Description : ToStringWithId();

        #endregion DisplayProperty

        public ParameterOptionBase GetAlarmLoad()
        {
            if(ConnectorInfo == null)
            {
                return null;
            }

            var load = ConnectorInfo.GetInt(SharedFamilyFields.iAlarmLoad);

            return null;
        }

        public bool GetConnectorDescription(ref string description)
        {
            // The string is reset first, so it is empty whenever false is returned.
            description = "";

            if(ConnectorElement == null)
            {
                return false;
            }

            var parameter = ConnectorElement.get_Parameter(BuiltInParameter.RBS_CONNECTOR_DESCRIPTION);
            if (parameter != null && parameter.HasValue)
            {
                description = parameter.AsString();
            }

            return !string.IsNullOrEmpty(description);
        }

        public int CompareTo(CustomConnectorLoad other)
        {
            // Any instance sorts after null.
            if (other == null) return 1;
            // Orders by Description, not Name, and creates and disposes a comparer for each call.
            using (var ns = new DMUtil.NaturalComparer())
            {
                return ns.Compare(Description, other.Description);
            }
        }
    }
}
