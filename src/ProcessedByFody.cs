/// <summary>
/// Holds two version strings as internal compile-time constants, with no behavior.
/// </summary>
class ProcessedByFody
{
    internal const string FodyVersion = "3.2.12.0";

    internal const string Costura = "3.1.6.0";
}
