/*
 * A toggle button whose checked state mirrors its context menu's open state, and which passes its
 * DataContext on to that menu. On click, it scans the menu items for ones that are enabled,
 * visible and actionable. If exactly one such item exists and it has a command, that command runs
 * directly. Otherwise, if any item is visible, the menu opens below the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PDFPlusPlus.Helpers {
    public class DropDownButton : ToggleButton {
        public DropDownButton() {
            // The binding source is the button itself, so IsChecked follows Menu.IsOpen as the
            // menu opens and closes.
            var b = new System.Windows.Data.Binding("Menu.IsOpen");
            b.Source = this;
            this.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, b);
            // The menu follows later DataContext changes here, while OnMenuChanged covers a menu
            // assigned after the context is set.
            DataContextChanged += (sender, args) => {
                if(Menu != null) Menu.DataContext = DataContext;
            };
        }
        /* Specified context menu to be opened on button click  */
        public ContextMenu Menu { get { return (ContextMenu)GetValue(MenuProperty); } set { SetValue(MenuProperty, value); } }
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register("Menu", typeof(ContextMenu), typeof(DropDownButton), new UIPropertyMetadata(null, OnMenuChanged));
        private static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var b = (DropDownButton)d;
            var c = (ContextMenu)e.NewValue;
            if (b.DataContext != null && c != null) {
                c.DataContext = b.DataContext;
            }
        }
        protected override void OnClick() {
            if (Menu != null) {
                // The value -2 means no candidate found yet, -1 means two or more, and any other
                // value is the sole candidate's index.
                int MenuItemCommandExecuteTargetIndex = -2, MenuItemCountVisibleOnly = 0;
                // Every item must be a MenuItem, or the cast throws.
                for (int i = 0; i < Menu.Items.Count; i++) {
                    //Update possible binding <-> change condition for Visibility
                    ((MenuItem)Menu.Items[i]).GetBindingExpression(VisibilityProperty)?.UpdateTarget();
                    if (((MenuItem)Menu.Items[i]).IsEnabled && ((MenuItem)Menu.Items[i]).Visibility == Visibility.Visible) {
                        if ((((MenuItem)Menu.Items[i]).Command != null && ((MenuItem)Menu.Items[i]).Command.CanExecute(((MenuItem)Menu.Items[i]).CommandParameter)) //If command assigned and it CanExecute
                           || ((MenuItem)Menu.Items[i]).Command == null) {                                                                 //If no command
                            if (MenuItemCommandExecuteTargetIndex == -2) {
                                MenuItemCommandExecuteTargetIndex = i;
                            } else {
                                MenuItemCommandExecuteTargetIndex = -1;
                                // Breaking stops the visible count early, but it is already above
                                // zero because each candidate is visible.
                                break;
                            }
                        }
                    }
                    if (((MenuItem)Menu.Items[i]).Visibility == Visibility.Visible) MenuItemCountVisibleOnly++;
                }
                // With A enabled and executable and B disabled, the index is 0 and A's command
                // runs without opening the menu. A sole candidate with no command opens the menu
                // instead.
                if (MenuItemCommandExecuteTargetIndex > -1 && ((MenuItem)Menu.Items[MenuItemCommandExecuteTargetIndex]).Command != null) {
                    ((MenuItem)Menu.Items[MenuItemCommandExecuteTargetIndex]).Command?.Execute(
                        ((MenuItem)Menu.Items[MenuItemCommandExecuteTargetIndex]).CommandParameter);
                } else if (MenuItemCountVisibleOnly > 0) {
                    Menu.PlacementTarget = this;
                    Menu.Placement = PlacementMode.Bottom;
                    Menu.IsOpen = true;
                }
            }
        }
    }
}
