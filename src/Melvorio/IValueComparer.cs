/*
 * Equality test between a T and a value of a different type U.
 */
namespace Melvorio

{

    public interface IValueComparer<T, U>

    {

        bool Equals(T obj, U value);

    }

}
