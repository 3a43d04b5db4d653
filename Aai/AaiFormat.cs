/*
 * Holds constant strings for the format's file extension and media type.
 */
namespace Aai
{
    public static class AaiFormat
    {
        public const string FileExtension = ".aai";
        public const string MimeType = "application/vnd.brabelor.aai";
    }
}
