/*
 * Declares conversion to a string from either a stream or a string input.
 */
namespace Aai
{
    public interface IAaiConverter
    {
        public string Convert(System.IO.Stream stream);
        public string Convert(string input);
    }
}
