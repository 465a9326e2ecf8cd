using SQLite;

namespace RalriVel.Models;

/// <summary>
/// One stored application value, keyed by Id (see AppPropertyInd).
/// </summary>
[Table("AppProperty")]
public class AppProperty
{
	[PrimaryKey]
	public int Id { get; set; }
	public string StringValue { get; set; }
	public int IntValue { get; set; }
	public double DoubleValue { get; set; }
}

/// <summary>
/// Ids of AppProperty rows. Id 1 holds the base token; UserData (2) is the address JSON of the
/// signed-in user.
/// </summary>
public enum AppPropertyInd
{
	UserData = 2,
	State = 3,
}
