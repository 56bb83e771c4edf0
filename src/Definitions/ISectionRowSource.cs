namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// <summary>
/// A source of section rows — either a fixed row or a repeating element.
/// </summary>
public interface ISectionRowSource
{
	/// <summary>Dispatches this row source to the matching visitor method.</summary>
	/// <param name="visitor">The visitor to call.</param>
	void Accept(ISectionRowSourceVisitor visitor);
}
