namespace Axiom.Optim;

/// <summary>A generation run: prefill the prompt, then decode.</summary>
public interface IGenerationRun : IDisposable
{
    void Prefill();

    GenerationOutput Decode();

    /// <summary>
    /// Peak memory use, counted in tensor elements rather than bytes.
    /// </summary>
    long PeakMemoryElements { get; }
}
