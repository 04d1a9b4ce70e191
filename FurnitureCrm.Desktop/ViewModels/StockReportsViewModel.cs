/*
 * Holds the five stock reports, all built over one ApiService, and starts loading whichever one is
 * picked in the list.
 */
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// Складские отчёты — по типу "Открыть отчёт" в Excel: слева набор отчётов, справа результат.
    /// </summary>
    public class StockReportsViewModel : ViewModelBase
    {
        private readonly ReportViewModelBase[] _reports;

        public StockReportsViewModel(ApiService api)
        {
            FreeStock = new FreeStockReportViewModel(api);
            Consumption = new ConsumptionReportViewModel(api);
            Purchases = new PurchasesReportViewModel(api);
            DeadStock = new DeadStockReportViewModel(api);
            Forecast = new ForecastReportViewModel(api);
            // Array order is the list index: 0 free stock, 1 consumption, 2 purchases, 3 dead
            // stock, 4 forecast. Reordering here changes what each index opens.
            _reports = new ReportViewModelBase[]
            { FreeStock, Consumption, Purchases, DeadStock, Forecast };
        }

        public FreeStockReportViewModel FreeStock { get; }
        public ConsumptionReportViewModel Consumption { get; }
        public PurchasesReportViewModel Purchases { get; }
        public DeadStockReportViewModel DeadStock { get; }
        public ForecastReportViewModel Forecast { get; }

        /// <summary>Выбор отчёта в списке слева — грузим его данные.</summary>
        public void OnReportSelected(int index)
        {
            // Indexes outside the array, such as -1, are ignored; the load is started without
            // awaiting it.
            if (index >= 0 && index < _reports.Length)
                _ = _reports[index].LoadAsync();
        }
    }
}
