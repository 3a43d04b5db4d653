/*
 * Declares paired encode and decode operations for text and bytes, plus text validation and
 * checksums.
 */
namespace Aai
{
    public interface IAaiEncoder
    {
        public string EncodeText(string text);
        public string DecodeText(string text);
        public byte[] EncodeBytes(byte[] data);
        public byte[] DecodeBytes(byte[] data);
        public bool IsValid(string text);
        public uint ComputeChecksum(string text);
        /// <summary>
        /// Returns a success flag, with metadata passed back through the out parameter.
        /// </summary>
        public bool TryReadMetadata(byte[] data, out AaiMetadata metadata);
    }
}
