/*
 * Grid cell with up and down buttons that move the row's app within its group through
 * EditGroupWindowVM. The view model is taken from CommandContext, or else from an open
 * EditGroupWindow's DataContext.
 */
using System.Linq;
using CPF;
using CPF.Controls;

namespace TransApp.View
{
    public class EditGroupAppOperationCellTemplate : DataGridCellTemplate
    {
        protected override void InitializeComponent()
        {
            Classes = "DataGridCell";
            BorderType = BorderType.BorderThickness;
            BorderThickness = new Thickness(0, 0, 1, 0);
            if (IsRootInDesignMode)
            {
                Width = 100;
                Height = 30;
            }
            else
            {
                Width = "100%";
                Height = "100%";
            }

            Children.Add(new Button
            {
                Width = 40,
                MarginLeft = 4,
                Content = "上移",
                Commands =
                {
                    {
                        nameof(Button.Click) , (s, e) =>
                        {
                            var groupVM = CommandContext as TransApp.ViewModel.EditGroupWindowVM ??
                                       (CPF.Controls.Window.Windows.FirstOrDefault(a => a is EditGroupWindow)?
                                           .DataContext as TransApp.ViewModel.EditGroupWindowVM);
                            var appVM = (Cell.DataContext as TransApp.ViewModel.BaseAppVM);
                            if (groupVM==null)
                            {
                                return;
                            }
                            groupVM.MoveAppUpInGroup(appVM );
                        }
                    }
                }
            });
            Children.Add(new Button
            {
                Width = 40,
                MarginLeft = 50,
                Content = "下移",
                Commands =
                {
                    {
                        nameof(Button.Click) , (s, e) =>
                        {
                            var groupVM = CommandContext as TransApp.ViewModel.EditGroupWindowVM ??
                                       (CPF.Controls.Window.Windows.FirstOrDefault(a => a is EditGroupWindow)?
                                           .DataContext as TransApp.ViewModel.EditGroupWindowVM);
                            var appVM = (Cell.DataContext as TransApp.ViewModel.BaseAppVM);
                            if (groupVM==null)
                            {
                                return;
                            }
                            groupVM.MoveAppDownInGroup(appVM );
                        }
                    }
                }
            });
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            T.InitCultureOnLoaded(this);
        }
    }
}
