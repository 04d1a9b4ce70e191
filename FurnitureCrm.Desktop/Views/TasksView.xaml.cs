/*
 * Creates the tasks view with a new TasksViewModel over the given API service.
 */
using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class TasksView : UserControl
{
    public TasksView(ApiService apiService)
    {
        InitializeComponent();
        DataContext = new TasksViewModel(apiService);
    }
}
