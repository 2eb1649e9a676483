/*
 * Effect record that passes whatever category and name it is given straight to EventEffect.
 */
namespace D2.Rules.Map
{
    public sealed record UnsupportedEffect(int Category, string Name)
        : EventEffect(Category, Name);
}
