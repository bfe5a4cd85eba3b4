using Axiom.Memory;

namespace Axiom.Core;

/// <summary>The element type of a tensor; the core stores 64-bit floats only.</summary>
public enum Dtype
{
    Float64,
}

/// <summary>Where a tensor's elements live; the core computes on the CPU only.</summary>
public enum Device
{
    Cpu,
}

/// <summary>
/// A handle over a shape and its elements. Several handles may share one element array (a parameter's gradient and
/// the handles <see cref="Parameter.Gradient"/> gives out), so disposing a handle ends only that handle: the elements
/// stay with the others.
/// </summary>
/// <remarks>
/// <c>Mul</c>, <c>*</c>, <c>Add</c> and <c>Sum</c> are recorded for <see cref="Backward"/> when gradients are enabled
/// and an input needs one; every other operation gives a detached result or changes the elements in place.
/// Element-wise operations take equal shapes, with no broadcasting.
/// </remarks>
public sealed class Tensor : IDisposable
{
    // Creation order: a recorded result is always created after its inputs, so backward visits nodes newest first.
    private static long created;

    private readonly long id = Interlocked.Increment(ref created);
    private readonly double[] data;
    private readonly long[] shape;

    // The inputs of a recorded result and the rule that turns its gradient into theirs; null when not recorded.
    private readonly Tensor[]? inputs;
    private readonly Func<double[], double[][]>? rule;
    private bool disposed;

    private Tensor(double[] data, long[] shape, Tensor[]? inputs = null, Func<double[], double[][]>? rule = null)
    {
        this.data = data;
        this.shape = shape;
        this.inputs = inputs;
        this.rule = rule;
        DisposeScope.Register(this);
    }

    public IReadOnlyList<long> Shape => Array.AsReadOnly(Live.shape);

    public Dtype Dtype => Dtype.Float64;

    public Device Device => Device.Cpu;

    /// <summary>The parameter whose value this handle is; backward accumulates into its gradient.</summary>
    internal Parameter? Owner { get; set; }

    private bool RequiresGradient => Owner is not null || rule is not null;

