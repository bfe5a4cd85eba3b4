namespace Axiom.Optim;

/// <summary>
/// The manifest side of a decoding-throughput comparison: everything that decides how much work a
/// trial does, so two runs can be matched workload-to-workload before their speed is read.
/// </summary>
public readonly record struct GenerationWorkload
{
    /// <summary>
    /// All sizes must be positive and raggedness within [0, 1], so every derived value below is
    /// defined.
    /// </summary>
    public GenerationWorkload(
        int batchSize, int promptLength, int maxNewTokens, double raggedness = 0.0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(promptLength);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxNewTokens);
        if (raggedness < 0.0 || raggedness > 1.0)
            throw new ArgumentOutOfRangeException(
                nameof(raggedness), raggedness, "Raggedness must lie in [0, 1].");

        BatchSize = batchSize;
        PromptLength = promptLength;
        MaxNewTokens = maxNewTokens;
        Raggedness = raggedness;
    }

    public int BatchSize { get; }
    public int PromptLength { get; }
    public int MaxNewTokens { get; }
    public double Raggedness { get; }

    /// <summary>
    /// The shortest prompt length in the batch: <see cref="PromptLength"/> reduced by
    /// <see cref="Raggedness"/>, never below one, and equal to it when <see cref="Raggedness"/> is zero.
    /// </summary>
    public int ShortestPromptLength =>
        Math.Max(1, (int)Math.Round(PromptLength * (1.0 - Raggedness)));

    /// <summary>Tokens decoded across the whole batch.</summary>
    public long DecodedTokens => (long)BatchSize * MaxNewTokens;

    public IReadOnlyDictionary<string, object> ToHyperparameters() => new Dictionary<string, object>(StringComparer.Ordinal)
    {
        ["batch_size"] = BatchSize,
        ["prompt_length"] = PromptLength,
        ["max_new_tokens"] = MaxNewTokens,
        ["raggedness"] = Raggedness,
        ["shortest_prompt_length"] = ShortestPromptLength,
    };
}
