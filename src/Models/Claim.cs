/*
 * SQLite row in table "Claim" keyed by Id without AutoIncrement, so the Id set in code is stored
 * as is; EndTime is the only optional time.
 */
using System;
using SQLite;

namespace RalriVel.Models;

[Table("Claim")]
public class Claim
{
	[PrimaryKey]
	public int Id { get; set; }

	public int AddressId { get; set; }
	public DateTime BeginTime { get; set; }
	public DateTime? EndTime { get; set; }
	public DateTime Created { get; set; }
	public DateTime Validity { get; set; }
	public string Pin { get; set; }
	public ClaimSubtype Subtype { get; set; }
	public bool Cancelled { get; set; }
	public string AddressName { get; set; }
	public string Notes { get; set; }
}
