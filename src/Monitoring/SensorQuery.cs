using System.Text.RegularExpressions;

namespace SystemMonitor.Monitoring
{
    /// <summary>
    /// Обобщённые выборки показаний железа: по типу сенсора и шаблону имени
    /// (имена сенсоров LibreHardwareMonitor бывают разные, поэтому шаблон покрывает вариации).
    /// </summary>
    public static partial class SensorQuery
    {
        /// <summary>
        /// Проверяет, указывает ли имя сенсора на «package», т.е. не конкретное ядро, а весь пакет
        /// процессора. Шаблон: <c>package</c>, без учёта регистра.
        /// </summary>
        [GeneratedRegex("package", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxPackage();
        /// <summary>
        /// Проверяет, является ли сенсор общим «Total»-сенсором загрузки CPU.
        /// Шаблон: <c>cpu total</c> / <c>total</c> / <c>cpu</c>.
        /// </summary>
        [GeneratedRegex("^cpu\\s*total$|^total$|^cpu$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxTotalLoad();
        /// <summary>
        /// Covers the Hot Spot, HotSpot and Junction spellings.
        /// </summary>
        [GeneratedRegex("hot\\s*spot|junction", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxHotspot();
        /// <summary>
        /// Matches Core, GPU Core, Core 2 and any name containing D3D.
        /// </summary>
        [GeneratedRegex("^(gpu\\s*)?core$|^gpu\\s*core\\b|d3d|^core\\s*\\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxGpuCoreUsage();
        [GeneratedRegex("memory", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxMemory();
        /// <summary>
        /// Vid matches anywhere in the name; the CPU prefixes only match at the start.
        /// </summary>
        [GeneratedRegex("vcore|^cpu\\s*v|^cpu\\s*core\\b|vid", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxVcore();
        [GeneratedRegex("remaining\\s*life|life|health|wear", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxLife();
        [GeneratedRegex("read\\s*activity", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxReadActivity();
        [GeneratedRegex("write\\s*activity", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxWriteActivity();
        /// <summary>
        /// The exact ^read$ keeps names like Read Activity out, so activity percentages are not
        /// taken for data totals.
        /// </summary>
        [GeneratedRegex("data\\s*read|^read$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxDataRead();
        [GeneratedRegex("data\\s*written|^written$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxDataWritten();
        /// <summary>
        /// Проверяет, что сенсор Bus/Core-clock указывает на саму шину (BCLK/Bus Speed), а не на частоту
        /// отдельного ядра. Шаблон: <c>bus speed</c> / <c>bclk</c>.
        /// </summary>
        [GeneratedRegex("^bus\\s*speed$|^bclk$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxBus();
        /// <summary>
        /// Per-core clocks need a trailing number: Core #3, CPU Core #1, P-Core #2 and E Cores 4
        /// match; Core Max and Core Average do not.
        /// </summary>
        [GeneratedRegex("^core\\s*#?\\s*\\d+$|^cpu\\s*core\\s*#?\\s*\\d+$|^[pe][\\s._-]?cores?\\s*#?\\s*\\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxCoreClock();
        [GeneratedRegex("\\bp[\\s._-]?cores?\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxPCore();
        /// <summary>
        /// The leading word boundary stops a match inside a longer word: Type Core does not match,
        /// while E-Core and E Cores do.
        /// </summary>
        [GeneratedRegex("\\be[\\s._-]?cores?\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxECore();
        /// <summary>
        /// This is a substring match, so any name containing one of these words counts as an
        /// aggregate, e.g. Maximum.
        /// </summary>
        [GeneratedRegex("average|avg|max|min|total", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxAggregate();
        /// <summary>
        /// Matches a name that is exactly CPU or starts with CPU and a space, CPU Temp or CPU
        /// Package anywhere, or anything containing PECI.
        /// </summary>
        [GeneratedRegex("^cpu(\\s|$)|cpu\\s*(temp|package)|peci", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxSuperIoCpuTemp();
        [GeneratedRegex("nvme|ssd", RegexOptions.IgnoreCase | RegexOptions.Compiled)] internal static partial Regex RxSsdName();

        // --- конкретизации предикатов для конкретного FlatSensor ---
        /// <summary>
        /// Проверяет, является ли датчик сенсором заданного типа И имя датчика матчит регулярное
        /// выражение.
        /// </summary>
        public static bool Is(this FlatSensor s, string sensorType, Regex rx)
            => s.Type.Equals(sensorType, StringComparison.OrdinalIgnoreCase) && rx.IsMatch(s.Name);

        /// <summary>
        /// Проверяет, что сенсор относится к указанному типу (<c>Temperature</c> / <c>Load</c> /
        /// <c>Clock</c> / <c>Power</c> / <c>Voltage</c> / <c>Throughput</c>), без учёта регистра.
        /// </summary>
        public static bool IsType(this FlatSensor s, string sensorType)
            => s.Type.Equals(sensorType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Проверяет, что сенсор считан с самой процессорной «железки» (<c>cpu</c>).
        /// </summary>
        public static bool OnCpuHardware(this FlatSensor s) => s.Root.Type == "cpu";

        /// <summary>
        /// Проверяет, что сенсор считан с материнской платы (<c>motherboard</c>) или её суперIO-микросхемы
        /// (<c>superio</c>).
        /// </summary>
        public static bool OnMotherboard(this FlatSensor s)
            => s.Root.Type is "motherboard" or "superio";
    }
}
