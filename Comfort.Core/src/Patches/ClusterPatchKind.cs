namespace Comfort.Core.Patches
{
    /// <summary>
    /// Готовые патчи приборки (NeedleSweep + LED staging).
    /// </summary>
    public enum ClusterPatchKind
    {
        NeedleSweep,       // Активировать full sweep
        LedStaging,        // Активировать LED staging
        /// <summary>
        /// This combines LedStaging with NeedleSweep in a single patch.
        /// </summary>
        LedFullSweep,      // LedStaging + full sweep
        /// <summary>
        /// This undoes NeedleSweep.
        /// </summary>
        NeedleSweepOff,    // Выключить full sweep
        CruiseControlLed,  // Лампочка напоминания о круиз-контроле
        WelcomeMessage     // Приветственное сообщение
    }
}
