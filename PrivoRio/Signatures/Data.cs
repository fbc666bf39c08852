/*
 * Abstract base: subclasses return signature bytes and an integer verification result.
 */
namespace PrivoRio.Signatures
{
    public abstract class Data
    {
        public abstract byte[] Sign();
        public abstract int Verify();
    }
}
