/*
 * Carries one address query's result state, query and response times, message and addresses as a
 * list and an int-keyed map; AddressServiceState keeps the last query and response times, both
 * starting at DateTime.MinValue.
 */
using RalriVel.Models;
using System;
using System.Collections.Generic;

namespace RalriVel.Services;

public record AddressQueryState(
    WebResult State,
    DateTime Queried,
    DateTime Responsed,
    string? Message,
    IReadOnlyList<Address>? ByNameList,
    IReadOnlyDictionary<int, Address>? ByIdDict);

public class AddressServiceState
{
    public DateTime AddressLastQueried { set; get; } = DateTime.MinValue;
    public DateTime AddressLastResponsed { set; get; } = DateTime.MinValue;
}
