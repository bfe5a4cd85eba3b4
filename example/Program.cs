// Fits the line y = 2x + 1 to four points with the library as a caller uses it: a model of its own, an Sgd whose
// learning rate a cosine schedule drives, a console log, and early stopping on the evaluated loss.

using Axiom.Core;
using Axiom.Optim;

(double X, double Y)[] points = [(0, 1), (1, 3), (2, 5), (-1, -1)];
const int Epochs = 100;

var line = new Line();
var sgd = new Sgd(line, learningRate: 0.05);
var trainer = new Trainer(
    line,
    sgd.ZeroGrad,
    sgd.Step,
    rate => sgd.LearningRate = rate,
    new TrainerOptions { Epochs = Epochs, Schedule = new CosineSchedule(0.05, Epochs * points.Length) },
    new ConsoleTrainingLogger(logEvery: 10),
    new EarlyStoppingCallback("loss", minDelta: 1e-6));

trainer.Fit(
    points,
    line.Loss,
    () => new Dictionary<string, double> { ["loss"] = points.Sum(point => line.Loss(point).Item()) });

Console.WriteLine($"learned: w = {line.W.Value.Item():F4}, b = {line.B.Value.Item():F4}");

/// <summary>The line w·x + b; its loss on a point is sum((w·x + b − y)²).</summary>
internal sealed class Line : IParameterSource
{
    public Parameter W { get; } = new(Tensor.Zeros([1]));

    public Parameter B { get; } = new(Tensor.Zeros([1]));

    public IReadOnlyList<Parameter> Parameters() => [W, B];

    public Tensor Loss((double X, double Y) point)
    {
        Tensor error = W.Value.Mul(W.Value.FullLike(point.X)).Add(B.Value).Add(B.Value.FullLike(-point.Y));
        return (error * error).Sum();
    }
}
