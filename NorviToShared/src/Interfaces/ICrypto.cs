/*
 * Single-method contract turning a raw password string into a hashed string.
 */
namespace NorviTo.Shared.Interfaces
{
    public interface ICrypto
    {
        string hashPassword(string rawPassword);
    }
}
