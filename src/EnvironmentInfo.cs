namespace Axiom.Optim;

/// <summary>
/// The end-of-run resource record naming torch, seed, device, and dtype — denormalized
/// shape: captured from the public descriptors and accelerator sequencing points at construction, then
/// owned independently of any scopes.
/// </summary>
public sealed class EnvironmentInfo
{
    /// <summary>Gets the torch framework version.</summary>
    public string? FrameworkVersion { get; init; }

    /// <summary>Gets the randomness seed, when one was recorded.</summary>
    public long? Seed { get; init; }

    /// <summary>Gets the accelerator device descriptor.</summary>
    public string? Device { get; init; }

    /// <summary>Gets the scalar type descriptor.</summary>
    public string? Dtype { get; init; }
}
