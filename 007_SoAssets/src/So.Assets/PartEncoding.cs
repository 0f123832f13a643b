/*
 * Byte-sized enum of two encodings: Raw is 0 and Compact is 1.
 */
namespace So.Assets;

public enum PartEncoding : byte
{
    Raw, Compact,
}
