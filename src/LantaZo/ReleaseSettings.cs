/*
 * Supplies the update server origin, two fixed vendor origins and the PEM key used to check
 * release signatures, with environment variables able to override the origin and key, plus quick
 * checks of whether those values look usable.
 */
namespace LantaZo;

public static class ReleaseSettings
{
    /// <summary>
    /// A set environment variable wins even when it is empty, because ?? only falls back on null.
    /// </summary>
    public static readonly string Origin = Environment.GetEnvironmentVariable("LANTAZO_ORIGIN") ?? "https://203.0.113.10";
    public const string AccountOrigin = "https://account.game-vendor.example";
    public const string DownloadOrigin = "https://download.game-vendor.example";
    public static readonly string PublicKey = Environment.GetEnvironmentVariable("LANTAZO_PUBLIC_KEY") ?? """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAnCQws7j3H2Ylv+VCK94K
        clEoXL0m6dqeR0kySB0nfn4R+ZYoOU3Q1QsuTYPEORoX5eu/Ubw9VRGLcUzfchbl
        QJXUlxIbpnMepQTLkJcpC0xahizIM22Shg0M13PIMHHajP9jFXw40Rn1eicBVJ8s
        ZOagGi9wxySsffdMTqDuCLpWX69WNt2t8OWMRMOJIKtuvg5kf490jWy/JcMiHJE9
        3cU9rE2POQiebR8uoTtzj5wKyCBxCEmz7Lnt2EUyldFaGTNOGfrKzariGK3VNqlw
        rMBtNqrJCoJBSxrNyPMj/PbCUDz/PsGIpz568uznRy2ZjX6lVSsCAyFRPKwyYGx5
        By0ub7t4C6PAAnpFnzgYbeXUsR+iI6cP3OUDobOKP9RQ6z30IQ4jrwlHe63ApAIm
        vIuKJr57uWVeib5cJ72QTRl0a2mgVmXi/n/UazjR0BNOuX/3i3A8YT5aoOXk4AeV
        Q6CCroiZmGv7yhao9ZP452Pb922upsKPsNJs/seXaTypAgMBAAE=
        -----END PUBLIC KEY-----
        """;
    public const bool GamePublished = false;
    /// <summary>
    /// Only a prefix and substring test: an http origin fails, and any text containing the PEM
    /// header passes without being parsed as a key.
    /// </summary>
    public static bool Configured => Origin.StartsWith("https://") && PublicKey.Contains("BEGIN PUBLIC KEY");
    public static bool LoginConfigured => Origin.StartsWith("https://");
}
