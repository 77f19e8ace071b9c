 

/*
 * NullChecks is 1 and ArrayBoundsChecks is 2, so DivideByZeroChecks follows implicitly as 3.
 */
namespace Unity.IL2CPP.CompilerServices

{
    public enum Option

    {

        NullChecks = 1,

        ArrayBoundsChecks = 2,

        DivideByZeroChecks,

    }

}
