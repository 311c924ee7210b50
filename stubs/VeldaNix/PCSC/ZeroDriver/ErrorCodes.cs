// Replacement for the maker's VeldaNix.PCSC.ZeroDriver.ErrorCodes: the PC/SC status codes used here.
namespace VeldaNix.PCSC.ZeroDriver
{
    public static class ErrorCodes
    {
        public const uint SCARD_S_SUCCESS = 0x00000000;
    }
}
