namespace RalriVel.Models;

/// <summary>
/// A barrier camera as the address payload sends it. Password is encrypted ("base64;base64iv") and
/// is decrypted by VideoService before use.
/// </summary>
public class Camera
{
	public int Id { get; set; }
	public string Name { get; set; }
	public string Host { get; set; }
	public string Login { get; set; }
	public string Password { get; set; }

	/// <summary>
	/// Address of a camera API method on Host, e.g. "http://host/snapshot?resolution=640x480"; a null
	/// resolution leaves the camera's own.
	/// </summary>
	public string GetUri(string method, string resolution)
	{
		var uri = $"{Host?.TrimEnd('/')}/{method}";
		return resolution is null ? uri : $"{uri}?resolution={resolution}";
	}

	/// <summary>
	/// Same as GetUri(method, resolution), with the frame rate of a stream.
	/// </summary>
	public string GetUri(string method, string resolution, int videoRate)
	{
		var uri = GetUri(method, resolution);
		return $"{uri}{(resolution is null ? '?' : '&')}fps={videoRate}";
	}
}
