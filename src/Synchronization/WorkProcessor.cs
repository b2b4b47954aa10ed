using Hydrogen.Net.Synchronization.Work;
using System.Collections;
using System.Collections.Generic;

namespace Hydrogen.Net.Synchronization
{
    /// <summary>
    /// Each factory builds one work unit and performs it at once on the calling thread; exceptions
    /// from the post propagate to the caller.
    /// </summary>
    public class WorkProcessor
    {
        public void Process(ISyncWorkUnit work)
        {
            // The unit is performed directly; nothing here queues, retries or catches a failure.
            work.Perform();
        }

        /// <summary>
        /// Can be called to create and add a new piece of work.
        /// Parses entity and provides all properties that can be synchronized.
        /// </summary>
        public static void CreateAddWorkUnit(object entity, object entityId)
        {
            AddWorkUnit newWorkUnit = new AddWorkUnit(entity, entityId);
            newWorkUnit.Perform();
        }

        /// <summary>
        /// Generates a work unit to represent this Update action. Once complete, the change set consisting 
        /// of the updated values of the passed in object will be persisted to the sync store and data sync framework.
        /// </summary>
        public static void CreateUpdateWorkUnit(object entity, object entityId)
        {
            UpdateWorkUnit newWorkUnit = new UpdateWorkUnit(entity, entityId);
            newWorkUnit.Perform();
        }

        /// <summary>
        /// Generates a work unit to represent this Delete action. Once complete, the change set will be persisted
        /// to the sync store and data sync framework.  No changes are made to the actual object being passed.
        /// </summary>
        public static void CreateDeleteWorkUnit(object entity, object entityId)
        {
            DelWorkUnit newWorkUnit = new DelWorkUnit(entity, entityId);
            newWorkUnit.Perform();
        }

        /// <summary>
        /// Generates a work unit that represents an update on a collection property on a parent object
        /// that represents a child collection relationship on the parent class to the class that is a
        /// target of change collection.
        /// </summary>
        /// <param name="collection">The collection Type that is being changed.</param>
        /// <param name="entity">The object instance that is associated with the collection as a property.</param>
        /// <param name="entityId">The entity Id of the parent object that contains the collection changes.</param>
        /// <param name="referencingPropertyName">The name of the property on the parent entity/object that implements the collection type.</param>
        public static void CreateCollectionUpdateWorkUnit(IEnumerable collection, object entity, object entityId, string referencingPropertyName)
        {
            // Collection changes are always posted as WorkType.Update, whatever kind of change
            // happened to the collection itself.
            CollectionChangeWorkUnit newWorkUnit = new CollectionChangeWorkUnit(collection, entity, entityId, WorkType.Update, referencingPropertyName);
            newWorkUnit.Perform();
        }
    }
}
