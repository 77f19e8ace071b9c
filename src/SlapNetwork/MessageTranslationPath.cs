namespace SlapNetwork
{
    /// <summary>
    /// The protocol version that picks the wire layout of a message. Num is the current version
    /// (encrypted fields included); None is the legacy layout without encryption; default is 0.
    /// </summary>
    public struct MessageTranslationPath
    {
        public static readonly MessageTranslationPath None = new MessageTranslationPath(0);
        public static readonly MessageTranslationPath Num = new MessageTranslationPath(4);

        readonly int version;

        MessageTranslationPath(int version)
        {
            this.version = version;
        }

        public static implicit operator int(MessageTranslationPath path)
        {
            return path.version;
        }
    }
}
