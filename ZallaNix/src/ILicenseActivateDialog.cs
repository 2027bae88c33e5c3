namespace ZallaNix.UIForm
{
    /// <summary>What licence activation reads from and does to the activation dialog.</summary>
    public interface ILicenseActivateDialog
    {
        string EmailText { get; }
        string LicenseCodeText { get; }
        string PasswordText { get; }
        void FocusAndSelectLicenseCode();
        void FocusAndSelectPassword();
        void CloseDialog();
    }
}
