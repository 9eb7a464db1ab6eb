/*
 * Gives a range one of two states: Ready or Blocked.
 */
namespace PhotoSafe.Core.Ranges;

public enum RangeStatus
{
    Ready,
    Blocked,
}
