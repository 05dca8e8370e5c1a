/*
 * Picks one of two data templates for a ComboBox item. SelectedItemTemplate is used when the item
 * is drawn in the closed box showing the current choice, and ItemTemplate is used for rows in the
 * dropdown. Both are plain properties that must be assigned before use.
 */
using System.Windows;
using System.Windows.Controls;

namespace DradaZa.Sft
{
    class DeviceComboBoxItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SelectedItemTemplate { get; set; }
        public DataTemplate ItemTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            bool isSelectionBox = false;
            
            // Check if this is being rendered in the ComboBox selection box
            FrameworkElement element = container as FrameworkElement;
            // A container whose TemplatedParent is the ComboBox itself is the presenter inside the
            // ComboBox's own template, while dropdown rows sit in item containers. A container
            // that is not a FrameworkElement gets ItemTemplate.
            if (element != null)
            {
                DependencyObject templatedParent = element.TemplatedParent;
                if (templatedParent != null && templatedParent is ComboBox)
                {
                    isSelectionBox = true;
                }
            }
            
            if (isSelectionBox)
            {
                return SelectedItemTemplate;
            }
            else
            {
                return ItemTemplate;
            }
        }
    }
}
