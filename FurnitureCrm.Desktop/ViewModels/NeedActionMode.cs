namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Что делает окно действия по потребности в материале.</summary>
public enum NeedActionMode
{
    /// <summary>Отметить заказ у поставщика.</summary>
    Order,
    /// <summary>Принять поступивший материал.</summary>
    Receive,
    /// <summary>Выдать в работу.</summary>
    Issue,
    /// <summary>Взять со склада.</summary>
    FromStock
}
