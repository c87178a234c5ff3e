/*
 * Immutable record carrying a status text, detail text and a progress fraction.
 */
namespace StratixLauncher;

public sealed record LauncherProgress(string Status, string Detail, double Fraction);
