using RalriVel.Models;

namespace RalriVel.Services;

/// <summary>
/// Состояние запроса заявок с сервера
/// </summary>
/// <param name="State">Состояние результата</param>
/// <param name="Queried">Дата последнего запроса</param>
/// <param name="Responsed">Дата последнего ответа</param>
/// <param name="Message">Сообщение Web сервера</param>
/// <param name="SortedList">Отсортированный по дате список заявок</param>
/// <param name="ByIdDict">Словарь по Id заявки</param>
public record ClaimQueryState(WebResult State, DateTime Queried, DateTime Responsed, string Message,
    IReadOnlyList<Claim> SortedList, IReadOnlyDictionary<int, Claim> ByIdDict);

/// <summary>
/// Состояние запуска задачи заявки
/// </summary>
/// <param name="State">Состояние результата</param>
/// <param name="Message">Сообщение Web сервера</param>
/// <param name="Value">Заявка</param>
public record ClaimRunState(WebResult State, string Message, Claim Value);
