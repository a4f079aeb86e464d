namespace MiriDex.Client;

/// <summary>
/// The service holds no such customer (HTTP 404), which is an answer and not a failure.
/// </summary>
public sealed class MiriDexNotFoundException : Exception
{
    public MiriDexNotFoundException(string message)
        : base(message)
    {
    }
}
