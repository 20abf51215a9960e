using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace Mivatix.IO;

/// <summary>
/// Wraps a <see cref="FileStream"/> to provide reactive notifications of read progress and
/// transfer rate without requiring the consumer to poll. Subscribe to the progress, rate and
/// completion notifications (or pass the corresponding callbacks) before reading.
/// </summary>
/// <remarks>
/// Each instance owns at most one <see cref="System.Threading.Timer"/> for rate sampling. The
/// timer is started lazily on the first read — never at construction — so merely opening a file
/// and reading its properties does not create a timer. The timer is stopped and disposed
/// automatically once the stream has read all bytes. If the stream is disposed before all bytes
/// are read (e.g. in a <c>finally</c> block after a fault), the timer is stopped immediately so
/// no background samples are emitted afterwards.
/// </remarks>
public sealed class ProgressReportingFileStream : FileStream
{
	/// <summary>
	/// Each timer tick closes one one-second bucket, so the window holds at most this many seconds
	/// of byte counts for the current-rate figure.
	/// </summary>
	private const int SlidingWindowSeconds = 5; // seconds of samples to keep

	/// <summary>
	/// Holds subscriber handlers with weak references so that the stream never roots an observer.
	/// Each slot owns a strong reference to its callback through the subscription the caller gets
	/// back; the weak reference is only consulted when dispatching and for pruning dead entries.
	/// Callers must keep the returned <see cref="IDisposable"/> alive for as long as they want to
	/// receive events.
	/// </summary>
	private readonly WeakEventRegistry<ProgressChangedEventArgs> _progressRegistry = new();
	private readonly WeakEventRegistry<RateChangedEventArgs>     _rateRegistry     = new();
	private readonly WeakEventRegistry<ReadCompletedEventArgs>   _completedRegistry = new();

	private readonly IProgress<ProgressChangedEventArgs>? _progressReporter;
	private readonly IProgress<RateChangedEventArgs>?     _rateReporter;
	private readonly IProgress<ReadCompletedEventArgs>?   _completedReporter;

	// Throttle: only notify _progressReporter at most once per interval (0 = always notify).
	private readonly long  _progressThrottleTicks;
	private long           _progressLastTicks;

	// Sampling timer — created lazily on the first read, not in the constructor, so merely
	// opening and inspecting a file does not start a timer. Always created and disposed
	// under _timerLock.
	private readonly object         _timerLock = new();
	private Timer?                  _timer;
	private volatile bool           _timerStopped;
	private volatile bool           _disposed;
	private long                    _totalBytesRead;
	private int                     _secondsElapsed;
	private int                     _completedSignaled;   // Interlocked flag — ensures ReadCompleted fires once

	// Rolling-window rate sampling.
	// _bytesInCurrentBucket is written by reader threads (OnBytesRead) and read+reset
	// by the timer tick, so it uses Interlocked. _windowBuckets is only ever touched under
	// a lock on itself, so it needs no Interlocked.
	private long                    _bytesInCurrentBucket;
	/// <summary>
	/// Capacity is one above the window because a tick enqueues before it dequeues, so the count
	/// briefly reaches SlidingWindowSeconds + 1.
	/// </summary>
	private readonly Queue<long>    _windowBuckets = new(SlidingWindowSeconds + 1);

	public ProgressReportingFileStream(
		string                                                              path,
		int                                                                 bufferSize       = 262_144, // 256 KiB
		bool                                                                useAsync         = true,
		IProgress<ProgressReportingFileStream.ProgressChangedEventArgs>?    progress         = null,
		IProgress<ProgressReportingFileStream.RateChangedEventArgs>?        rate             = null,
		IProgress<ProgressReportingFileStream.ReadCompletedEventArgs>?      completed        = null,
		int                                                                 progressIntervalMs = 0 // 0 = every buffer
	) : base(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync)
	{
		_progressReporter      = progress;
		_rateReporter          = rate;
		_completedReporter     = completed;
		// One tick is 100 ns, so 250 ms becomes 2,500,000 ticks. Zero turns the throttle off, and
		// a negative interval also lets every read through, because the elapsed-time check is then
		// always true.
		_progressThrottleTicks = TimeSpan.FromMilliseconds(progressIntervalMs).Ticks;
	}

	/// <summary>
	/// Subscribes a handler to progress notifications. The handler is held behind a
	/// weak reference: the caller must keep the returned <see cref="IDisposable"/> alive for as
	/// long as it wants to receive events, and should dispose it when done. Disposing the
	/// subscription (or the stream) stops further deliveries; the registry also prunes entries
	/// whose handlers were garbage-collected.
	/// </summary>
	public IDisposable SubscribeProgressChanged(Action<ProgressChangedEventArgs> handler) =>
		_progressRegistry.Add(handler);

