/*
 * Turns net-value curve JSON into time-ordered points and computes the chart's Y range. Read keeps
 * at most the last 600 entries. It drops any entry whose "ts" or "value" is not a usable number,
 * while the benchmark stays optional per point. Range spans both the values and any benchmarks so
 * both lines fit.
 */
using System.Text.Json.Nodes;

namespace HoopCore;

public sealed record HoopTradePoint(double Timestamp, double Value, double? Benchmark);

/// <summary>净值曲线点的唯一数值解析边界。</summary>
public static class HoopTradeCurve
{
    /// <summary>读取接口数值；有限但不在传输允许范围内时返回 null，绝不改写范围。</summary>
    static double? Number(JsonNode? value)
    {
        // NaN, infinities, values beyond ±1e15, and nodes that cannot be read as a double all give
        // null rather than a clamped number.
        if (value is JsonValue item && item.TryGetValue<double>(out var number) && double.IsFinite(number) && Math.Abs(number) <= 1e15)
        {
            return number;
        }
        return null;
    }

    /// <summary>解析最后600个净值条目中的有效点，并按时间排序。</summary>
    public static IReadOnlyList<HoopTradePoint> Read(JsonArray points) =>
        [.. points.TakeLast(600).OfType<JsonObject>()
            .Where(p => Number(p["ts"]) != null && Number(p["value"]) != null)
            .Select(p => new HoopTradePoint(Number(p["ts"])!.Value, Number(p["value"])!.Value, Number(p["bench"])))
            .OrderBy(p => p.Timestamp)];

    /// <summary>返回折线图的 Y 轴范围；平直序列保留一个统一的最小显示区间。</summary>
    public static (double Low, double High) Range(IReadOnlyList<HoopTradePoint> points)
    {
        // Benchmark values are included so the benchmark line stays inside the same axis.
        var values = points.Select(p => p.Value).Concat(points.Where(p => p.Benchmark != null).Select(p => p.Benchmark!.Value)).ToArray();
        if (values.Length == 0)
        {
            // With no points, a fixed (0, 1) range is returned.
            return (0, 1);
        }
        var low = values.Min();
        var high = values.Max();
        // A flat series is padded by 1 on each side. For example, all values of 5 give (4, 6).
        return high - low < 0.000000001d ? (low - 1, high + 1) : (low, high);
    }
}
