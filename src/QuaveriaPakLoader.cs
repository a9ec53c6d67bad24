/*
 * The shield: it would open the encrypted pack of the broker libraries with the caller's key. This
 * build carries no decoder, so every key is refused and the pack stays closed; the libraries are
 * found under their plain names instead (stubs/ stands in for them).
 */
internal static class QuaveriaPakLoader
{
    public static bool IsUnlocked { get; private set; }

    public static void UnlockAndLoad(byte[] key)
        => throw new InvalidOperationException("key refused: this build cannot open the shield pack");

    public static void Lock() => IsUnlocked = false;
}
