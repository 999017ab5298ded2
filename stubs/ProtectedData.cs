// Stand-in for the Windows Data Protection API (System.Security.Cryptography.ProtectedData), which
// exists only on Windows. Off Windows the test project compiles this file in its place. It hands
// the work to ASP.NET Core Data Protection: a key ring under the user's local application data and
// a protector whose purpose is the entropy, so data opens again only with the same entropy and
// other entropy throws CryptographicException, as DPAPI does.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalsavik",
            "protected-data-keys")));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector Protector(byte[]? entropy, DataProtectionScope scope)
        => Provider.CreateProtector(scope.ToString()).CreateProtector(Convert.ToBase64String(entropy ?? []));
}