    private Tensor Live
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return this;
        }
    }

    public static Tensor Zeros(long[] shape, Dtype dtype = default, Device device = default)
    {
        ArgumentNullException.ThrowIfNull(shape);
        long count = 1;
        foreach (long size in shape)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(size, nameof(shape));
            count = checked(count * size);
        }

        return new Tensor(new double[count], (long[])shape.Clone());
    }

    public static Tensor operator *(Tensor left, Tensor right) =>
        (left ?? throw new ArgumentNullException(nameof(left))).Mul(right);

    public Tensor Mul(Tensor other)
    {
        double[] left = Live.data;
        double[] right = ElementsLike(other);
        return Record(
            Map(left, right, (a, b) => a * b),
            shape,
            [this, other],
            gradient => [Map(gradient, right, (g, b) => g * b), Map(gradient, left, (g, a) => g * a)]);
    }

    public Tensor Add(Tensor other)
    {
        double[] left = Live.data;
        return Record(Map(left, ElementsLike(other), (a, b) => a + b), shape, [this, other], gradient => [gradient, gradient]);
    }

    /// <summary>All elements summed to a one-element tensor of shape <c>[]</c>.</summary>
    public Tensor Sum()
    {
        int count = Live.data.Length;
        return Record([data.Sum()], [], [this], gradient => [Enumerable.Repeat(gradient[0], count).ToArray()]);
    }

    /// <summary>A constant tensor of this shape, every element <paramref name="value"/>.</summary>
    public Tensor FullLike(Scalar value) => new(Enumerable.Repeat(value.Value, Live.data.Length).ToArray(), shape);

    /// <summary>
    /// Adds d(this)/d(value) into the gradient of every parameter this one-element result was recorded from; the
    /// gradients accumulate until they are cleared.
    /// </summary>
    public void Backward()
    {
        if (Live.data.Length != 1)
        {
            throw new InvalidOperationException("Backward needs a one-element result.");
        }

        var nodes = new HashSet<Tensor>(ReferenceEqualityComparer.Instance) { this };
        var pending = new Stack<Tensor>([this]);
        while (pending.TryPop(out Tensor? node))
        {
            foreach (Tensor input in node.inputs ?? [])
            {
                if (input.RequiresGradient && nodes.Add(input))
                {
                    pending.Push(input);
                }
            }
        }

        var gradients = new Dictionary<Tensor, double[]>(ReferenceEqualityComparer.Instance) { [this] = [1.0] };
        // Newest first, so every use of a node has added its share before the node passes its gradient on.
        foreach (Tensor node in nodes.OrderByDescending(node => node.id))
        {
            double[] gradient = gradients[node];
            node.Owner?.AccumulateGradient(gradient);
            if (node.rule is null)
            {
                continue;
            }

            double[][] shares = node.rule(gradient);
            for (int i = 0; i < node.inputs!.Length; i++)
            {
                Tensor input = node.inputs[i];
                if (!input.RequiresGradient)
                {
                    continue;
                }

                if (gradients.TryGetValue(input, out double[]? sum))
                {
                    AddInto(sum, shares[i]);
                }
                else
                {
                    gradients[input] = (double[])shares[i].Clone();
                }
            }
        }
    }

    public double Item()
    {
        if (Live.data.Length != 1)
        {
            throw new InvalidOperationException($"Item needs a one-element tensor, not {data.Length} elements.");
        }

        return data[0];
    }

    public double[] ToArray() => (double[])Live.data.Clone();

    public Tensor Clone() => new((double[])Live.data.Clone(), shape);

    public Tensor SqrtValue() => new(Live.data.Select(Math.Sqrt).ToArray(), shape);

    public void MultiplyInPlace(double factor)
    {
        double[] elements = Live.data;
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] *= factor;
        }
    }

    public void AddInPlace(double value)
    {
        double[] elements = Live.data;
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] += value;
        }
    }

    /// <summary>this += scale · other.</summary>
    public void AddScaledInPlace(Tensor other, double scale)
    {
        double[] elements = Live.data;
        double[] addend = ElementsLike(other);
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] += scale * addend[i];
        }
    }

    /// <summary>this += scale · a · b.</summary>
    public void AddProductInPlace(Tensor a, Tensor b, double scale)
    {
        double[] elements = Live.data;
        double[] left = ElementsLike(a);
        double[] right = ElementsLike(b);
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] += scale * left[i] * right[i];
        }
    }

    /// <summary>this += scale · numerator / denominator.</summary>
    public void AddQuotientInPlace(Tensor numerator, Tensor denominator, double scale = 1)
    {
        double[] elements = Live.data;
        double[] top = ElementsLike(numerator);
        double[] bottom = ElementsLike(denominator);
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] += scale * top[i] / bottom[i];
        }
    }

    /// <summary>this += weight · (end − this).</summary>
    public void LerpInPlace(Tensor end, double weight)
    {
        double[] elements = Live.data;
        double[] target = ElementsLike(end);
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] += weight * (target[i] - elements[i]);
        }
    }

    public void CopyFromInPlace(Tensor source) => ElementsLike(source).CopyTo(Live.data, 0);

    public void ClampInPlace(double min, double max)
    {
        double[] elements = Live.data;
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] = Math.Clamp(elements[i], min, max);
        }
    }

    public void Dispose() => disposed = true;

    /// <summary>A new handle of this shape over <paramref name="elements"/>, or over this handle's own elements.</summary>
    internal Tensor Alias(double[]? elements = null) => new(elements ?? Live.data, shape);

    private static Tensor Record(double[] result, long[] shape, Tensor[] operands, Func<double[], double[][]> rule) =>
        !NoGradScope.IsActive && operands.Any(operand => operand.RequiresGradient)
            ? new Tensor(result, shape, operands, rule)
            : new Tensor(result, shape);

    private static double[] Map(double[] left, double[] right, Func<double, double, double> function)
    {
        var result = new double[left.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = function(left[i], right[i]);
        }

        return result;
    }

    internal static void AddInto(double[] sum, double[] addend)
    {
        for (int i = 0; i < sum.Length; i++)
        {
            sum[i] += addend[i];
        }
    }

    private double[] ElementsLike(Tensor other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (!shape.AsSpan().SequenceEqual(other.Live.shape))
        {
            throw new ArgumentException(
                $"Shape [{string.Join(", ", other.shape)}] does not match [{string.Join(", ", shape)}].", nameof(other));
        }

        return other.data;
    }
}
