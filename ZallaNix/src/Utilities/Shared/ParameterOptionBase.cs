/*
 * Holds one pulldown setting, a shared parameter name and a numeric value, and folds several
 * options into one. Merging every option of a multi-selection into the first leaves a field set
 * only where all options agreed, and null elsewhere.
 */
namespace ZallaNix.Utilities.Shared
{
    public class ParameterOptionBase
    {
        private PulldownValues? _iSetting;
        private string _sParameter;
        private double? _dValue;

        /// <summary>
        /// Value defaults to 0 rather than null, so a new option never reads as varying.
        /// </summary>
        public ParameterOptionBase(PulldownValues iParameterOptionSetting, string sLoadParameter, double dLoadValue = 0)
        {
            _iSetting = iParameterOptionSetting;
            _sParameter = sLoadParameter;
            _dValue = dLoadValue;
        }

        public PulldownValues? Setting
        {
            get => _iSetting;
            set => _iSetting = value;
        }

        public string SharedParameter
        {
            get => _sParameter;
            set => _sParameter = value;
        }

        public double? Value
        {
            get => _dValue;
            set => _dValue = value;
        }

        /// <summary>
        /// A field that is already null stays null, since null differs from any value and equals
        /// only null; merging Value 3.0 into 2.5 gives null.
        /// </summary>
        public void Merge(ParameterOptionBase other)
        {
            if (other == null) return;

            // Setting: differing values → null (Varies).
            if (other.Setting != Setting)
            {
                Setting = null;
            }

            // SharedParameter: same rule.
            if (other.SharedParameter != SharedParameter)
            {
                SharedParameter = null;
            }

            // Value: same rule (null = Varies).
            if (other.Value != Value)
            {
                Value = null;
            }
        }
    }
}
