/*
 * Picks the WPF data template for each options row from its RowType. Header and SubHeader rows get
 * their own templates. Bool, combo and DisplayCombo rows share the combo box template, and the
 * remaining row types use the text box template. Items that are not OptionsRowModel go to the base
 * selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    public class OptionsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate SubHeaderTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate ComboBoxTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is not OptionsRowModel row)
                return base.SelectTemplate(item, container);

            switch (row.RowType)
            {
                case OptionsRowType.Header:
                    return HeaderTemplate;

                case OptionsRowType.SubHeader:
                    return SubHeaderTemplate;

                case OptionsRowType.Bool:
                case OptionsRowType.ComboInt: 
                case OptionsRowType.ComboStringKey:
                case OptionsRowType.ComboString:
                case OptionsRowType.DisplayCombo:
                    return ComboBoxTemplate;

                case OptionsRowType.String:
                case OptionsRowType.Double:
                case OptionsRowType.Int:
                case OptionsRowType.Percentage:
                    return TextBoxTemplate;

                // Row types not listed above also fall back to the text box template instead of
                // getting no template.
                default:
                    return TextBoxTemplate;
            }
        }
    }
}
