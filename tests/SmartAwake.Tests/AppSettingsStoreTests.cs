/*
 * Round-trips settings through AppSettingsStore files under a per-test temporary folder, and
 * checks that unreadable or unwritable files fall back quietly. Each test builds fresh store
 * instances for saving and for loading, so values come back from disk rather than from memory, and
 * results are compared property by property.
 */
using SmartAwake;
using Xunit;

namespace SmartAwake.Tests;

public sealed class AppSettingsStoreTests : IDisposable
{
    /// <summary>
    /// A new GUID per class instance keeps tests from sharing a folder; xUnit creates one instance
    /// per test and calls Dispose after it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "SmartAwakeTests-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Compares every public property by reflection, so a property added to SmartAwakeSettings is
    /// checked without editing the tests; DateTime values compare by ticks, so saved times must
    /// come back exact.
    /// </summary>
    private static void AssertSameValues(SmartAwakeSettings expected, SmartAwakeSettings actual)
    {
        foreach (var property in typeof(SmartAwakeSettings).GetProperties())
        {
            Assert.Equal(property.GetValue(expected), property.GetValue(actual));
        }
    }

    [Fact]
    public void SaveThenLoad_KeepsWhatPersistSettingsWrites()
    {
        var settings = new SmartAwakeSettings
        {
            KeepAwakeIndefinitely = true,
            WakeAtLocal = DateTime.Now.AddHours(8),
            PowerAction = ScheduledPowerAction.Hibernate,
            PowerActionAtLocal = DateTime.Now.AddMinutes(45),
            StartWithWindows = true,
            DisplayMode = DisplayBehaviorMode.TurnScreenOffNoLock,
            DownloadThresholdKbps = 250.5,
            PollIntervalSeconds = 10,
            IdleTimeoutMinutes = 7,
            DisableCooldownSeconds = 0,
            ShowWindowOnStart = false,
            OpenMaximizedOnStart = true,
            RememberIndefiniteHold = true,
            MouseSimMinSeconds = 2,
            MouseSimMaxSeconds = 9,
            StopMouseHotkeyModifiers = 0x0004,
            StopMouseHotkeyVirtualKey = 0x70,
            SelectedMainMode = MainMode.PowerTimer,
            AwakeCondition = StayAwakeCondition.SpecificTaskFinishes,
            EndAction = SessionEndAction.ShutDown,
            TaskCpuThresholdPercent = 12.5,
            TaskIdleMinutes = 9,
            PowerTimerMinutes = 45,
            UseMaxDurationCap = true,
            MaxDurationHours = 3.5,
        };
        // The folder does not exist yet: saving creates it.
        string path = Path.Combine(_folder, "SmartAwake", "settings.json");

        new AppSettingsStore(path).Save(settings);

        AssertSameValues(settings, new AppSettingsStore(path).Load());
    }

    [Fact]
    public void MissingOrCorruptFile_LoadsDefaults_AndAFailedSaveDoesNotThrow()
    {
        var defaults = new SmartAwakeSettings();
        string path = Path.Combine(_folder, "settings.json");

        // No file exists yet, so Load must return plain defaults.
        AssertSameValues(defaults, new AppSettingsStore(path).Load());

        Directory.CreateDirectory(_folder);
        // Truncated JSON must also load as defaults rather than throw.
        File.WriteAllText(path, "{ \"PollIntervalSeconds\": ");
        AssertSameValues(defaults, new AppSettingsStore(path).Load());

        // The path is a folder, so the write fails; it is logged, not thrown.
        new AppSettingsStore(_folder).Save(defaults);
    }
}
