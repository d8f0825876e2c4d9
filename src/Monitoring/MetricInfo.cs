namespace SystemMonitor.Monitoring
{
    /// <summary>
    /// Описание одного доступного метрик-слота: ключ, человекочитаемый ярлык, ед. измерения
    /// (когда она известна) и текущее значение.
    /// </summary>
    public readonly record struct MetricInfo(string Key, string Label, string Unit, double? Value);
}
