/*
 * A checkbox-like toggle built on ToggleButton. It replaces the default template with a bare
 * ContentPresenter, and its content is a small rounded box with a check mark next to a text label.
 * UpdateVisual recolors the box, shows or hides the mark and dims the control whenever the checked
 * or enabled state changes. Each instance starts out checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TorviVo.OnlineInstaller
{
    internal sealed class WpfCheckOption : ToggleButton
    {
        readonly Border box;
        readonly TextBlock mark;

        internal WpfCheckOption(string label)
        {
            this.Cursor = Cursors.Hand;
            this.Background = Brushes.Transparent;
            this.BorderThickness = new Thickness(0);
            this.HorizontalContentAlignment = HorizontalAlignment.Left;
            this.VerticalContentAlignment = VerticalAlignment.Center;
            this.FocusVisualStyle = null;

            // The template holds only a ContentPresenter, so none of the default button chrome or
            // hover styling is drawn. All visuals come from the panel set as Content.
            ControlTemplate template = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            template.VisualTree = presenter;
            this.Template = template;

            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.VerticalAlignment = VerticalAlignment.Center;

            box = new Border();
            box.Width = 14;
            box.Height = 14;
            box.CornerRadius = new CornerRadius(3);
            box.BorderThickness = new Thickness(1);
            box.Margin = new Thickness(0, 0, 9, 0);
            mark = new TextBlock();
            mark.Text = "✓";
            mark.FontFamily = new FontFamily("Segoe UI");
            mark.FontSize = 10;
            mark.FontWeight = FontWeights.Bold;
            mark.Foreground = Brushes.White;
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            box.Child = mark;
            panel.Children.Add(box);

            TextBlock text = new TextBlock();
            text.Text = label;
            text.FontFamily = new FontFamily("Microsoft YaHei UI");
            text.FontSize = 11.3;
            text.Foreground = Brush(113, 120, 135);
            text.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(text);

            this.Content = panel;
            // These handlers are attached only after box and mark are assigned, because
            // UpdateVisual dereferences both.
            Checked += delegate { UpdateVisual(); };
            Unchecked += delegate { UpdateVisual(); };
            IsEnabledChanged += delegate { UpdateVisual(); };
            // The default IsChecked is false, so setting it to true raises Checked before the
            // explicit refresh below.
            IsChecked = true;
            UpdateVisual();
        }

        void UpdateVisual()
        {
            // A null (indeterminate) IsChecked counts as unchecked.
            bool selected = IsChecked == true;
            box.Background = selected ? Brush(109, 86, 232) : Brushes.White;
            box.BorderBrush = selected ? Brush(109, 86, 232) : Brush(207, 209, 216);
            // Hidden, unlike Collapsed, keeps the mark's layout space, so the box does not shift
            // when toggled.
            mark.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
            // A disabled option keeps its checked colors and is drawn at 55% opacity.
            this.Opacity = IsEnabled ? 1.0 : 0.55;
        }

        static SolidColorBrush Brush(byte red, byte green, byte blue)
        {
            return new SolidColorBrush(Color.FromRgb(red, green, blue));
        }
    }
}
