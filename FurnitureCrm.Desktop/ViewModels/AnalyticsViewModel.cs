/*
 * Runs an analytics screen of five tab view models. Each tab loads on its first selection, and
 * again after a period change or a refresh. A period preset maps to a date range, which goes only
 * to tabs 0, 2 and 4. A set of loaded tab indexes records which tabs are current. ReportTable is a
 * tabular report: its fetch calls a delegate supplied by the caller, and Fill sets its content.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// A generic tabular report: columns + rows + a summary line + CSV export.
    /// </summary>
    public class ReportTable : ReportViewModelBase
    {
        /// <summary>
        /// FetchAsync only runs this delegate, so the owner decides what a reload fetches.
        /// </summary>
        private readonly Func<Task> _reload;

        public ReportTable(ApiService api, string exportName, Func<Task> reload) : base(api)
        {
            ExportNameValue = exportName;
            _reload = reload;
        }

        private string ExportNameValue { get; }

        public override string ExportName => ExportNameValue;

        protected override Task FetchAsync() => _reload();

        /// <summary>
        /// Replaces the columns, rows and summary together; rows pass through the base class's
        /// SetRows.
        /// </summary>
        public void Fill(IReadOnlyList<ReportColumn> columns,
                         System.Collections.Generic.IEnumerable<Dictionary<string, object?>> rows,
                         string summary)
        {
            Columns = columns;
            SetRows(rows);
            Summary = summary;
        }
    }

    /// <summary>
    /// Аналітика: фінанси за період + графіки за роками/майстрами/навантаженням/маржею.
    /// 5 вкладок (Огляд / По роках / Майстри / Навантаження / Маржа), кожна — окрема
    /// вью-модель з лінькою завантаженням, щоб не лізти в API на вкладках, які не відкривали.
    /// </summary>
    public class AnalyticsViewModel : ViewModelBase
    {
        private readonly ApiService _api;
        private int _currentTab;
        private string _period = PeriodPresets.Names[0];
        private bool _showPeriod = true;
        /// <summary>
        /// Indexes of tabs already loaded; when OnTabSelected finds an index missing, it starts a
        /// load.
        /// </summary>
        private readonly HashSet<int> _loaded = new();

        public AnalyticsViewModel(ApiService api)
        {
            _api = api;
            Overview = new OverviewAnalyticsViewModel(api);
            Monthly = new MonthlyAnalyticsViewModel(api);
            Staff = new StaffAnalyticsViewModel(api);
            Workload = new WorkloadAnalyticsViewModel(api);
            Margins = new MarginsAnalyticsViewModel(api);
            // Refresh reloads the current tab even if it is already marked loaded.
            RefreshCommand = new RelayCommand(async _ => await LoadTabAsync(_currentTab));
        }

        public OverviewAnalyticsViewModel Overview { get; }
        public MonthlyAnalyticsViewModel Monthly { get; }
        public StaffAnalyticsViewModel Staff { get; }
        public WorkloadAnalyticsViewModel Workload { get; }
        public MarginsAnalyticsViewModel Margins { get; }

        public IReadOnlyList<string> Periods => PeriodPresets.Names;
        public string Period
        {
            get => _period;
            set
            {
                // Assigning the same period returns here, so no reload happens.
                if (!SetProperty(ref _period, value)) return;
                // Only tabs 0, 2 and 4 use the period, so only they become stale. The current tab
                // reloads at once without being awaited; the others reload when next selected.
                _loaded.Remove(0);
                _loaded.Remove(2);
                _loaded.Remove(4);
                _ = LoadTabAsync(_currentTab);
            }
        }

        /// <summary>Контрол періоду показуємо лише на вкладках, де він справді керує даними.</summary>
        public bool ShowPeriod { get => _showPeriod; private set => SetProperty(ref _showPeriod, value); }

        public ICommand RefreshCommand { get; }

        /// <summary>Викликається при зміні вкладки: показати контрол періоду лише де потрібно, підвантажити якщо ще не грузили.</summary>
        public void OnTabSelected(int index)
        {
            _currentTab = index;
            // For example, index 3 (Workload) hides the period control.
            ShowPeriod = index is 0 or 2 or 4;
            if (!_loaded.Contains(index)) _ = LoadTabAsync(index);
        }

        private async Task LoadTabAsync(int index)
        {
            var (from, to) = PeriodPresets.Range(_period);
            // The tab is marked before awaiting, so selecting it again mid-load starts no second
            // load. If the load throws, the tab stays marked until Refresh or a period change.
            _loaded.Add(index);
            // Margins.Table.LoadAsync takes no range, so the range is set on Margins first.
            if (index == 4) Margins.SetPeriod(from, to);
            switch (index)
            {
                case 0: await Overview.LoadAsync(from, to, _period); break;
                case 1: await Monthly.LoadAsync(); break;
                case 2: await Staff.LoadAsync(from, to); break;
                case 3: await Workload.LoadAsync(); break;
                case 4: await Margins.Table.LoadAsync(); break;
            }
        }
    }
}
