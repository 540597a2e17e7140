using System.Globalization;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>NVIDIA's nvidia-smi tool, where the driver installed it: load, memory, temperature and fan of each GPU.</summary>
public static class NvidiaSmi
{
    public sealed record GpuRow(string Name, double? UtilizationPercent, double? MemoryUsedMiB, double? TemperatureC, double? FanPercent);

    public static async Task<IReadOnlyList<GpuRow>> QueryAsync(CancellationToken cancellationToken = default)
    {
        var output = await ExternalTool.RunAsync("nvidia-smi", ["--query-gpu=name,utilization.gpu,memory.used,temperature.gpu,fan.speed", "--format=csv,noheader,nounits"], cancellationToken);
        if (output.ExitCode != 0) throw new InvalidOperationException($"nvidia-smi failed: {(output.StandardError + output.StandardOutput).Trim()}");
        return Parse(output.StandardOutput);
    }

    /// <summary>One row a GPU; a field nvidia-smi does not support ("[N/A]", "[Not Supported]") is null.</summary>
    public static IReadOnlyList<GpuRow> Parse(string csv) => csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line => line.Split(',', StringSplitOptions.TrimEntries))
        .Where(fields => fields.Length >= 5)
        .Select(fields => new GpuRow(fields[0], Number(fields[1]), Number(fields[2]), Number(fields[3]), Number(fields[4])))
        .ToArray();

    private static double? Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
}
