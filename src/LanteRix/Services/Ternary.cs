namespace LanteRix.Services;

/// <summary>
/// An answer that may stay unknown – e.g. when the thing asked about cannot be read.
/// </summary>
public enum Ternary
{
    Unknown,
    False,
    True
}
