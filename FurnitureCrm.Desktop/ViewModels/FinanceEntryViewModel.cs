/*
 * Backs one entry dialog that records an income payment, an expense or a salary accrual. The mode
 * passed to the constructor fixes which of these it is. The mode decides which reference lists are
 * fetched in the background at construction, which fields are required on save, and which
 * ApiService create call receives the record. Inputs are kept as bound strings and nullable dates
 * and are parsed only in SaveAsync. Loading and saving failures both go to ErrorMessage, and a
 * successful save raises Saved with no data.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Core.Models;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class FinanceEntryViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;

        // ========== MODE ==========
        public FinanceEntryMode Mode { get; }

        // Bool helpers
        public bool IsIncomeMode => Mode == FinanceEntryMode.Income;
        public bool IsExpenseMode => Mode == FinanceEntryMode.Expense;
        public bool IsSalaryMode => Mode == FinanceEntryMode.Salary;
        /// <summary>
        /// The order number is offered for income and expense; salary records have no order.
        /// </summary>
        public bool IsOrderFieldVisible => Mode != FinanceEntryMode.Salary;

        // ========== REFERENCE DATA ==========
        public ObservableCollection<EmployeeOut> Employees { get; } = new();
        /// <summary>
        /// Filled only in expense mode. In other modes it stays empty and Category remains an empty
        /// string.
        /// </summary>
        public ObservableCollection<string> Categories { get; } = new();
        /// <summary>
        /// These codes are sent unchanged as Income.PaymentType; only income mode uses this choice.
        /// </summary>
        public string[] PaymentTypeOptions { get; } = new[]
        {
            "cash", "card", "transfer", "prepayment", "final"
        };

        // ========== USER INPUTS ==========
        private string _orderIdText = "";
        private string _amountText = "";
        /// <summary>
        /// Shared date field: the payment date for income, the expense date for expense and the
        /// period start for salary. A null value is saved as today.
        /// </summary>
        private DateTime? _date = DateTime.Today;
        private string _paymentType = "cash";
        private string _category = "";
        private string _description = "";
        private string? _comment;
        /// <summary>
        /// Salary period end; a null value is saved as today.
        /// </summary>
        private DateTime? _periodEnd = DateTime.Today;
        /// <summary>
        /// Salary payment date. It stays null until picked, and a null value is sent as null rather
        /// than defaulting to today.
        /// </summary>
        private DateTime? _paymentDate;
        private EmployeeOut? _selectedEmployee;
        /// <summary>
        /// Sent only with a salary record.
        /// </summary>
        private bool _isPaid;

        public string Title
        {
            get
            {
                // Any mode value other than the three handled gives an empty title.
                return Mode switch
                {
                    FinanceEntryMode.Income => "Новая оплата",
                    FinanceEntryMode.Expense => "Новый расход",
                    FinanceEntryMode.Salary => "Начисление зарплаты",
                    _ => ""
                };

            }
        }

        public string OrderIdText
        {
            get => _orderIdText;
            set => SetProperty(ref _orderIdText, value);
        }

        public string AmountText
        {
            get => _amountText;
            set => SetProperty(ref _amountText, value);
        }

        public DateTime? Date
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }
        public DateTime? PeriodEnd
        {
            get => _periodEnd;
            set => SetProperty(ref _periodEnd, value);
        }

        public DateTime? PaymentDate
        {
            get => _paymentDate;
            set => SetProperty(ref _paymentDate, value);
        }

        public string PaymentType
        {
            get => _paymentType;
            set => SetProperty(ref _paymentType, value);
        }

        public string Category
        {
            get => _category;
            set => SetProperty(ref _category, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string? Comment
        {
            get => _comment;
            set => SetProperty(ref _comment, value);
        }

        public EmployeeOut? SelectedEmployee
        {
            get => _selectedEmployee;
            set => SetProperty(ref _selectedEmployee, value);
        }

        public bool IsPaid
        {
            get => _isPaid;
            set => SetProperty(ref _isPaid, value);
        }
        // ========== STATE ==========
        private string _errorMessage = "";
        private bool _isSaving;

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        // ========== COMMANDS ==========
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // ========== EVENTS ==========
        public event EventHandler? Saved;
        public event EventHandler? Cancelled;

        // ========== CONSTRUCTOR ==========
        public FinanceEntryViewModel(ApiService apiService, FinanceEntryMode mode)
        {
            _apiService = apiService;
            Mode = mode;

            // The can-execute check is false while a save is running.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
            CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));

            // Загрузка справочников
            _ = LoadReferenceDataAsync();
        }

        // ========== LIFECYCLE ==========
        private async System.Threading.Tasks.Task LoadReferenceDataAsync()
        {
            // Started by the constructor without awaiting, so the dialog can be used before the
            // lists arrive. A failure only sets ErrorMessage, which the next save attempt clears.
            try
            {
                // Сотрудники — для зарплаты и расходов с привязкой
                if (Mode == FinanceEntryMode.Expense || Mode == FinanceEntryMode.Salary)
                {
                    // Employees are fetched in expense and salary modes; income mode skips both
                    // fetches.
                    var emps = await _apiService.GetEmployeesAsync();
                    Employees.Clear();
                    foreach (var emp in emps)
                        Employees.Add(emp);
                }

                // Категории расходов (для режима расходов)
                if (Mode == FinanceEntryMode.Expense)
                {
                    // After the list is filled, the first category becomes the default. An empty
                    // result leaves Category unchanged.
                    var cats = await _apiService.GetExpenseCategoriesAsync();
                    Categories.Clear();
                    foreach (var cat in cats)
                        Categories.Add(cat);

                    // Дефолтная категория
                    if (Categories.Count > 0)
                        Category = Categories[0];
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Не удалось загрузить справочники: {ex.Message}";
            }
        }

        // ========== SAVE ==========
        private async System.Threading.Tasks.Task SaveAsync()
        {
            // Parse inputs (decimal с поддержкой запятой)
            ErrorMessage = "";
            // The amount is checked first. Text that fails TryParseDecimal, zero or a negative
            // value stops the save. For example, "1500,50" passes as 1500.50, while "0" and "-20"
            // are rejected.
            if (!InputParsing.TryParseDecimal(AmountText, out var amount) || amount <= 0)
            {
                ErrorMessage = "Укажите корректную сумму";
                return;
            }
            // Uses plain int.TryParse: "17" gives 17, and empty or non-numeric text gives null. In
            // expense mode a null just saves the expense without an order; only income mode
            // rejects it below.
            int? orderId = OrderIdText is string orderIdStr && int.TryParse(orderIdStr, out var parsedOrderId) ? parsedOrderId : null;

            // Income must be tied to an order.
            if (Mode == FinanceEntryMode.Income && !orderId.HasValue)
            {
                ErrorMessage = "Укажите номер заказа";
                return;
            }

            if (Mode == FinanceEntryMode.Expense && string.IsNullOrWhiteSpace(Description))
            {
                ErrorMessage = "Укажите описание расхода";
                return;
            }

            // Salary needs an employee; for an expense the employee is optional.
            if (Mode == FinanceEntryMode.Salary && SelectedEmployee == null)
            {
                ErrorMessage = "Выберите сотрудника";
                return;
            }

            try
            {
                // Set only after validation passes and cleared by the finally on every path.
                IsSaving = true;
                switch (Mode)
                {
                    case FinanceEntryMode.Income:
                        // orderId is non-null here because income mode was validated above. All
                        // dates are sent as yyyy-MM-dd strings.
                        await _apiService.CreateIncomeAsync(new Income
                        {
                            OrderId = orderId!.Value,
                            Amount = amount,
                            PaymentDate = (Date ?? DateTime.Today).ToString("yyyy-MM-dd"),
                            PaymentType = PaymentType,
                            Comment = Comment
                        });
                        break;

                    case FinanceEntryMode.Expense:
                        // Description is trimmed. OrderId and EmployeeId stay null when nothing
                        // was entered or chosen.
                        await _apiService.CreateExpenseAsync(new Expense
                        {
                            Amount = amount,
                            ExpenseDate = (Date ?? DateTime.Today).ToString("yyyy-MM-dd"),
                            Category = Category,
                            Description = Description.Trim(),
                            OrderId = orderId,
                            EmployeeId = SelectedEmployee?.Id,
                            Comment = Comment
                        });
                        break;

                    case FinanceEntryMode.Salary:
                        // SelectedEmployee is non-null here because of the salary check above.
                        // Date serves as the period start.
                        await _apiService.CreateSalaryAsync(new Salary
                        {
                            EmployeeId = SelectedEmployee!.Id,
                            Amount = amount,
                            PeriodStart = (Date ?? DateTime.Today).ToString("yyyy-MM-dd"),
                            PeriodEnd = (PeriodEnd ?? DateTime.Today).ToString("yyyy-MM-dd"),
                            PaymentDate = PaymentDate?.ToString("yyyy-MM-dd"),
                            IsPaid = IsPaid,
                            Comment = Comment
                        });
                        break;
                }

                // Reached only when the create call returned without throwing; its result is not
                // examined.
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Saved is not raised, so the dialog keeps the entered values along with the
                // message.
                ErrorMessage = $"Ошибка сохранения: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
