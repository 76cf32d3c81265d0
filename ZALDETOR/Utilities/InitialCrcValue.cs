/*
 * Lists three named 16-bit starting values for a CRC calculation.
 */
namespace ZALDETOR.Utilities
{
    public enum InitialCrcValue
    {
        Zeros = 0x0000,
        NonZero1 = 0xffff,
        NonZero2 = 0x1d0f
    }


}
