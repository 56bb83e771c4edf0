// Stand-in for the CMS host's API: binary storage for media. Blobs keep their bytes in memory.
namespace EPiServer.Framework.Blobs;

public interface IBlobFactory
{
    /// <summary>A new, empty blob in <paramref name="container"/> for a file ending in <paramref name="extension"/>.</summary>
    Blob CreateBlob(Uri container, string extension);
}

public abstract class Blob
{
    public abstract Stream OpenRead();

    /// <summary>Replaces the blob's bytes with what is written once the stream is disposed.</summary>
    public abstract Stream OpenWrite();

    public byte[] ReadAllBytes()
    {
        using var stream = OpenRead();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

internal sealed class MemoryBlobFactory : IBlobFactory
{
    public Blob CreateBlob(Uri container, string extension) => new MemoryBlob();

    private sealed class MemoryBlob : Blob
    {
        private byte[] _bytes = [];

        public override Stream OpenRead() => new MemoryStream(Volatile.Read(ref _bytes), writable: false);

        public override Stream OpenWrite() => new CommitStream(bytes => Volatile.Write(ref _bytes, bytes));
    }

    private sealed class CommitStream(Action<byte[]> commit) : MemoryStream
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                commit(ToArray());
            }

            base.Dispose(disposing);
        }
    }
}
