/*
 * Declares loading an AaiRecord from either an AaiDocument or a string source.
 */
namespace Aai
{
    public interface IAaiRecordLoader
    {
        public AaiRecord Load(AaiDocument token);
        public AaiRecord Load(string source);
    }
}
