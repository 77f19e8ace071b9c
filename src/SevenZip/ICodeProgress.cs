 

namespace SevenZip

{
    /// <summary>
    /// Either size may be -1, so guard against that before computing a ratio.
    /// </summary>
    public interface ICodeProgress

    {

        /// <summary>

        /// Callback progress.

        /// </summary>

        /// <param name="inSize">

        /// Input size. -1 if unknown.

        /// </param>

        /// <param name="outSize">

        /// Output size. -1 if unknown.

        /// </param>

        void SetProgress(long inSize, long outSize);

    }

}
