/*
 * Decides when tag values are persisted. Create picks a strategy from the definition's LogType:
 * periodic, delta or change. It returns null for other types or invalid settings. Callers pass
 * each reading to UpdateValue with a changed flag, and the logger calls the PersistValue delegate
 * whenever its rule is met. PeriodicLogger uses a one-shot timer aligned to multiples of the
 * period counted from midnight UTC, and it locks on itself so that updates, timer callbacks,
 * StopLogging and Dispose do not interleave.
 */
#region Using Directives

using System;
using System.Threading;

#endregion

namespace Awesome
{
	public abstract class TagLogger : IDisposable
	{
		protected Data.TagDefinition Tag { get; set; }
		protected PersistValueMethod PersistValue { get; set; }

		public static TagLogger Create(Data.TagDefinition definition, PersistValueMethod persistValue)
		{
			switch (definition.LogType)
			{
				case Data.LogType.PeriodicLogging: return PeriodicLogger.CheckAndCreate(definition, persistValue);
				case Data.LogType.DeltaLogging: return DeltaLogger.CheckAndCreate(definition, persistValue);
				case Data.LogType.ChangeLogging: return ChangeLogger.CheckAndCreate(definition, persistValue);
				default: return null;
			}
		}

		public abstract void UpdateValue(object value, DateTime timeUtc, bool changed);

		public virtual void StopLogging()
		{
		}

		public virtual void Dispose()
		{
			// Drops the references to the definition and the persist delegate.
			Tag = null;
			PersistValue = null;
		}
	}

	public class PeriodicLogger : TagLogger
	{
		protected Timer _periodTimer;
		protected object _currentValue;
		private DateTime? _lastLogged;

		internal static TagLogger CheckAndCreate(Data.TagDefinition definition, PersistValueMethod persistValue)
		{
			// The period must be positive because GetDueTime and GetLogTime divide time by it.
			if (definition.LogValue == null || definition.LogValue <= 0)
			{
				Log.Error("Invalid log value for a periodic logger. TagId: " + definition.Id);
				return null;
			}

			var logger = new PeriodicLogger();
			logger.Tag = definition;
			logger.PersistValue = persistValue;
			return logger;
		}

		public override void UpdateValue(object value, DateTime timeUtc, bool changed)
		{
			// Once a value is held, unchanged readings are ignored; the first reading after
			// creation or StopLogging is always taken.
			bool valueChanged = changed || _currentValue == null;
			if (!valueChanged) { return; }

			lock (this)
			{
				// With no timer running, the old value is flushed at the start of the current
				// period before it is replaced, and a one-shot timer is armed for the next
				// boundary.
				if (_periodTimer == null)
				{
					LogCurrentValue();
					_periodTimer = new Timer(PeriodicLogValue, null, GetDueTime(), Timeout.Infinite);
				}
				_currentValue = value;
			}
		}

		private void LogCurrentValue()
		{
			// There is nothing to flush before the timer has logged once, or after a reset.
			if (_lastLogged == null || _currentValue == null) { return; }
			DateTime logTime = GetPreviousLogTime();
			// Skips a period boundary that has already been logged, so it is not written twice.
			if (logTime <= _lastLogged) { return; }

			_lastLogged = logTime;
			PersistValue(_currentValue, logTime);
		}

		private void PeriodicLogValue(object state)
		{
			try
			{
				lock (this)
				{
					// StopLogging or Dispose may have stopped the timer while this call waited.
					if (_periodTimer == null) { return; }
					// The timestamp is rounded to the nearest period boundary because the timer
					// may fire slightly early or late.
					_lastLogged = GetLogTime();
					PersistValue(_currentValue, _lastLogged.Value);
					// The timer is not rearmed here; only the next changed value starts it again,
					// so a steady value is not logged again.
					StopTimer();
				}
			}
			catch (Exception exc)
			{
				Log.Error("Error logging tag value of {0} periodically", exc, Tag.Id);
			}
		}

		protected int GetDueTime()
		{
			// Example: with a 60 s period at 00:10:25 UTC, millisecs is 60000, diff is 625000 %
			// 60000 = 25000, and the timer is due in 35000 ms, at 00:11:00. Periods shorter than 1
			// ms are raised to 1 ms.
			int millisecs = Math.Max(1, (int)(Tag.LogValue.Value * 1000));
			int diff = (int)DateTime.UtcNow.Subtract(DateTime.UtcNow.Date).TotalMilliseconds;
			diff %= millisecs;
			return millisecs - diff;
		}