	public IDisposable SubscribeRateChanged(Action<RateChangedEventArgs> handler) =>
		_rateRegistry.Add(handler);

	public IDisposable SubscribeReadCompleted(Action<ReadCompletedEventArgs> handler) =>
		_completedRegistry.Add(handler);

	private sealed class WeakEventRegistry<TArgs> : IDisposable
	{
		private readonly List<Entry> _entries = [];
		private readonly object _lock = new();
		private bool _disposed;

		public bool IsEmpty { get { lock (_lock) return _entries.Count == 0; } }

		public IDisposable Add(Action<TArgs> handler)
		{
			if (handler == null) throw new ArgumentNullException(nameof(handler));
			var entry = new Entry(new WeakReference<Action<TArgs>>(handler));
			// The subscription holds the only strong reference this registry keeps. If the caller
			// drops it, the handler can be collected and is pruned on the next Raise.
			var token = new Subscription(this, entry, handler);
			entry.Token = token;
			// Once the registry is disposed, the token is still returned but its entry is never
			// added, so the handler never runs. Disposing that token only calls Remove, which does
			// nothing.
			lock (_lock) { if (_disposed) return token; _entries.Add(entry); }
			return token;
		}

		public void Raise(TArgs args)
		{
			Action<TArgs>[] live;
			lock (_lock)
			{
				// With no subscribers this returns before any list is allocated, so raising on an
				// idle stream costs only the lock.
				if (_entries.Count == 0) return;
				var strong = new List<Action<TArgs>>(_entries.Count);
				List<Entry>? dead = null;
				foreach (var entry in _entries)
				{
					if (entry.WeakHandler.TryGetTarget(out var handler))
						strong.Add(handler);
					else
						(dead ??= new List<Entry>()).Add(entry);
				}
				if (dead != null)
					foreach (var entry in dead) _entries.Remove(entry);
				live = strong.ToArray();
			}
			// Handlers run outside the lock on a snapshot. A handler can therefore subscribe or
			// dispose without deadlocking, and such changes only take effect from the next Raise.
			foreach (var handler in live)
				handler(args);
		}

		internal void Remove(Entry entry) { lock (_lock) _entries.Remove(entry); }

		public void Dispose() { lock (_lock) { _entries.Clear(); _disposed = true; } }

		internal sealed class Entry
		{
			public readonly WeakReference<Action<TArgs>> WeakHandler;
			public Subscription? Token;
			public Entry(WeakReference<Action<TArgs>> weakHandler) => WeakHandler = weakHandler;
		}

		internal sealed class Subscription : IDisposable
		{
			private WeakEventRegistry<TArgs>? _registry;
			private Entry? _entry;
			private readonly Action<TArgs> _strongRef;

			public Subscription(WeakEventRegistry<TArgs> registry, Entry entry, Action<TArgs> handler)
			{
				_registry = registry;
				_entry = entry;
				_strongRef = handler;
			}

			public void Dispose()
			{
				// The exchange lets exactly one caller remove the entry. Repeated or concurrent
				// Dispose calls return early.
				var registry = Interlocked.Exchange(ref _registry, null);
				if (registry == null) return;
				registry.Remove(_entry!);
				_entry = null;
			}
		}
	}

	#region Event args and delegate types

	public sealed class ProgressChangedEventArgs : EventArgs
	{
		public ProgressChangedEventArgs(string fileName, long bytesRead, long totalBytes)
		{
			FileName   = fileName;
			BytesRead  = bytesRead;
			TotalBytes = totalBytes;
		}

		public string FileName   { get; }
		public long   BytesRead  { get; }
		public long   TotalBytes { get; }

		/// <summary>Fraction complete, 0.0 – 1.0. Zero when <see cref="TotalBytes"/> is zero.</summary>
		public double Fraction => TotalBytes > 0 ? (double)BytesRead / TotalBytes : 0;

		/// <summary>Percentage complete, 0.0 – 100.0.</summary>
		public double Percentage => Fraction * 100.0;
	}

	public sealed class RateChangedEventArgs : EventArgs
	{
		public RateChangedEventArgs(
			string    fileName,
			int       secondsElapsed,
			float     cumulativeKilobytesPerSecond,
			float     currentKilobytesPerSecond,
			TimeSpan  remaining)
		{
			FileName                     = fileName;
			SecondsElapsed               = secondsElapsed;
			CumulativeKilobytesPerSecond = cumulativeKilobytesPerSecond;
			CurrentKilobytesPerSecond    = currentKilobytesPerSecond;
			Remaining                    = remaining;
		}

