/*
 * Concrete int version of MenuValueSource, giving Unity a non-generic type to attach as a
 * component.
 */
namespace Melvorio
{

public class MenuIntSource : MenuValueSource<int>
{
}
}
