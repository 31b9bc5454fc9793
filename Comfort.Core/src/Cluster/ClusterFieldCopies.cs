namespace Comfort.Core.Cluster
{
    /// <summary>
    /// Описание повторенных копий группы байт в EEPROM для механизма согласованности кластерных значений.
    /// </summary>
    /// <param name="Offset">Абсолютный адрес первой копии.</param>
    /// <param name="Length">Длина одной копии в байтах.</param>
    /// <param name="Count">Количество копий.</param>
    /// <param name="Step">Шаг между копиями в байтах.</param>
    public readonly record struct ClusterFieldCopies(int Offset, int Length, int Count, int Step);
}
