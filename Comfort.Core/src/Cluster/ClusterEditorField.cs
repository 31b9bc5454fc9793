namespace Comfort.Core.Cluster
{
    /// <summary>
    /// Описание редактируемого поля: адреса, чтение значения и кодер.
    /// </summary>
    /// <param name="Id">Стабильный идентификатор поля.</param>
    /// <param name="Name">Отображаемое имя.</param>
    /// <param name="Description">Описание.</param>
    /// <param name="Ranges">Абсолютные адреса считываемых блоков (начало, длина).</param>
    /// <param name="Read">Чтение текущего значения из кэша EEPROM.</param>
    /// <param name="Encode">Формирование записи по текущему значению.</param>
    /// <param name="IsBoolean">Поле логического типа.</param>
    /// <param name="Copies">Описание повторенных копий для механизма согласованности.</param>
    public sealed record ClusterEditorField(
        string Id,
        string Name,
        string Description,
        IReadOnlyList<(int Address, int Length)> Ranges,
        Func<ClusterDumpReader, string> Read,
        Func<ClusterDumpReader, string, IReadOnlyList<ClusterWriteBlock>> Encode,
        bool IsBoolean = false,
        ClusterFieldCopies? Copies = null)
    {
        /// <summary>
        /// Все необходимые полю блоки EEPROM считаны.
        /// </summary>
        public bool IsReady(ClusterDumpReader raw) =>
            Ranges.All(r => raw.Slice(r.Address, r.Length) != null);

        /// <summary>
        /// Повторенные копии расходятся: их байты не совпадают с первой копией или копия не считана.
        /// </summary>
        public bool CopiesDiverge(ClusterDumpReader raw)
        {
            // With no copies declared, or an unread first copy, there is nothing to compare, so
            // the copies count as consistent.
            if (Copies is not { } c || raw.Slice(c.Offset, c.Length) is not { } first) return false;
            // Copy 0 is the reference; copy i starts at Offset + i * Step, e.g. Offset 0x40, Step
            // 8 gives copy 2 at 0x50.
            return Enumerable.Range(1, c.Count - 1).Any(i =>
                raw.Slice(c.Offset + (i * c.Step), c.Length) is not { } other || !first.AsSpan().SequenceEqual(other));
        }

        /// <summary>
        /// Записи для установки значения; пустая последовательность — значение уже установлено
        /// (чтение после применения записей даёт то же значение). При расходящихся копиях всегда
        /// возвращает полный набор записей, чтобы стереть расхождение.
        /// </summary>
        /// <param name="raw">Кэш чтения.</param>
        /// <param name="value">Новое значение.</param>
        /// <exception cref="InvalidOperationException">Необходимые блоки не считаны или запись выходит за границы поля.</exception>
        public IReadOnlyList<ClusterWriteBlock> Prepare(ClusterDumpReader raw, string value)
        {
            if (!IsReady(raw))
                throw new InvalidOperationException("Сначала прочитайте необходимые блоки EEPROM.");

            // Divergence is checked first because equal-looking values must still be rewritten
            // when the copies disagree.
            bool diverge = CopiesDiverge(raw);
            if (!diverge && string.Equals(Read(raw)?.Trim(), value.Trim(), StringComparison.Ordinal))
                return [];

            var targets = Encode(raw, value);
            // The long casts keep offset plus length from overflowing int; a write must lie wholly
            // inside one declared range, and touching two adjacent ranges counts as out of bounds.
            if (targets.Any(b => !Ranges.Any(r =>
                    b.Offset >= r.Address && (long)b.Offset + b.Bytes.Length <= (long)r.Address + r.Length)))
                throw new InvalidOperationException("Запись выходит за границы поля.");

            // расходящиеся копии: записываем целиком, чтобы стереть расхождение
            if (diverge) return targets;

            // сравниваем прочитанное значение до и после применения записей
            byte[] preview = (byte[])raw.Bytes.Clone();
            // Offsets are absolute, so each write is shifted by raw.Start into the cloned buffer;
            // the bounds check above keeps it inside a read range.
            foreach (var b in targets)
                b.Bytes.CopyTo(preview, b.Offset - raw.Start);
            // The preview is compared with the current reading, not with the requested text, so an
            // encoder that normalizes the value still yields no writes when nothing would change.
            return string.Equals(Read(raw), Read(new ClusterDumpReader(preview, raw.Start, null)), StringComparison.Ordinal)
                ? []
                : targets;
        }
    }
}
