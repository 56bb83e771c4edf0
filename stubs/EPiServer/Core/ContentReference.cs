// Stand-in for the CMS host's API: content references, compared by content id.
namespace EPiServer.Core;

/// <summary>Points at one content item by its id; 0 is the empty reference.</summary>
public class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference Empty = new(0);

    /// <summary>The site's root page, created with the store.</summary>
    public static readonly ContentReference RootPage = new(1);

    /// <summary>The recycle bin under the root page.</summary>
    public static readonly ContentReference WasteBasket = new(2);

    /// <summary>The folder for blocks and assets shared by every site.</summary>
    public static readonly ContentReference GlobalBlockFolder = new(3);

    public ContentReference(int id) => ID = id;

    public int ID { get; }

    public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;

    /// <summary>The store keeps one version per language, so a reference never names a version; this copies it.</summary>
    public ContentReference ToReferenceWithoutVersion() => new(ID);

    public bool Equals(ContentReference? other) => other is not null && other.ID == ID;

    public override bool Equals(object? obj) => obj is ContentReference other && Equals(other);

    public override int GetHashCode() => ID;

    public override string ToString() => ID.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ContentReference? left, ContentReference? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);
}

/// <summary>A reference that names a page.</summary>
public class PageReference(int id) : ContentReference(id);
