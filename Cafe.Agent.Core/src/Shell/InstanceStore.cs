using System.Collections;

namespace Cafe.Agent.Core.Shell;

/// <summary>A read-only view over the list it is given, as handed to <see cref="IRunningGamesStore.Save"/>.</summary>
public sealed class InstanceStore<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
