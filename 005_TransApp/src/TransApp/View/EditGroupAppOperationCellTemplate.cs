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
                            var grid = CommandContext as TransApp.ViewModel.EditGroupWindowVM ??
                                       (CPF.Controls.Window.Windows.FirstOrDefault(a => a is EditGroupWindow)?
                                           .DataContext as TransApp.ViewModel.EditGroupWindowVM);
                            var tempDataApp = (Cell.DataContext as TransApp.ViewModel.BaseAppVM);
                            if (grid==null)
                            {
                                return;
                            }
                            grid.MoveAppUpInGroup(tempDataApp );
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
                            var grid = CommandContext as TransApp.ViewModel.EditGroupWindowVM ??
                                       (CPF.Controls.Window.Windows.FirstOrDefault(a => a is EditGroupWindow)?
                                           .DataContext as TransApp.ViewModel.EditGroupWindowVM);
                            var tempDataApp = (Cell.DataContext as TransApp.ViewModel.BaseAppVM);
                            if (grid==null)
                            {
                                return;
                            }
                            grid.MoveAppDownInGroup(tempDataApp );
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