		protected DateTime GetLogTime()
		{
			DateTime nowUtc = DateTime.UtcNow;
			var timeFrame = TimeSpan.FromSeconds(Tag.LogValue.Value);
			long ticksIntoFrame = nowUtc.Ticks % timeFrame.Ticks;
			// Example: with a 60 s period, 12:00:40 is 40 s into the frame, which is more than 30,
			// so it becomes 12:01:00; 12:00:20 becomes 12:00:00.
			bool isCloserToNextFrame = ticksIntoFrame > timeFrame.Ticks / 2;
			long ticksToAdd = isCloserToNextFrame ? timeFrame.Ticks : 0;
			long newTicks = nowUtc.Ticks + ticksToAdd - ticksIntoFrame;
			return new DateTime(newTicks, nowUtc.Kind);
		}

		private DateTime GetPreviousLogTime()
		{
			DateTime nowUtc = DateTime.UtcNow;
			var timeFrame = TimeSpan.FromSeconds(Tag.LogValue.Value);
			long ticksIntoFrame = nowUtc.Ticks % timeFrame.Ticks;
			// Always rounds down to the start of the current period.
			long newTicks = nowUtc.Ticks - ticksIntoFrame;
			return new DateTime(newTicks);
		}

		protected void StopTimer()
		{
			if (_periodTimer != null) { _periodTimer.Dispose(); }
			_periodTimer = null;
		}

		/// <summary>
		/// Flushes first, then clears the value and the last-logged time, so the next update starts
		/// over.
		/// </summary>
		public override void StopLogging()
		{
			// Flushes first, then resets so the next update counts as new. The lock keeps a
			// pending timer call out until then.
			lock (this)
			{
				LogCurrentValue();
				StopTimer();
				_currentValue = null;
				_lastLogged = null;
				base.StopLogging();
			}
		}

		public override void Dispose()
		{
			lock (this)
			{
				LogCurrentValue();
				StopTimer();
				base.Dispose();
			}
		}
	}

	public class DeltaLogger : TagLogger
	{
		private double? _lastNumber;

		internal static TagLogger CheckAndCreate(Data.TagDefinition definition, PersistValueMethod persistValue)
		{
			if (definition.LogValue == null || definition.LogValue <= 0)
			{
				Log.Error("Invalid log value for a delta logger. TagId: " + definition.Id);
				return null;
			}

			// Bool and string tags are rejected because the delta check converts every value to
			// double.
			if (definition.IsBool || definition.IsString)
			{
				Log.Error("Invalid data type for a delta logger: TagId: " + definition.Id);
				return null;
			}

			var logger = new DeltaLogger();
			logger.Tag = definition;
			logger.PersistValue = persistValue;
			return logger;
		}

		public override void UpdateValue(object value, DateTime timeUtc, bool changed)
		{
			// Unchanged readings are skipped once a baseline exists; the first reading always goes
			// on to the delta check.
			if (!changed && _lastNumber.HasValue) { return; }

			if (DeltaExceeded(value))
			{
				_lastNumber = Convert.ToDouble(value);
				PersistValue(value, timeUtc);
			}
		}

		private bool DeltaExceeded(object value)
		{
			if (_lastNumber == null) { return true; }
			double currentNumber = Convert.ToDouble(value);
			double delta = Math.Abs(_lastNumber.Value - currentNumber);

			// Strictly greater: with LogValue 0.5 and a baseline of 10.0, 10.5 is not logged,
			// while 10.6 is logged and becomes the new baseline.
			return delta > Tag.LogValue;
		}
	}

	public class ChangeLogger : TagLogger
	{
		/// <summary>
		/// There is no check on the definition, so every change-logging tag gets a logger.
		/// </summary>
		internal static TagLogger CheckAndCreate(Data.TagDefinition definition, PersistValueMethod persistValue)
		{
			var logger = new ChangeLogger();
			logger.Tag = definition;
			logger.PersistValue = persistValue;
			return logger;
		}

		public override void UpdateValue(object value, DateTime timeUtc, bool changed)
		{
			// The changed flag alone decides; the value itself is never compared.
			if (changed) { PersistValue(value, timeUtc); }
		}
	}
}
