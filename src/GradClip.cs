using Axiom.Core;
using Axiom.Memory;

namespace Axiom.Optim;

/// <summary>
/// Gradient clipping helpers. Both operations run in a NoGradScope because they only inspect or
/// rescale gradients; they never build differentiable output.
/// </summary>
public static class GradClip
{
    /// <summary>
    /// Compute the global L2 norm over all parameter gradients. If the norm exceeds
    /// <paramref name="maxNorm"/>, every gradient is uniformly multiplied in-place by
    /// <c>maxNorm / (norm + eps)</c> so the global norm becomes ~<paramref name="maxNorm"/>.
    /// Returns the pre-clip norm.
    /// </summary>
    public static double ByNorm(IReadOnlyList<Parameter> parameters, double maxNorm)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxNorm);

        using var scope = new NoGradScope();

        // Pass 1: accumulate the sum of squares over all gradients.
        double sumSq = 0.0;
        // Parameters without a gradient add nothing to the norm and are skipped in both passes.
        foreach (Parameter p in parameters)
        {
            using Tensor? g = p.Gradient();
            if (g is null)
                continue;
            using Tensor sq = g * g; // Mul.
            using Tensor sum = sq.Sum(); // reduce all elements to scalar.
            // This copies the scalar to the host once per parameter, so the norm costs one
            // transfer per gradient.
            double[] values = sum.ToArray();
            // Scalar contains exactly one element; index 0 is the sum-of-squares.
            sumSq += values[0];
        }

        // Example: gradients whose squares sum to 25 give norm 5; with maxNorm 1 every gradient is
        // scaled by about 0.2.
        double norm = Math.Sqrt(sumSq);

        // Pass 2: rescale in-place if over the threshold.
        if (norm > maxNorm)
        {
            // The epsilon leaves the clipped norm just under maxNorm rather than exactly on it.
            double scale = maxNorm / (norm + 1e-6);
            foreach (Parameter p in parameters)
            {
                using Tensor? g = p.Gradient();
                if (g is null)
                    continue;

                // In-place multiply by the scale factor.
                g.MultiplyInPlace(scale);
            }
        }

        // The pre-clip norm is returned even when scaling was applied, so callers can log the
        // unclipped value.
        return norm;
    }

    /// <summary>
    /// Clamp every gradient element to [-<paramref name="clipValue"/>, +<paramref name="clipValue"/>] in place.
    /// </summary>
    public static void ByValue(IReadOnlyList<Parameter> parameters, double clipValue)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // A positive bound keeps the clamp range non-empty.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(clipValue);

        using var scope = new NoGradScope();

        foreach (Parameter p in parameters)
        {
            using Tensor? g = p.Gradient();
            if (g is null)
                continue;

            // In-place clamp.
            g.ClampInPlace(-clipValue, clipValue);
        }
    }
}
