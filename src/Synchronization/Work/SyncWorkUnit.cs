using System;
using System.Collections.Generic;
using System.Data;

using Priravio.Sync.Configuration.Attributes;
using System.Linq;
using Priravio.Sync.Utlities;


namespace Hydrogen.Net.Synchronization.Work
{
    /// <summary>
    /// A base utility class for generating data for entities
    /// that have the synchronization attribute defined.
    /// </summary>
    public abstract class SyncWorkUnit : ISyncWorkUnit
    {
        /// <summary>
        /// Builds the dictionary of property names and values to be synchronized.
        /// </summary>
        public abstract Dictionary<string, string> GenerateData();

        public object Entity { get; private set; }

        public object EntityId { get; private set; }

        public Strategy.IPostStrategy PostStrategy { get; private set; }

        public WorkType WorkType { get; private set; }

        /// <summary>
        /// Extracts the value at the given position as a string.
        /// Dates are written in round-trip format.
        /// </summary>
        protected string GetStringValueFromStateArray(object[] stateArray, int pos)
        {
            // pos must lie within stateArray, otherwise IndexOutOfRangeException is thrown before
            // any conversion.
            object value = stateArray[pos];
            string val = string.Empty;
            // Null and values whose ToString is empty both become an empty string, never null, so
            // callers cannot tell the two apart.
            if (value != null && value.ToString() != string.Empty)
            {
                // Exact type test: only a boxed DateTime gets the "o" round-trip format, which
                // keeps Kind and full precision regardless of culture.
                if (value.GetType() == typeof(DateTime))
                {
                    val = ((DateTime)value).ToString("o");
                }
                else
                {
                    val = value.ToString();
                }
            }
            return val;
        }

        /// <summary>
        /// Same rules as the array overload, but the value is read from Entity, which must be an
        /// instance of the property's declaring type.
        /// </summary>
        protected string GetStringValueFromStateArray(System.Reflection.PropertyInfo propInfo)
        {
            object value = propInfo.GetValue(Entity);
            string val = string.Empty;
            if (value != null && value.ToString() != string.Empty)
            {
                if (value.GetType() == typeof(DateTime))
                {
                    val = ((DateTime)value).ToString("o");
                }
                else
                {
                    val = value.ToString();
                }
            }
            return val;
        }

        /// <summary>
        /// Returns the serialized form of the referenced property value at the given position.
        /// </summary>
        protected string GetSerializedStringFromStateArray(object[] stateArray, int pos, string propertyName)
        {
            object value = stateArray[pos];
            return DataSyncUtilities.GetSerializedObject(Entity, propertyName, value).ToString();
        }

        protected string GetSerializedStringFromStateArray(System.Reflection.PropertyInfo propInfo)
        {
            object value = propInfo.GetValue(Entity);

            return DataSyncUtilities.GetSerializedObject(Entity, propInfo.Name, value).ToString();
        }

        /// <summary>
        /// Returns the id of the entity referenced at the given position, or null if there is none.
        /// </summary>
        protected string GetIdStringValueFromStateArray(object[] stateArray, int pos)
        {
            // Unlike the plain value getters, this returns null rather than an empty string when
            // no id can be taken from the reference.
            object value = DataSyncUtilities.GetIdFromObjectReference(stateArray[pos]);
            if (value != null)
            {
                return value.ToString();
            }
            return null;
        }

        protected string GetIdStringValueFromStateArray(System.Reflection.PropertyInfo propertyInfo)
        {
            object value = DataSyncUtilities.GetIdFromObjectReference(propertyInfo.GetValue(Entity));
            if (value != null)
            {
                return value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Only abstract/virtual class, should have an sub-type or new instantiation however.
        /// Communicates an action performed on an entity to the DataSync framework abstraction.
        /// Includes the entity Id and the extracted data changes.
        /// </summary>
        public SyncWorkUnit(object entity, object entityId, WorkType workType, Strategy.IPostStrategy postStrategy)
        {
            Entity = entity;
            EntityId = entityId;
            PostStrategy = postStrategy;

            WorkType = workType;
        }

        /// <summary>
        /// Returns the AgentID of the first SyncObjectAttribute declared directly on the runtime
        /// type, with inheritance ignored, and throws ArgumentException when none is declared.
        /// </summary>
        protected string GetChangeAgentId(object @class)
        {
            foreach (var cAttribute in @class.GetType().GetCustomAttributes(false))
            {
                var attribute = cAttribute as SyncObjectAttribute;

                if (attribute != null)
                    return attribute.AgentID;
            }
            throw new ArgumentException(string.Format("{0} does not define a SynchronizationAttribute.", @class.GetType().Name));
        }

        protected void GetEntityId(object @class, Dictionary<string, string> data)
        {
            // If the runtime type lacks the attribute, attr is null and both data and EntityId are
            // left untouched.
            SyncObjectAttribute attr = (SyncObjectAttribute)@class.GetType().GetCustomAttributes(typeof(SyncObjectAttribute), false).FirstOrDefault();

            object value = attr?.GenerateId();
            if (value != null)
            {
                string key = attr.CustomIdProperty;
                // The incoming EntityId is written under CustomIdProperty before EntityId is
                // replaced by the generated value. The data therefore carries the old id, while
                // the post is keyed by the new one. An existing entry under that key is
                // overwritten.
                string val = EntityId.ToString();
                if (data.Keys.Contains(key))
                    data[key] = val;
                else
                    data.Add(key, val);
                EntityId = value;
            }
        }

        /// <summary>
        /// Called to perform this work.  Uses the strategy object to post the data
        /// representing this change event to the DataSync framework.
        /// </summary>
        public void Perform()
        {
            // GenerateData must run first, because GetEntityId adds its entry to the dictionary
            // that GenerateData returns.
            Dictionary<string, string> dataParams = GenerateData();

            GetEntityId(Entity, dataParams);

            int sourceVersion = 0;

            // EntityId must hold a boxed Guid by now, either as passed in or as generated;
            // otherwise the unboxing cast throws InvalidCastException. A missing attribute makes
            // GetChangeAgentId throw before anything is posted.
            PostStrategy.PerformPost(GetChangeAgentId(Entity), Hydrogen.Net.Services.ApplicationContext.LocalCredentials.PriravioUserId.ToString(), (Guid)EntityId, sourceVersion, dataParams);
        }
    }
}
