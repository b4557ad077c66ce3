using System;
using System.Windows.Threading;

namespace BriroTix.Timers
{
	/// <summary>
	/// Keeps the configured interval in its own field, because Resume temporarily shortens
	/// base.Interval to the time that remained.
	/// </summary>
	public class PausableDispatcherTimer : DispatcherTimer
	{
		private TimeSpan _interval;
		private DateTime _resumeTime = DateTime.MinValue;
		private DateTime _stopTime = DateTime.MinValue;

		public PausableDispatcherTimer()
		{
			this.Tick += OnTicked;
		}
		
		public PausableDispatcherTimer(DispatcherPriority priority) : base(priority)
		{
			this.Tick += OnTicked;
		}

		public PausableDispatcherTimer(DispatcherPriority priority, Dispatcher dispatcher) : base(priority, dispatcher)
		{
			this.Tick += OnTicked;
		}

		public PausableDispatcherTimer(TimeSpan interval, DispatcherPriority priority, EventHandler callback, Dispatcher dispatcher) : base(interval, priority, callback, dispatcher)
		{
			_interval = interval;
			this.Tick += OnTicked;
		}

		/// <summary>
		/// Returns the configured interval, not the possibly shortened one in use.
		/// </summary>
		public new TimeSpan Interval
		{
			get => _interval;
			set => base.Interval = _interval = value;
		}

		public new bool IsEnabled
		{
			get => base.IsEnabled;
			set
			{
				if (value == IsEnabled)
				{
					return;
				}
				
				if (value)
				{
					Start();
				}
				else
				{
					// Stops without recording a pause time, so a later Resume waits a full
					// interval.
					base.Stop();
				}
			}
		}

		public new void Start()
		{
			base.Start();
			_resumeTime = DateTime.Now;
			_stopTime = DateTime.MinValue;
		}
		
		private void OnTicked(object? sender, EventArgs e)
		{
			_resumeTime = DateTime.Now;
			// After a shortened tick, the full interval is restored and the timer restarted, so
			// the next period counts from this tick.
			if (base.Interval == _interval)
			{
				return;
			}

			Stop();
			base.Interval = _interval;
			base.Start();
		}

		public void Pause()
		{
			base.Stop();
			_stopTime = DateTime.Now;
		}

		public void Resume()
		{
			// If Resume is called without a prior Start or tick, timing counts from now.
			if (_resumeTime == DateTime.MinValue)
			{
				_resumeTime = DateTime.Now;
			}
			
			if (_stopTime == DateTime.MinValue)
			{
				base.Interval = _interval;
			}
			else
			{
				// Example: with a 10 s interval, last tick at 0 s and a pause at 4 s, the next
				// tick comes 6 s after Resume.
				base.Interval = _interval - (_stopTime - _resumeTime);
				_resumeTime = DateTime.Now - (_stopTime - _resumeTime);
				_stopTime = DateTime.MinValue;
			}
			
			base.Start();
		}
	}
}
