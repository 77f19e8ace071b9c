using System.Collections.Generic;

namespace Melvorio
{
    public static class TimeController
    {
        /// <summary>
        /// The digits as one-character strings, to tell whether a name starts with a number.
        /// </summary>
        public static readonly List<string> numbers = new List<string> { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
    }
}
