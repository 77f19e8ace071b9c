// The game's interfaces for objects that read themselves from a FastInStream and write themselves to a FastOutStream.
public interface IFastReadable
{
    void Read(FastInStream reader);
}

public interface IFastWritable
{
    void Write(FastOutStream writer);
}

public interface IFastSerializable : IFastReadable, IFastWritable
{
}
