namespace Axiom.Core;

/// <summary>A model as the library sees it: the parameters it trains, in a stable order.</summary>
public interface IParameterSource
{
    IReadOnlyList<Parameter> Parameters();
}
