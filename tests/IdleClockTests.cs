using Xunit;

namespace CourseDocuments.Tests;

public sealed class IdleClockTests
{
	const long Minute = 60000;

	[Fact]
	public void IdleLimitIsReachedAfterFifteenMinutesWithoutInput()
	{
		var clock = new ReaderIdleClock();
		clock.Reset(0, 100);
		Assert.False(clock.Observe(15 * Minute - 1, 100, true));
		Assert.True(clock.Observe(15 * Minute, 100, true));
		Assert.Equal(15 * Minute, clock.Age(15 * Minute));
	}

	[Fact]
	public void FocusedInputRestartsTheLimitAndTheTickMayWrap()
	{
		var clock = new ReaderIdleClock(TimeSpan.FromMinutes(1));
		clock.Reset(0, uint.MaxValue);
		Assert.False(clock.Observe(50000, 3, true));
		Assert.Equal(0L, clock.Age(50000));
		Assert.False(clock.Observe(50000 + Minute - 1, 3, true));
		Assert.True(clock.Observe(50000 + Minute, 3, true));
	}

	[Fact]
	public void InputWhileUnfocusedIsNotCounted()
	{
		var clock = new ReaderIdleClock(TimeSpan.FromMinutes(1));
		clock.Reset(0, 100);
		Assert.False(clock.Observe(30000, 101, false));
		Assert.Equal(30000L, clock.Age(30000));
		Assert.True(clock.Observe(Minute, 101, true));
	}
}
