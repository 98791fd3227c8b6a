namespace BrivoVia;

/// <summary>Kurulumun bir adımı: başlık, açıklama ve yüzde (0–100).</summary>
public sealed record SetupProgress(string Title, string Detail, double Percent);
