namespace ZENDADOR.PCSteward.Core.Models;

public enum ThermalKind { Temperature, FanSpeed, Load }

public sealed record ThermalReading(ThermalKind Kind, string Name, double Value, string Unit)
{
    public override string ToString() => $"{Name}: {Value:0.#} {Unit}";
}

/// <summary>One sensor source: its state, what limits access to it, its readings and when it was read.</summary>
public sealed record ThermalSourceResult(string Source, string StateText, string Detail, IReadOnlyList<ThermalReading> Readings,
    DateTimeOffset SampledAt);

public sealed record ThermalSnapshot(IReadOnlyList<ThermalSourceResult> Sources);
