/*
 * Exposes a settable integer number selector.
 */
namespace RalriVel.Infrastructure;

public interface INumSelector
{
    int NumSelector { get; set; }
}
