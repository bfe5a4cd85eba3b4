using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// An exponential moving average of a parameter set's weights: a host-owned shadow tensor per
/// parameter, advanced as <c>s ← γs + (1 − γ)w</c>.
/// </summary>
/// <remarks>
/// <b>The shadow is an assignable host state, not a buffer:</b> buffers are the device-property /
/// incidental-state gate, and an EMA is algorithmic training state — assignable and
/// checkpointable. <c>CompileUpdates</c> variants are deliberately left out: compilation is a
/// separate concern.
/// </remarks>
public sealed class Ema : IDisposable
{
    private readonly IReadOnlyList<Parameter> parameters;
    private readonly Tensor[] shadow;
    private readonly double decay;
    private bool disposed;

    /// <summary>
    /// Creates an EMA over a parameter source's weights, seeded with a copy of the current values.
    /// </summary>
    /// <param name="model">The parameter source to track.</param>
    /// <param name="decay">The retention factor γ, at least <c>0</c> and below <c>1</c></param>
    public Ema(IParameterSource model, double decay = 0.9999)
        : this((model ?? throw new ArgumentNullException(nameof(model))).Parameters(), decay)
    {
    }

    /// <summary>
    /// Creates an EMA over an explicit parameter list, seeded with a copy of the current values.
    /// </summary>
    /// <param name="parameters">The parameters to track, in a stable order.</param>
    /// <param name="decay">The retention factor γ, at least <c>0</c> and below <c>1</c></param>
    public Ema(IReadOnlyList<Parameter> parameters, double decay = 0.9999)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfNegative(decay);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(decay, 1.0);
        this.parameters = parameters;
        this.decay = decay;
        shadow = new Tensor[parameters.Count];
        // The clones are taken under no-grad so the shadows are detached copies, not graph nodes.
        using (new NoGradScope())
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                shadow[i] = parameters[i].Value.Clone();
            }
        }
    }

    /// <summary>Gets the retention factor γ.</summary>
    public double Decay => decay;

    /// <summary>Gets the shadow (average) tensors in the construction-time parameter order.</summary>
    public IReadOnlyList<Tensor> ShadowWeights => shadow;

    /// <summary>
    /// Folds the current weights into the average, <c>s ← γs + (1 − γ)w</c>. In source-first
    /// semantics the usual idiom is to call this <i>after</i> the optimizer step, so the average
    /// tracks the updated weights.
    /// </summary>
    public void Update()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        using var nograd = new NoGradScope();
        for (int i = 0; i < parameters.Count; i++)
        {
            // Lerp by 1 − γ gives γs + (1 − γ)w; e.g. γ 0.9, s 1, w 2 gives 1.1.
            shadow[i].LerpInPlace(parameters[i].Value, 1.0 - decay);
        }
    }

    /// <summary>Copies the averaged weights onto another parameter source, in place.</summary>
    /// <param name="target">The target source; must match the tracked parameter count and shapes.</param>
    public void CopyTo(IParameterSource target) =>
        CopyTo((target ?? throw new ArgumentNullException(nameof(target))).Parameters());

    /// <summary>Copies the averaged weights onto an explicit target list, in place.</summary>
    /// <param name="target">The target parameters; must match the tracked count and shapes.</param>
    public void CopyTo(IReadOnlyList<Parameter> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ObjectDisposedException.ThrowIf(disposed, this);
        if (target.Count != shadow.Length)
        {
            throw new ArgumentException(
                $"The average holds {shadow.Length} parameters but the target presents {target.Count}.",
                nameof(target));
        }

        using var nograd = new NoGradScope();
        for (int i = 0; i < shadow.Length; i++)
        {
            // Shapes are checked one by one as the copy goes, so a mismatch can throw after
            // earlier parameters were already overwritten.
            if (!target[i].Value.Shape.SequenceEqual(shadow[i].Shape))
            {
                throw new ArgumentException(
                    $"Shape mismatch at parameter {i}: shadow is [{string.Join(", ", shadow[i].Shape)}] but the target is [{string.Join(", ", target[i].Value.Shape)}].",
                    nameof(target));
            }

            target[i].Value.CopyFromInPlace(shadow[i]);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set first, so a second Dispose is a no-op and never disposes the shadow
        // tensors twice.
        disposed = true;
        foreach (Tensor tensor in shadow)
        {
            tensor.Dispose();
        }
    }
}
