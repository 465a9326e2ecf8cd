using System;
using System.Text.Json.Serialization;

namespace RalriVel.Models;

/// <summary>
/// Token answer of the server's token endpoint; Expires is in UTC.
/// </summary>
public class UserToken
{
	[JsonPropertyName("access_token")]
	public string AccessToken { get; set; }

	[JsonPropertyName("refresh_token")]
	public string RefreshToken { get; set; }

	[JsonPropertyName("expires")]
	public DateTime Expires { get; set; }
}
