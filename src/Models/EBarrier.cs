/*
 * Barrier with a number, an optional group and name, and its cameras; the constructor starts
 * Cameras as an empty list rather than null.
 */
using System.Collections.Generic;

namespace RalriVel.Models;

public class EBarrier
{
	public int Id { get; set; }
	public int Number { get; set; }
	public string GroupName { get; set; }
	public string Name { get; set; }
	public List<Camera> Cameras { get; set; }

	public EBarrier()
	{
		Cameras = new List<Camera>();
	}
}
