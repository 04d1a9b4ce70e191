using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class ClientsView : UserControl
{
    public ClientsView(ApiService apiService, string currentUserRole)
    {
        InitializeComponent();
        // The role is handed on to the client editor, which needs it for opening orders.
        DataContext = new ClientsViewModel(apiService, currentUserRole);
    }
}
