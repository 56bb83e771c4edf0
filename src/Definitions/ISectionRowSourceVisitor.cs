namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// Visits the kinds of section row sources.
/// </summary>
public interface ISectionRowSourceVisitor
{
	/// <summary>Visits a fixed row.</summary>
	/// <param name="row">The row definition.</param>
	void Visit(RowDefinition row);

	/// <summary>Visits a repeating element.</summary>
	/// <param name="repeating">The repeating element definition.</param>
	void Visit(RepeatingElementDefinition repeating);
}
