using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Создание и редактирование клиента, со списком его заказов.
/// </summary>
public partial class ClientEditWindow : Window
{
    public ClientEditWindow(ApiService apiService, Client? existingClient, string currentUserRole)
    {
        InitializeComponent();
        // A null existingClient means a new client is being created.
        var vm = new ClientEditViewModel(apiService, existingClient);
        DataContext = vm;

        vm.Saved += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        vm.Cancelled += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
        // The view model does not know the role; the window keeps it for the order editor. This
        // window is modal itself, so it owns the order window.
        vm.OrderRequested += (_, order) =>
        {
            var window = new OrderEditWindow(apiService, order, currentUserRole)
            {
                Owner = this
            };
            window.ShowDialog();
        };
    }
}
