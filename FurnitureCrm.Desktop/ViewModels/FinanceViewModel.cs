/*
 * Drives the finance screen for a date range that starts on the first day of the current month and
 * ends today. LoadAllAsync fetches a summary, then the income, expense and salary lists, one after
 * another for that range. It runs again when either date changes, after an entry dialog returns
 * true, and after a delete or mark-paid call. IsAdmin is fixed at construction. It gates the
 * salary commands through can-execute checks and the delete and mark-paid handlers through early
 * returns. Errors are reported in DialogService dialogs.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class FinanceViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;

        /// <summary>
        /// Read by two can-execute checks and by the delete and mark-paid handlers.
        /// </summary>
        public bool IsAdmin { get; }

        // ========== Период ==========
        private DateTime _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// Together with the from date on the first of the month, the default range on the 17th
        /// covers days 1 to 17 of that month.
        /// </summary>
        private DateTime _toDate = DateTime.Today;

        public DateTime FromDate
        {
            get => _fromDate;
            set
            {
                // Each change starts a reload without awaiting it, so changing both dates starts
                // two loads that can finish in either order; only the latest one fills the screen.
                if (SetProperty(ref _fromDate, value))
                    _ = LoadAllAsync();
            }
        }

        public DateTime ToDate
        {
            get => _toDate;
            set
            {
                // Same pattern as FromDate: a reload starts only when the value actually changes.
                if (SetProperty(ref _toDate, value))
                    _ = LoadAllAsync();
            }
        }

        // ========== Loading ==========
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        // ========== Сводка ==========
        private decimal _totalIncome;
        private decimal _totalExpenses;
        private decimal _totalSalaries;
        private decimal _profit;
        private int _ordersCount;
        private decimal _avgOrderValue;

        public decimal TotalIncome
        {
            get => _totalIncome;
            set => SetProperty(ref _totalIncome, value);
        }

        public decimal TotalExpenses
        {
            get => _totalExpenses;
            set => SetProperty(ref _totalExpenses, value);
        }

        public decimal TotalSalaries
        {
            get => _totalSalaries;
            set => SetProperty(ref _totalSalaries, value);
        }

        public decimal Profit
        {
            get => _profit;
            set => SetProperty(ref _profit, value);
        }

        public int OrdersCount
        {
            get => _ordersCount;
            set => SetProperty(ref _ordersCount, value);
        }

        public decimal AvgOrderValue
        {
            get => _avgOrderValue;
            set => SetProperty(ref _avgOrderValue, value);
        }

        // ========== Списки ==========
        public System.Collections.ObjectModel.ObservableCollection<Income> IncomeList { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<Expense> ExpenseList { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<Salary> SalaryList { get; } = new();

        // ========== Команды ==========
        public ICommand RefreshCommand { get; }
        public ICommand AddIncomeCommand { get; }
        public ICommand DeleteIncomeCommand { get; }
        public ICommand AddExpenseCommand { get; }
        public ICommand DeleteExpenseCommand { get; }
        public ICommand AddSalaryCommand { get; }
        public ICommand MarkSalaryPaidCommand { get; }

        public FinanceViewModel(ApiService apiService, bool isAdmin)
        {
            _apiService = apiService;
            IsAdmin = isAdmin;

            RefreshCommand = new RelayCommand(async _ => await LoadAllAsync());
            AddIncomeCommand = new RelayCommand(_ => AddEntry(FinanceEntryMode.Income));
            DeleteIncomeCommand = new RelayCommand<Income>(async income => await DeleteIncomeAsync(income));
            AddExpenseCommand = new RelayCommand(_ => AddEntry(FinanceEntryMode.Expense));
            DeleteExpenseCommand = new RelayCommand<Expense>(async expense => await DeleteExpenseAsync(expense));
            // Adding a salary and marking one paid are disabled for non-admins through
            // can-execute. The delete commands have no can-execute check and rely on their
            // handlers returning early.
            AddSalaryCommand = new RelayCommand(_ => AddEntry(FinanceEntryMode.Salary), _ => IsAdmin);
            MarkSalaryPaidCommand = new RelayCommand<Salary>(async salary => await MarkSalaryPaidAsync(salary), _ => IsAdmin);

            // The first load starts from the constructor without being awaited.
            _ = LoadAllAsync();
        }

        // ========== Загрузка ==========
        private async Task LoadAllAsync()
        {
            // Token for this load, checked after every request and in finally.
            var load = StartLoad();
            try
            {
                IsLoading = true;
                // Load summary
                var summary = await _apiService.GetFinanceSummaryAsync(FromDate, ToDate);
                // A superseded load returns after any request. It may already have updated the
                // summary or some lists, leaving the rest to the newer load.
                if (!IsLatestLoad(load)) return;
                // A null summary keeps the totals from the previous load.
                if (summary != null)
                {
                    TotalIncome = summary.TotalIncome;
                    TotalExpenses = summary.TotalExpenses;
                    TotalSalaries = summary.TotalSalaries;
                    Profit = summary.Profit;
                    OrdersCount = summary.OrdersCount;
                    AvgOrderValue = summary.AvgOrderValue;
                }

                // Load Income list
                var incomes = await _apiService.GetIncomeAsync(FromDate, ToDate);
                if (!IsLatestLoad(load)) return;
                // Each list is cleared and refilled in place. The four requests run one after
                // another, not in parallel.
                IncomeList.Clear();
                foreach (var i in incomes)
                    IncomeList.Add(i);

                // Load Expense list
                var expenses = await _apiService.GetExpensesAsync(FromDate, ToDate);
                if (!IsLatestLoad(load)) return;
                ExpenseList.Clear();
                foreach (var e in expenses)
                    ExpenseList.Add(e);

                // Load Salary list
                var salaries = await _apiService.GetSalariesAsync(FromDate, ToDate);
                if (!IsLatestLoad(load)) return;
                SalaryList.Clear();
                foreach (var s in salaries)
                    SalaryList.Add(s);
            }
            catch (Exception ex)
            {
                // An exception in any step skips the lists after it, so those may still show data
                // from the previous load.
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка загрузки финансовых данных:\n{ex.Message}",
                    "Ошибка");
            }
            finally
            {
                // Only the latest load clears the flag, so a late older load cannot hide the
                // indicator of one still running.
                if (IsLatestLoad(load)) IsLoading = false;
            }
        }
        // ========== Добавление записи ==========
        private void AddEntry(FinanceEntryMode mode)
        {
            // The entry dialog is modal and owned by the application's first window. Data reloads
            // only when it returns true.
            var window = new FinanceEntryWindow(_apiService, mode)
            {
                Owner = System.Windows.Application.Current.Windows[0]
            };

            if (window.ShowDialog() == true)
            {
                _ = LoadAllAsync();
            }
        }

        // ========== Удаление ==========
        private async Task DeleteIncomeAsync(Income? income)
        {
            // Null rows and non-admins return before the confirmation, so nothing is asked or
            // sent.
            if (income == null || !IsAdmin) return;

            // The prompt shows the record number and amount; answering no returns without any
            // request.
            bool ok = await DialogService.ShowConfirmAsync(
                            DialogService.MainIdentifier,
                           $"Удалить оплату #{income.Id} на сумму {income.Amount} ₽?",
                            "Подтверждение");

            if (!ok) return;

            try
            {
                await _apiService.DeleteIncomeAsync(income.Id);

                // The reload starts only after the delete call has returned.
                await LoadAllAsync();
            }
            catch (Exception ex)
            {
                // LoadAllAsync reports its own load errors, so this dialog covers a failed delete
                // call.
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка удаления оплаты:\n{ex.Message}",
                    "Ошибка");
            }
        }

        private async Task DeleteExpenseAsync(Expense? expense)
        {
            // Same guards as for income: a null row or a non-admin returns before any prompt.
            if (expense == null || !IsAdmin) return;

            bool ok = await DialogService.ShowConfirmAsync(
                DialogService.MainIdentifier,
                $"Удалить расход #{expense.Id} на сумму {expense.Amount} ₽?",
                "Подтверждение");

            if (!ok) return;

            try
            {
                await _apiService.DeleteExpenseAsync(expense.Id);

                await LoadAllAsync();
            }
            catch (Exception ex)
            {
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка удаления расхода:\n{ex.Message}",
                    "Ошибка");
            }
        }

        private async Task MarkSalaryPaidAsync(Salary? salary)
        {
            // Unlike deletion, no confirmation is asked, and the paid date sent is always today's
            // date.
            if (salary == null || !IsAdmin) return;

            try
            {
                await _apiService.MarkSalaryPaidAsync(salary.Id, DateTime.Today);

                // Reloads so the salary list and the summary reflect the new payment state.
                await LoadAllAsync();
            }
            catch (Exception ex)
            {
                await DialogService.ShowErrorAsync(DialogService.MainIdentifier,
                    $"Ошибка отметки о выплате:\n{ex.Message}",
                    "Ошибка");
            }
        }
    }
}