		public string   FileName                     { get; }
		/// <summary>Seconds since the first read began.</summary>
		public int      SecondsElapsed               { get; }
		/// <summary>Average speed across the entire transfer so far (KiB/s).</summary>
		public float    CumulativeKilobytesPerSecond { get; }
		/// <summary>Average speed over the last ~<see cref="SlidingWindowSeconds"/> seconds (KiB/s).</summary>
		public float    CurrentKilobytesPerSecond    { get; }
		/// <summary>Estimated time remaining at current speed. <see cref="TimeSpan.Zero"/> if unknown.</summary>
		public TimeSpan Remaining                    { get; }
	}

	public sealed class ReadCompletedEventArgs : EventArgs
	{
		public ReadCompletedEventArgs(string fileName, long bytesRead)
		{
			FileName  = fileName;
			BytesRead = bytesRead;
		}

		public string FileName  { get; }
		/// <summary>Total bytes delivered to the caller.</summary>
		public long   BytesRead { get; }
	}

	#endregion

	#region FileStream overrides

	public override int Read(byte[] array, int offset, int count)
	{
		// The timer starts before the first read so the first second's bytes fall into the first
		// bucket.
		EnsureTimerStarted();
		int bytes = base.Read(array, offset, count);
		OnBytesRead(bytes);
		return bytes;
	}

	public override int Read(Span<byte> buffer)
	{
		EnsureTimerStarted();
		int bytes = base.Read(buffer);
		// Not counted here: base.Read(Span) calls back into Read(byte[]), which counts.
		return bytes;
	}

