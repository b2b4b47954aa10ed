// Stand-in for the data-sync library Priravio.Sync: the kind of a posted change.
namespace Priravio.Sync.DataStore.RefData
{
    public enum ActionType
    {
        Create,
        Update,
        Delete
    }
}
