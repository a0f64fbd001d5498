/*
 * Declares a three-value enumeration of repair generation modes.
 */
namespace aldalix.fec;

public enum AldalixFecRepairGenerationMode
{
    /// <summary>
    /// Value zero, so Auto is the default.
    /// </summary>
    Auto,
    SourceCoefficients,
    IntermediateSymbols
}
