/*
 * Concrete float version of MenuValueSource, giving Unity a non-generic type to attach as a
 * component.
 */
namespace Melvorio
{

public class MenuFloatSource : MenuValueSource<float>
{
}
}
