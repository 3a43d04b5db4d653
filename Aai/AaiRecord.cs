/*
 * Declares an empty sealed class with no members or behavior.
 */
namespace Aai
{
    public sealed class AaiRecord
    {
    }
}
