/*
 * Two block scopes, Company and Person, numbered by declaration order.
 */
namespace AlveNix.Core.Rules
{
    public enum BlockSource
    {
        Company,
        Person
    }
}
