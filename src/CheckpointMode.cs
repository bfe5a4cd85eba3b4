/*
 * Declares a two-value choice between Min and Max, in that order.
 */
namespace Axiom.Optim;

public enum CheckpointMode
{
    Min,
    Max,
}
