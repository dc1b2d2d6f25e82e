/*
 * Shows a data grid column's cells as Label elements: GenerateElement builds the Label, ApplyStyle
 * and PickStyle give it the column's style, and ApplyBinding ties the column's Binding to the
 * label's Content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
namespace ExifWork.Controls
{
    public class LabelTextBoxColumn : ExtendedTextBoxColumn
    {
        private void ApplyStyle(bool isEditing, bool defaultToElementStyle, FrameworkElement element)
        {
            Style style = this.PickStyle(isEditing, defaultToElementStyle);
            if (style != null)
            {
                element.Style = style;
            }
        }

        /// <summary>
        /// When editing with defaultToElementStyle set, a missing EditingElementStyle falls back to
        /// ElementStyle; otherwise the style for the mode is returned, which may be null.
        /// </summary>
        private Style PickStyle(bool isEditing, bool defaultToElementStyle)
        {
            Style style = isEditing ? base.EditingElementStyle : base.ElementStyle;
            if (isEditing)
            {
                if (defaultToElementStyle && (style == null))
                {
                    style = base.ElementStyle;
                }
                return style;
            }
            return style;
        }

        /// <summary>
        /// With no Binding set on the column, any binding on the property is removed, so the label
        /// shows no bound content.
        /// </summary>
        private void ApplyBinding(DependencyObject target, DependencyProperty property)
        {
            BindingBase binding = base.Binding;
            if (binding != null)
            {
                BindingOperations.SetBinding(target, property, binding);
            }
            else
            {
                BindingOperations.ClearBinding(target, property);
            }
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            Label label = new Label()
            {
                HorizontalAlignment = base.HorizontalAlignment,
                VerticalAlignment = base.VerticalAlignment
            };
            // Display mode only: isEditing false picks ElementStyle, and a null style leaves the
            // Label's default style in place.
            this.ApplyStyle(false, false, label);
            this.ApplyBinding(label, Label.ContentProperty);
            return label;
        }
    }
}
