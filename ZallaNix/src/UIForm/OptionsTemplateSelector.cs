/*
 * Chooses which of four WPF data templates renders each options row, based on the row's RowType,
 * so one list control can mix headers, sub-headers, combo boxes and text boxes.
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
            if (item is OptionsRowModel component)
            {
                switch (component.RowType)
                {
                    case (OptionsRowType.Header):
                        return HeaderTemplate;

                    case (OptionsRowType.SubHeader):
                        return SubHeaderTemplate;

                    // Bool rows and the display-only combo also use the combo-box template, so a
                    // Bool is picked from a list rather than with a check box.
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

                    // Any RowType not listed falls back to a text box, while items that are not
                    // OptionsRowModel go to the base selector.
                    default:
                        return TextBoxTemplate;
                }
            }
            else
            {
                return base.SelectTemplate(item, container);
            }
        }
    }
}
