using Axiom.Core;

namespace Axiom.Optim;

/// <summary>
/// Trainer callback protocol. Default implementations are no-ops so concrete callbacks override
/// only the hooks they care about.
/// </summary>
public interface ITrainingCallback
{
    /// <summary>
    /// Each hook receives the shared training state; none of the defaults change it.
    /// </summary>
    void OnEpochBegin(TrainingState state) { }

    void OnBatchEnd(TrainingState state) { }

    void OnEpochEnd(TrainingState state) { }

    void OnTrainEnd(TrainingState state) { }

    /// <summary>
    /// The early-stop contract. Default is <c>false</c>; override to return the callback's stop
    /// flag.
    /// </summary>
    bool ShouldStop(TrainingState state) => false;
}
