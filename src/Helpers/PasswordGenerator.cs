using System.Security.Cryptography;

namespace ObviRo.Helpers;

public static class PasswordGenerator
{
    // Letters and digits that cannot be mistaken for one another when read aloud or typed over.
    private const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public static string Generate(int length) => RandomNumberGenerator.GetString(Alphabet, length);
}
