// Stand-in for the data-sync library Priravio.Sync: the attributes that mark classes and properties for sync.
//   [SyncObject(AgentID = "...", CustomIdProperty = "...")] on the class;
//   on properties: [SyncProperty] (value posted as text), [SyncObjectReference] (a [SyncObject] entity, posted as its id),
//   [SyncObjectCollection] (a collection of [SyncObject] entities, posted separately as a list of ids),
//   [SyncObjectPropertyReference("A", "B")] (a non-synced object, posted serialized as JSON, optionally only members A, B).
using System;

namespace Priravio.Sync.Configuration.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class SyncObjectAttribute : Attribute
    {
        /// <summary>
        /// The known id of the application or service that owns objects of this type.
        /// </summary>
        public string AgentID { get; set; }

        /// <summary>
        /// The entity's own (non-Guid) id property; when set, each post gets a generated sync object id and the
        /// entity's id is posted under this name.
        /// </summary>
        public string CustomIdProperty { get; set; }

        /// <summary>
        /// A new sync object id (boxed Guid) for types with a CustomIdProperty; null when the entity id is the sync id.
        /// </summary>
        public object GenerateId()
        {
            if (string.IsNullOrEmpty(CustomIdProperty))
            {
                return null;
            }

            return Guid.NewGuid();
        }
    }

    /// <summary>
    /// Marks a property whose value is synchronized; the base of the other property markers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class SyncPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// The property references another synchronized object; its id is posted.
    /// </summary>
    public class SyncObjectReferenceAttribute : SyncPropertyAttribute
    {
    }

    /// <summary>
    /// The property is a collection of synchronized objects; posted as a list of ids by a collection change.
    /// </summary>
    public class SyncObjectCollectionAttribute : SyncPropertyAttribute
    {
    }

    /// <summary>
    /// The property holds an object that is not synchronized itself; it is posted serialized, limited to the named
    /// members when any are given.
    /// </summary>
    public class SyncObjectPropertyReferenceAttribute : SyncPropertyAttribute
    {
        public SyncObjectPropertyReferenceAttribute(params string[] properties)
        {
            Properties = properties ?? new string[0];
        }

        public string[] Properties { get; }
    }
}
