namespace ZallaNix.UIForm
{
    /// <summary>What an options row shows: a heading, a display-only choice, or an edited value of a kind.</summary>
    public enum OptionsRowType
    {
        Header,
        SubHeader,
        DisplayCombo,
        Bool,
        ComboInt,
        ComboStringKey,
        ComboString,
        String,
        Double,
        Int,
        Percentage
    }
}
