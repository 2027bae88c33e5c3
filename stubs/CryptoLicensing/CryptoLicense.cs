// Stand-in for LogicNP.CryptoLicensing.CryptoLicense, the key-based licence: it always refuses.
using System;

namespace LogicNP.CryptoLicensing
{
    /// <summary>
    /// No licence is ever stored, found or valid: Load finds no code, Save stores none, and Status
    /// is InvalidSignature whatever code is set. The licence has no limits, features or user data.
    /// </summary>
    public class CryptoLicense
    {
        public string ValidationKey { get; set; }
        public LicenseStorageMode StorageMode { get; set; }
        public string LicenseCode { get; set; }
        public LicenseStatus Status => LicenseStatus.InvalidSignature;
        public bool HasDateExpires => false;
        public bool HasMaxUsageDays => false;
        public bool HasMaxUniqueUsageDays => false;
        public DateTime DateExpires => DateTime.MinValue;
        public int RemainingUsageDays => 0;
        public int RemainingUniqueUsageDays => 0;

        public bool Load()
        {
            LicenseCode = null;
            return false;
        }

        public bool Save()
        {
            return false;
        }

        public void Remove()
        {
        }

        public void ResetEvaluationInfo()
        {
        }

        public void Deactivate()
        {
        }

        public bool IsFeaturePresentEx(int iFeature)
        {
            return false;
        }

        public string GetUserDataFieldValue(string sField, string sSeparator)
        {
            return null;
        }
    }
}
