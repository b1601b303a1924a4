using System.Threading;
using System;

namespace SynchronizerNS {
	public class MibeVanThreadTimer: IDisposable {
		private MibeVanThreadPoolScheduler _scheduler;
		private TimerCallback          _callback;
		private Timer                  _callbackTimer;
		private DateTime               _nextTime;
		private long                   _userPeriod_ms;

		public void signalRun() {
			// If a tick holds the lock the request is dropped. Otherwise the job runs at the next
			// poll, not at once.
			if(Monitor.TryEnter(_syncLocker)) {
				try {
					_nextTime = DateTime.UtcNow.AddMilliseconds(-1D);
				} finally {
					Monitor.Exit(_syncLocker);
				}
			}
		}
		private static readonly long _minPeriod_ms = 1000L;
		private long _period_ms = _minPeriod_ms;

		/// <summary>
		/// The poll period only shrinks, to a positive value below it, or returns to 1000 once a
		/// value above 1000 arrives. Example: 1000, then 200 gives 200, then 5000 gives 1000. Zero
		/// and -1 leave it unchanged.
		/// </summary>
		private void setPeriod_ms(long newPeriod_ms) {
			if(newPeriod_ms < _period_ms) {
				if(newPeriod_ms > 0) {
					_period_ms = newPeriod_ms;
				}
			} else if(newPeriod_ms > _minPeriod_ms) {
				if(_period_ms < _minPeriod_ms) {
					_period_ms = _minPeriod_ms;
				}
			}
		}

		public MibeVanThreadTimer(
			string                name,
			TimerCallback         timerCallback,
			long                  firstDueTime_ms,
			long                  period_ms,
			object                stateObject,
			MibeVanPricesInterfaces.IStatFactory            statFactory 
		) {
			_scheduler = new MibeVanThreadPoolScheduler("MibeVanThreadTimer", name, statFactory);
			_callback = timerCallback;
			_nextTime =DateTime.UtcNow.AddMilliseconds(firstDueTime_ms);
			_userPeriod_ms = period_ms;
			setPeriod_ms(period_ms);
			// Made stopped and started once assigned, so a tick never finds the field unset. It fires
			// at once as a one-shot timer; each tick re-arms it, so polls never overlap.
			_callbackTimer = new Timer(timerCallbackImpl, stateObject, _infiniteTimerFrequency, _infiniteTimerFrequency);
			_callbackTimer.Change(0, _infiniteTimerFrequency);
		}
		public class TimerCallbackArgs {
			public TimerCallbackArgs(object stateObject, long next_dueTime_ms) {
				this.state = stateObject;
				this._nextDueTime_ms = next_dueTime_ms;
			}
			public long nextDueTime_ms {
				get {
					return _nextDueTime_ms;
				}
				set {
					if(value < _infiniteTimerFrequency) {
						throw new ArgumentOutOfRangeException("nextDueTime_ms");
					}
					_nextDueTime_ms = value;
				}
			}
			private long _nextDueTime_ms;
			public object state;
		}

		private const long _infiniteTimerFrequency = -1L;

		public delegate void TimerCallback(TimerCallbackArgs timerArgs);
		private object _syncLocker = new object();

		private void timerCallbackImpl(object stateObject) {
			try {
				// A busy lock skips this tick, but the finally still re-arms the timer.
				if(Monitor.TryEnter(_syncLocker)) {
					try {
						if(DateTime.UtcNow >= _nextTime) {
							TimerCallbackArgs timerArgs = new TimerCallbackArgs(stateObject, _userPeriod_ms);
							try {
								_scheduler.RunInline(timerCallbackInvoker, timerArgs);
							} catch(Exception) {
								// A callback's exception must not end the process; the timer goes on.
							} finally {
								// Due time counts from when the callback returns, using whatever
								// nextDueTime_ms holds then; -1 makes the job due at the next
								// poll.
								_nextTime = DateTime.UtcNow.AddMilliseconds(timerArgs.nextDueTime_ms);
								setPeriod_ms(timerArgs.nextDueTime_ms);
							}
						}
					} finally {
						Monitor.Exit(_syncLocker);
					}
				}
			} finally {
				// Under the lock that Dispose takes, so a disposed timer is never re-armed.
				lock(_syncLocker) {
					if(!_isDisposed) {
						_callbackTimer.Change(_period_ms, _infiniteTimerFrequency);
					}
				}
			}
		}

		private void timerCallbackInvoker(object stateObject) {
			_callback((TimerCallbackArgs)stateObject);
		}
		private bool _isDisposed = false;

		protected virtual void Dispose(bool disposing) {
			// A running tick holds this lock, so Dispose waits for its callback to return.
			lock(_syncLocker) {
				if(!_isDisposed) {
					_isDisposed = true;
					_scheduler.Dispose();
					_callbackTimer.Dispose();
				}
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

	}
}
