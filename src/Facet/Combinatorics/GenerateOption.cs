/*
 * Two-value switch telling a generator whether elements may repeat.
 */
namespace Facet.Combinatorics
{
    public enum GenerateOption
    {
        WithoutRepetition,
        WithRepetition
    }
}
