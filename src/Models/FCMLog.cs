/*
 * SQLite row in table "FCMLog". CreateDate and CreatedLocal are derived from Created, and
 * CreatedLocal treats an Unspecified Created as UTC.
 */
using System;
using SQLite;

namespace RalriVel.Models;

[Table("FCMLog")]
public class FCMLog {
    [PrimaryKey]
    public int Id { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public bool HighPriority { get; set; }
    public DateTime Created { get; set; }

    public DateTime CreateDate => Created.Date;
    public DateTime CreatedLocal => Created.ToLocalTime();
}
