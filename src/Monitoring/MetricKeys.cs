using SystemMonitor.Models;

namespace SystemMonitor.Monitoring
{
    /// <summary>
    /// Утилиты для работы со слотами метрик — стабильными ключами вида <c>cpu.temperature</c>,
    /// <c>gpu0.load</c>, <c>net.upload</c> и т.п., однозначно ссылающимися на измерение внутри снимка.
    /// </summary>
    public static class MetricKeys
    {
        /// <summary>
        /// Полный каталог слотов с человекочитаемыми ярлыками и текущими значениями. Слоты выводятся
        /// из снимка динамически: GPU/диски/сеть могут появляться и исчезать.
        /// </summary>
        public static List<MetricInfo> Catalog(SystemSnapshot snap)
        {
            var list = new List<MetricInfo>(32);
            // The unit comes from the key, not the label, so renaming a key can change the unit
            // shown for it.
            void add(string key, string label, double? value)
                => list.Add(new MetricInfo(key, label, Units.ForMetricKey(key), value));

            // CPU slots appear only when the snapshot has a CPU; each value may still be null.
            if (snap.Cpu is { } c)
            {
                add("cpu.temperature", "CPU — температура", c.Temperature);
                add("cpu.load",        "CPU — загрузка",    c.Load);
                add("cpu.p_core_load", "CPU — загрузка P-ядер", c.PCoreLoad);
                add("cpu.e_core_load", "CPU — загрузка E-ядер", c.ECoreLoad);
                add("cpu.power",       "CPU — мощность",    c.Power);
            }
            foreach (var gpu in snap.Gpus)
            {
                var prefix = $"gpu{gpu.Index}";
                // A GPU with a blank name and Index 0 is labelled GPU0.
                var label  = string.IsNullOrWhiteSpace(gpu.Name) ? prefix.ToUpperInvariant() : gpu.Name;
                add(prefix + ".temperature", label + " — температура", gpu.Temperature);
                add(prefix + ".hotspot",      label + " — Hot Spot",     gpu.Hotspot);
                add(prefix + ".load",         label + " — загрузка",     gpu.Load);
                add(prefix + ".memory_load",  label + " — загрузка VRAM",gpu.MemoryLoad);
            }
            if (snap.Memory is { } m)
                add("memory.load", "RAM — загрузка", m.Load);

            foreach (var d in snap.Storage)
            {
                // The key always uses Id, so it stays stable when Model changes; Model only feeds
                // the label.
                var label = string.IsNullOrWhiteSpace(d.Model) ? d.Id : d.Model;
                add("storage." + d.Id + ".temperature", label + " — температура", d.Temperature);
            }

            // Totals exist only when at least one adapter is listed. A total stays null until some
            // adapter reports a value: upload 100 and null gives 100, while null and null gives
            // null, not 0.
            if (snap.Network.Count > 0)
            {
                double? totalUp = null, totalDown = null;
                foreach (var n in snap.Network)
                {
                    var label = string.IsNullOrWhiteSpace(n.Name) ? n.Id : n.Name;
                    add("net." + n.Id + ".upload",   label + " — передача", n.UploadBytesSec);
                    add("net." + n.Id + ".download", label + " — приём",    n.DownloadBytesSec);
                    if (n.UploadBytesSec   is { } u)   totalUp   = (totalUp   ?? 0) + u;
                    if (n.DownloadBytesSec is { } dn)  totalDown = (totalDown ?? 0) + dn;
                }
                // Суммарные слоты по всем адаптерам.
                add("net.upload",   "Сеть — передача (всего)", totalUp);
                add("net.download", "Сеть — приём (всего)",    totalDown);
            }

            return list;
        }

        /// <summary>
        /// Плоский список (ключ, значение).
        /// </summary>
        public static IEnumerable<(string key, double? value)> Flatten(SystemSnapshot snap)
        {
            foreach (var info in Catalog(snap))
                yield return (info.Key, info.Value);
        }

        /// <summary>
        /// Словарь всех текущих значений слотов по ключу (без учёта регистра).
        /// </summary>
        public static Dictionary<string, double?> Values(SystemSnapshot snap)
        {
            // If two slots repeat a key or differ only in case, the last one wins here, while Read
            // returns the first.
            var dict = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in Flatten(snap))
                dict[key] = value;
            return dict;
        }

        /// <summary>
        /// Возвращает текущее значение слота по ключу; <c>null</c> — ключ неизвестен или данные
        /// недоступны.
        /// </summary>
        public static double? Read(SystemSnapshot snap, string key)
        {
            // A blank key is never a slot, so the catalog is not built for it.
            if (string.IsNullOrWhiteSpace(key)) return null;
            foreach (var (k, v) in Flatten(snap))
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    return v;
            return null;
        }

        /// <summary>
        /// Человекочитаемый ярлык слота (например, «GPU0 — температура»); если слот не найден — сам ключ.
        /// </summary>
        public static string Label(SystemSnapshot snap, string key)
        {
            // The whole catalog is rebuilt on each call; an unknown key comes back unchanged.
            foreach (var info in Catalog(snap))
                if (string.Equals(info.Key, key, StringComparison.OrdinalIgnoreCase))
                    return info.Label;
            return key;
        }
    }
}
