/*
 * Data class giving a transfer's size, chunk length, MIME type, tag and hash as public fields, all
 * of types TypeSerializer's table can write.
 */
namespace SlapNetwork.Messages.Common {
    public class FileHeader {
        public int size;
        public int chunkLen;
        public string mimeType;
        public string tag;
        public byte[] hash;

        public FileHeader() { }
        public FileHeader(int size, int chunkLen, string mimeType, string tag, byte[] hash) {
            this.size = size;
            this.chunkLen = chunkLen;
            this.mimeType = mimeType;
            this.tag = tag;
            this.hash = hash;
        }
    }
}
