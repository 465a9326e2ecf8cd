using RalriVel.ViewModels;
using System.Text.Json.Serialization;

namespace RalriVel.Services;

public class AppState
{
    public string CurrentTheme { get; set; }

    /// <summary>
    /// Приложение запущено в тестовом режиме
    /// </summary>
    public bool IsTesting { get; set; }

    /// <summary>
    /// Открыт новый курс, может неаствительность старых таймеров
    /// </summary>
    [JsonIgnore]
    public bool IsNewCourse { get; set; }

    /// <summary>
    /// Default resolution setting; meaning of the value depends on the consumer.
    /// </summary>
    public int Resolution { get; set; } = (int)VideoResolution.Medium;

    /// <summary>
    /// Default video rate used until the user changes it.
    /// </summary>
    public int VideoRate { get; set; } = 15;

    public bool AutoRefresh { get; set; } = true;

    /// <summary>
    /// Empty string means no saved form.
    /// </summary>
    public string CurrentForm { get; set; } = string.Empty;

    /// <summary>
    /// Состояние аунтефикации по телефону
    /// </summary>
    public string LoginState { get; set; } = string.Empty;

    #region Подсостояние сервисов

    /// <summary>
    /// Состояние службы обмена адресов
    /// </summary>
    public AddressServiceState AddressServiceState { get; set; } = new();

    /// <summary>
    /// Состояние службы заявок
    /// </summary>
    public ClaimServiceState ClaimServiceState { get; set; } = new();

    /// <summary>
    /// Состояние сервис-события по таймеру
    /// </summary>
    public NotificationServiceState NotificationServiceState { get; set; } = new();

    #endregion

    #region Подсостояние view models

    /// <summary>
    /// View-model substates are serialised together with the app state and start with fresh
    /// defaults.
    /// </summary>
    public MainViewState MainViewState { get; set; } = new MainViewState();
    public ClaimsViewState ClaimsViewState { get; set; } = new ClaimsViewState();
    public FinanceViewState FinanceViewState { get; set; } = new FinanceViewState();
    #endregion
}
