/*
 * Declares a parameterless source that returns an AaiDocument.
 */
namespace Aai
{
    public interface IAaiDocumentProvider
    {
        public AaiDocument GetDocument();
    }
}