	/// <summary>Overrides <see cref="Stream.CopyToAsync(Stream, int, CancellationToken)"/> to track progress during bulk copies.</summary>
	public override async Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
	{
		// Reads go through the ReadAsync(Memory) override, so each chunk of a bulk copy updates
		// progress. The rented array can be longer than bufferSize, and each read uses the whole
		// array.
		byte[] buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
		try
		{
			int bytesRead;
			while ((bytesRead = await ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
				await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}

	public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		EnsureTimerStarted();
		int bytes = await base.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
		OnBytesRead(bytes);
		return bytes;
	}

	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		EnsureTimerStarted();
		int bytes = await base.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
		// Not counted here: base.ReadAsync(Memory) calls back into ReadAsync(byte[]), which counts.
		return bytes;
	}

	#endregion

	// Starts the rate-sampling timer on first use, so a stream that is never read
	// never creates a timer or emits rate events.
	private void EnsureTimerStarted()
	{
		// This is a fast path outside the lock and is rechecked inside it, so two first reads
		// racing create only one timer. The _disposed and _timerStopped checks stop a timer from
		// being created after Dispose or after completion.
		if (_timer != null || _disposed || _timerStopped) return;

		lock (_timerLock)
		{
			if (_timer != null || _disposed || _timerStopped) return;
			// The first tick comes after one second and then every second, which is what the
			// per-second KiB figures and the bucket count assume.
			_timer = new Timer(OnTimerTick, null, 1000, 1000);
		}
	}

	private void OnBytesRead(int bytesRead)
	{
		var totalBytes = Length;

		if (bytesRead > 0)
		{
			// Cap at totalBytes — last buffer may exceed the remaining file bytes.
			long totalRead = Math.Min(Interlocked.Add(ref _totalBytesRead, bytesRead), totalBytes);

			// Accumulate into the current rate bucket (read + reset atomically on the timer tick).
			Interlocked.Add(ref _bytesInCurrentBucket, bytesRead);

			var args = new ProgressChangedEventArgs(Name, totalRead, totalBytes);

			bool isFinal = totalRead >= totalBytes;
			long nowTicks = DateTime.UtcNow.Ticks;

			// Always deliver the final notification so callers see that the read is complete.
			// For intermediate notifications, apply the throttle if one is configured.
			if (isFinal || _progressThrottleTicks == 0 || (nowTicks - _progressLastTicks) >= _progressThrottleTicks)
			{
				// The throttle interval is measured from the last notification actually delivered,
				// not from the last read.
				_progressLastTicks = nowTicks;
				_progressRegistry.Raise(args);
				_progressReporter?.Report(args);
			}

			// Completion is raised after the final progress notification, so listeners see 100%
			// before ReadCompleted.
			if (isFinal)
				TryRaiseCompleted(totalRead);
		}
		else
		{
			// A read that returns no bytes is treated as end-of-stream.
			long totalRead = Math.Min(Interlocked.Read(ref _totalBytesRead), totalBytes);
			// For an empty file, the first read returns zero, so completion fires with 0 bytes and
			// no progress notification is ever sent.
			TryRaiseCompleted(totalRead);
		}
	}

	private void OnTimerTick(object? state)
	{
		if (_timerStopped) return; // race: tick fired after stop but before callbacks were cancelled

		try
		{
			// This counts ticks, not reads, so seconds with no reading still count toward the
			// cumulative average.
			int seconds = Interlocked.Increment(ref _secondsElapsed);

			// Capture and reset the per-tick byte counter atomically.
			long bytesThisBucket = Interlocked.Exchange(ref _bytesInCurrentBucket, 0);

			lock (_windowBuckets)
			{
				// The bucket is recorded before the listener check below, so the window is already
				// current if a rate listener subscribes later.
				_windowBuckets.Enqueue(bytesThisBucket);
				if (_windowBuckets.Count > SlidingWindowSeconds)
					_windowBuckets.Dequeue();
			}

			// Skip building and raising rate notifications when nobody listens.
			if (_rateRegistry.IsEmpty && _rateReporter == null) return;

			long totalRead = Interlocked.Read(ref _totalBytesRead);
			long totalBytes = Length;

			// For example, 10,485,760 bytes after 4 ticks gives 10,240 KiB / 4 = 2,560 KiB/s.
			float cumulativeKbs = totalRead / 1024f / Math.Max(1, seconds);

			// Current = total bytes across all buckets / total elapsed across all buckets
			long bucketTotal;
			int  bucketCount;
			lock (_windowBuckets)
			{
				bucketTotal = 0;
				foreach (long b in _windowBuckets) bucketTotal += b;
				bucketCount = _windowBuckets.Count;
			}
			// This divides by the number of buckets held, not by the full window. For example,
			// buckets of 1, 2 and 3 MiB give 6,144 KiB / 3 = 2,048 KiB/s.
			float currentKbs = bucketCount > 0 ? bucketTotal / 1024f / bucketCount : cumulativeKbs;

			// Estimate remaining time from remaining bytes / current rate
			var remaining = TimeSpan.Zero;
			// TimeSpan.FromSeconds throws on values beyond TimeSpan's range, for example when the
			// rate is tiny. Swallowing that leaves the estimate at Zero.
			try
			{
				long remainingBytes = totalBytes - totalRead;
				// For example, 20 MiB left at 2,048 KiB/s gives 20,480 / 2,048 = 10 seconds. A
				// zero rate yields 0, which the event reports as unknown.
				float remainingSeconds = currentKbs > 0 ? remainingBytes / 1024f / currentKbs : 0;
				if (!float.IsNaN(remainingSeconds) && !float.IsInfinity(remainingSeconds))
					remaining = TimeSpan.FromSeconds(remainingSeconds);
			}
			catch { }

			var args = new RateChangedEventArgs(Name, seconds, cumulativeKbs, currentKbs, remaining);
			_rateRegistry.Raise(args);
			_rateReporter?.Report(args);
		}
		catch (ObjectDisposedException)
		{
			// Base stream disposed while the tick was running — safe to ignore.
		}
	}

	private void TryRaiseCompleted(long bytesAtCompletion)
	{
		// Ensure exactly one ReadCompleted regardless of how many paths reach here.
		if (Interlocked.CompareExchange(ref _completedSignaled, 1, 0) != 0) return;

		// The timer is stopped before completion handlers run, so no new ticks are scheduled after
		// ReadCompleted. A tick already in flight is handled by the _timerStopped check.
		StopTimer();

		var args = new ReadCompletedEventArgs(Name, bytesAtCompletion);
		_completedRegistry.Raise(args);
		_completedReporter?.Report(args);
	}

	private void StopTimer()
	{
		// _timerStopped is set first so an in-flight OnTimerTick callback that has already passed
		// its pre-check can still run briefly, but will short-circuit on the next iteration.
		// The timer may be null if no read ever happened (EnsureTimerStarted never ran).
		_timerStopped = true;
		lock (_timerLock)
		{
			// Timer.Dispose does not wait for a callback that is already running, so the
			// _timerStopped flag set above is what silences it.
			_timer?.Dispose();
			_timer = null;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Mark disposed before stopping the timer so EnsureTimerStarted() can never
			// create a timer that StopTimer() misses.
			_disposed = true;
			StopTimer(); // Prevent a leaked timer if the caller aborts before reading all bytes.

			// Drop all subscriber references.
			_progressRegistry.Dispose();
			_rateRegistry.Dispose();
			_completedRegistry.Dispose();
		}

		// The base stream is disposed on both the dispose and finalizer paths. Timer and registry
		// cleanup happens only when disposing is true.
		base.Dispose(disposing);
	}
}
