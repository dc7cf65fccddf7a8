namespace WinNotch.Modules.SystemInfo;

/// <summary>Ressourcenverbrauch eines Prozesses. <c>Pid</c> ist im zusammengefassten Modus die der Instanz mit dem größten Arbeitsspeicher.</summary>
public sealed record ProcessSample(int Pid, string Name, double Cpu, long MemoryBytes);
