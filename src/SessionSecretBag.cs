/*
 * Holds account passwords in memory, keyed case-insensitively by account id, until Forget or
 * ForgetAll removes them.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

/// <summary>
/// In-memory password bag keyed by account id.
/// </summary>
internal static class SessionSecretBag
{
    private static readonly ConcurrentDictionary<string, string> Secrets =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Remember(string accountId, string password)
    {
        // Empty ids or passwords are ignored, so a stored password is never overwritten with an
        // empty one.
        if (string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(password)) return;
        Secrets[accountId] = password;
    }

    /// <summary>
    /// Leaves the entry in place; Recall returns the same result.
    /// </summary>
    public static string? TakeOrPeek(string accountId)
    {
        return Secrets.TryGetValue(accountId, out var s) ? s : null;
    }

    public static string? Recall(string accountId) => TakeOrPeek(accountId);

    public static void Forget(string accountId) => Secrets.TryRemove(accountId, out _);

    public static void ForgetAll() => Secrets.Clear();
}
