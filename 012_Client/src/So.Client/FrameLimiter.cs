using System.Diagnostics;
using SDL;

namespace So.Client;

/// <summary>An absolute-schedule frame cap: a sleep that lands late is caught up by the next frame, not added to it.</summary>
internal sealed class FrameLimiter
{
	private readonly Stopwatch _clock;

	private double _next;

	/// <summary>The cap in frames per second; zero or less means no cap.</summary>
	public int Fps { get; }

	public FrameLimiter(int fps)
	{
		_clock = Stopwatch.StartNew();
		Fps = fps;
	}

	public void Wait()
	{
		if (Fps <= 0)
		{
			return;
		}
		double target = 1.0 / Fps, now = _clock.Elapsed.TotalSeconds;
		// The first call, or falling more than four frames behind, restarts the schedule instead
		// of skipping sleeps to catch up; at 60 fps that is about 67 ms.
		if (_next <= 0 || now - _next > target * 4)
		{
			_next = now;
		}
		// Stepping from _next, not from now, keeps the schedule absolute.
		_next += target;
		double left = _next - now;
		if (left > 0)
		{
			SDL3.SDL_DelayPrecise((ulong)(left * 1e9));
		}
	}
}
