/*
 * Writes the coder's properties to a caller-supplied Stream.
 */
using System.IO;



namespace SevenZip

{
    public interface IWriteCoderProperties

    {

        void WriteCoderProperties(Stream outStream);

    }

}
