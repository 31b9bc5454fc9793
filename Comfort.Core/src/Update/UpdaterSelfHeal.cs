using System;
using System.Diagnostics;
using System.IO;
using Comfort.Core.Diagnostics;

namespace Comfort.Core.Update
{
    /// <summary>
    /// Самовосстановление Comfort.Updater.*: на старте Updater'а проверяет
    /// наличие теневых файлов Comfort.Updater.Next.* и, если они есть,
    /// копирует их поверх Comfort.Updater.*, после чего удаляет теневые копии.
    /// Ошибки пишутся в общий лог.
    /// </summary>
    public static class UpdaterSelfHeal
    {
        private static readonly string[] Suffixes = { ".exe", ".dll", ".deps.json", ".runtimeconfig.json" };

        public static void PromoteIfPresent()
        {
            try
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                var promoted = 0;

                // Each suffix is handled independently, so a failure on one file is logged and
                // does not stop the rest.
                foreach (var suffix in Suffixes)
                {
                    var shadow = Path.Combine(dir, "Comfort.Updater.Next" + suffix);
                    if (!File.Exists(shadow)) continue;

                    var target = Path.Combine(dir, "Comfort.Updater" + suffix);
                    try
                    {
                        // Copy then delete, so the shadow is removed only after a successful
                        // overwrite. If copying fails, the shadow stays and is retried on the next
                        // start.
                        File.Copy(shadow, target, overwrite: true);
                        File.Delete(shadow);
                        promoted++;
                    }
                    catch (Exception ex)
                    {
                        AppTraceLogger.Trace("UPDATER", "Не удалось продвинуть {0}: {1}", shadow, ex.Message);
                    }
                }

                // Logs only when at least one file was promoted.
                if (promoted > 0)
                    AppTraceLogger.Trace("UPDATER", "Comfort.Updater.* обновлён из теневой копии ({0} файлов).", promoted);
            }
            catch
            {
                // ничего из этого не должно останавливать старт Updater'а
            }
        }
    }
}
