namespace CourseDocuments;

/// <summary>
/// Tracks how long the reader has gone without input. lastInputTick is the system-wide 32-bit
/// GetLastInputInfo tick; a change counts as activity only while the reader is focused, and only
/// inequality is compared, so the tick wrapping around does not matter.
/// </summary>
internal sealed class ReaderIdleClock(TimeSpan limit)
{
  long lastActive;
  uint lastTick;
  public ReaderIdleClock() : this(TimeSpan.FromMinutes(15)) { }
  public void Reset(long nowMs, uint lastInputTick) { lastActive = nowMs; lastTick = lastInputTick; }
  /// <summary>True once the idle time has reached the limit.</summary>
  public bool Observe(long nowMs, uint lastInputTick, bool focused)
  {
    if (lastInputTick != lastTick)
    {
      lastTick = lastInputTick;
      if (focused) lastActive = nowMs;
    }
    return Age(nowMs) >= (long)limit.TotalMilliseconds;
  }
  /// <summary>Milliseconds since the last counted input, as sent in idleForMs.</summary>
  public long Age(long nowMs) => Math.Max(0, nowMs - lastActive);
}
