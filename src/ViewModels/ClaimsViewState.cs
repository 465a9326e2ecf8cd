namespace RalriVel.ViewModels;

/// <summary>
/// Расширяющий класс State 
/// </summary>
public class ClaimsViewState
{
    /// <summary>Последние отфильтрованные адреса</summary>
    public List<int> LastAddresses { get; set; } = [];

    /// <summary>Последние получаемые заявки ВУ</summary>
    public List<string> LastCars { get; set; } = [];
}
