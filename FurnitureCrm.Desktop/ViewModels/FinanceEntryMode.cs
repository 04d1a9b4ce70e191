namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>Вид новой финансовой записи.</summary>
    public enum FinanceEntryMode
    {
        /// <summary>Оплата по заказу.</summary>
        Income,
        /// <summary>Расход.</summary>
        Expense,
        /// <summary>Начисление зарплаты.</summary>
        Salary
    }
}
