namespace BrinoRex.Core.Sync;

/// <summary>
/// An entity that can be kept in a syncable store.
/// </summary>
public interface ISyncableEntity
{
}
