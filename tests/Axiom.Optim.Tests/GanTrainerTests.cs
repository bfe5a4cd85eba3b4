namespace Axiom.Optim.Tests;

public class GanTrainerTests
{
    [Fact]
    public void EachRoleStepsOnItsOwnLossDiscriminatorFirst()
    {
        var generator = Model.Weight(0);
        var discriminator = Model.Weight(0);
        var trainer = new GanTrainer(new Sgd([generator], 0.1), new Sgd([discriminator], 0.1));

        // The generator chases the discriminator, which heads for 1; its backward also reaches the discriminator.
        GanStepResult first = trainer.Step(() => Model.Distance(discriminator, 1), () => Model.Distance(generator, Model.Read(discriminator)).Add(Model.Distance(discriminator, 0)));
        Assert.Equal(1, first.DiscriminatorLoss);
        Assert.Equal(0.2 * 0.2 + 0.2 * 0.2, first.GeneratorLoss, 12);
        Assert.Equal(0.04, Model.Read(generator), 12);

        GanStepResult last = trainer.Fit([0, 1], 50, _ => Model.Distance(discriminator, 1), _ => Model.Distance(generator, Model.Read(discriminator)));
        Assert.Equal(1, Model.Read(discriminator), 6);
        Assert.Equal(1, Model.Read(generator), 6);
        Assert.True(last.GeneratorLoss < 1e-9);
    }
}
