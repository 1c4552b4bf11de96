/*
 * Configures a decoder from a byte array of serialized properties.
 */
namespace SevenZip
{
    public interface ISetDecoderProperties
    {
        void SetDecoderProperties(byte[] properties);
    }
}
