using System.Collections.Concurrent;

namespace XBuilder.BLL;

/// <summary>
/// Keeps the most recent messages of the app with their time.
/// </summary>
public static class LogCollection
{
    const int Capacity = 1000;
    static readonly ConcurrentQueue<(DateTime Time, string Message)> messages = new();

    public static void Write(string message)
    {
        messages.Enqueue((DateTime.Now, message));
        while (messages.Count > Capacity)
        {
            messages.TryDequeue(out _);
        }
    }
}
