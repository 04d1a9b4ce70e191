/*
 * Creates the view models for the stock section's five tabs over one ApiService, and starts the
 * matching load when a tab is picked.
 */
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Раздел "Склад": пять вкладок — номенклатура, партии, движения, инвентаризация, отчёты.
    /// </summary>
    public class StockSectionViewModel : ViewModelBase
    {
        public StockSectionViewModel(ApiService apiService, bool isAdmin)
        {
            Nomenclature = new StockViewModel(apiService);
            Lots = new StockLotsViewModel(apiService);
            Movements = new StockMovementsViewModel(apiService);
            // isAdmin is passed to the inventory tab only.
            Inventory = new StockInventoryViewModel(apiService, isAdmin);
            Reports = new StockReportsViewModel(apiService);
        }

        public StockViewModel Nomenclature { get; }
        public StockLotsViewModel Lots { get; }
        public StockMovementsViewModel Movements { get; }
        public StockInventoryViewModel Inventory { get; }
        public StockReportsViewModel Reports { get; }

        public void OnTabSelected(int tabIndex, int reportIndex = 0)
        {
            // Tab 0 has no case because the nomenclature view model loads itself when created and
            // whenever its filters change. Indexes above 4 do nothing. For tab 4, reportIndex
            // defaults to 0, the free-stock report.
            switch (tabIndex)
            {
                case 1: _ = Lots.LoadAsync(); break;
                case 2: _ = Movements.LoadAsync(); break;
                case 3: _ = Inventory.LoadAsync(); break;
                case 4: Reports.OnReportSelected(reportIndex); break;
            }
        }
    }
}
