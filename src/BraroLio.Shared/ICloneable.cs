/*
 * Generic clone contract; the covariant T lets an ICloneable<Derived> serve as ICloneable<Base>.
 */
namespace BraroLio.Shared;

public interface ICloneable<out T>
{
    T Clone();
}
