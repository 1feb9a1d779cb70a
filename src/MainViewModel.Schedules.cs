namespace SmartAwake
{
    public sealed partial class MainViewModel
    {
        /// <summary>A power timer is running or paused.</summary>
        public bool IsPowerCountdownVisible => _powerActionScheduler.ScheduledAction is not null || IsPowerPaused;

        public bool IsWakeScheduled => _wakeScheduler?.ScheduledWakeLocal is not null;

        /// <summary>A session runs with a cap deadline.</summary>
        public bool IsMaxCapArmed => IsSessionActive && _activeMaxDeadlineLocal is not null;

        /// <summary>
        /// Runs the one-second tick while a countdown, a hold, a cap or a wake-up needs it, and
        /// stops it otherwise.
        /// </summary>
        private void UpdateCountdownTimerState()
        {
            bool needed = _powerActionScheduler.ScheduledAction is not null
                          || IsIndefiniteActive
                          || IsMaxCapArmed
                          || IsWakeScheduled;
            if (needed && !_countdownTimer.IsEnabled) _countdownTimer.Start();
            else if (!needed && _countdownTimer.IsEnabled) _countdownTimer.Stop();
        }
    }
}
