namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>One row returned by the seeded-page picker.</summary>
public sealed record EditorPage(int ContentId, string Name, int SeededParentId);

/// <summary>One row returned by the move target picker.</summary>
public sealed record MoveTarget(int ContentId, string Name);
