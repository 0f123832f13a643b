/*
 * Exposes a read-only list of map resource fields, nothing more.
 */
namespace So.Client;

public interface IResourceFieldSource
{
    IReadOnlyList<MapResourceField> ResourceFields { get; }
}
