/*
 * Result codes with explicit values 0 to 7, so reordering members keeps each number fixed; OK is
 * 0, the default.
 */
using System.Security.Cryptography;



 

namespace SlapNetwork

{
    public enum ResponseCode

    {

        OK = 0,

        NotFound = 1,

        NotAllowed = 2,

        InvalidUser = 3,

        InvalidPassword = 4,

        NotImplemented = 5,

        InvalidValue = 6,

        InvalidRequest = 7

    }

}
