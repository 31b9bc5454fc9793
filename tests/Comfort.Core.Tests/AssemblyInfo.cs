// Tests share process-wide state (SettingsStore.Current, Kw1281Options, LocalizationManager.Instance).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
