namespace Comfort.Core.Patches
{
    /// <summary>
    /// Состояние сканирования: отличаем "дверь не отвечает" от "сигнатура не найдена".
    /// </summary>
    public enum MirrorScanState
    {
        /// <summary>
        /// A door that does not respond is kept separate from a signature miss, so the two cases
        /// can be reported differently.
        /// </summary>
        DoorNotResponding,
        SignatureNotFound,
        Found
    }
}
