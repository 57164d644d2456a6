/*
 * Declares an immutable positional result record.
 */
namespace PortfoyPusula;

/// <summary>
/// Record equality compares Eksikler by reference, not by its contents.
/// </summary>
public sealed record EslesmeSonucu(
    bool Uygun,
    int Skor,
    List<string> Eksikler);
