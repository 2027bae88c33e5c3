namespace ZallaNix
{
    /// <summary>Shared by the dialogs that edit several elements at once.</summary>
    public static class EditMultiUtil
    {
        /// <summary>Shown, and recognised, in place of a value that differs between the selected elements.</summary>
        public const string Varies = "<Varies>";
    }
}
