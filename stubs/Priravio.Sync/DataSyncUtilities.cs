// Stand-in for the data-sync library Priravio.Sync: reflection helpers over the sync attributes (SyncAttributes.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Priravio.Sync.Configuration.Attributes;

namespace Priravio.Sync.Utlities
{
    public static class DataSyncUtilities
    {
        /// <summary>
        /// True when the object's class carries SyncObjectAttribute.
        /// </summary>
        public static bool IsSynchronized(object obj)
        {
            return obj != null && GetSyncObjectAttribute(obj.GetType()) != null;
        }

        /// <summary>
        /// True when the object's class is synchronized and the property carries a sync property marker.
        /// </summary>
        public static bool IsPropertySynchronized(object entity, string propertyName)
        {
            PropertyInfo property = GetProperty(entity, propertyName);
            return property != null && IsSynchronized(entity) && property.IsDefined(typeof(SyncPropertyAttribute), true);
        }

        /// <summary>
        /// True when the property is a collection of synchronized objects.
        /// </summary>
        public static bool IsPropertyObjectCollection(object entity, string propertyName)
        {
            PropertyInfo property = GetProperty(entity, propertyName);
            if (property == null)
            {
                return false;
            }

            return property.IsDefined(typeof(SyncObjectCollectionAttribute), true)
                || (property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                    && GetSyncObjectAttribute(GetElementType(property.PropertyType)) != null);
        }

        /// <summary>
        /// True when the property references another synchronized object (posted as its id).
        /// </summary>
        public static bool IsPropertyObjectReference(object entity, string propertyName)
        {
            PropertyInfo property = GetProperty(entity, propertyName);
            if (property == null)
            {
                return false;
            }

            return property.IsDefined(typeof(SyncObjectReferenceAttribute), true) || GetSyncObjectAttribute(property.PropertyType) != null;
        }

        /// <summary>
        /// True when the property holds a non-synchronized object that is posted serialized.
        /// </summary>
        public static bool IsPropertyObjectPropertyReference(object entity, string propertyName)
        {
            PropertyInfo property = GetProperty(entity, propertyName);
            return property != null && property.IsDefined(typeof(SyncObjectPropertyReferenceAttribute), true);
        }

        /// <summary>
        /// The id of a referenced synchronized object: its CustomIdProperty, else its Id property; null for null.
        /// </summary>
        public static object GetIdFromObjectReference(object reference)
        {
            if (reference == null)
            {
                return null;
            }

            Type type = reference.GetType();
            SyncObjectAttribute attribute = GetSyncObjectAttribute(type);
            string idName = string.IsNullOrEmpty(attribute?.CustomIdProperty) ? "Id" : attribute.CustomIdProperty;
            PropertyInfo idProperty = type.GetProperty(idName, BindingFlags.Public | BindingFlags.Instance);

            if (idProperty == null)
            {
                throw new InvalidOperationException(string.Format("{0} has no id property '{1}'.", type.Name, idName));
            }

            return idProperty.GetValue(reference);
        }

        /// <summary>
        /// The JSON form of the value of the property (only the members its attribute names, when it names any);
        /// an empty string for null, never null.
        /// </summary>
        public static object GetSerializedObject(object entity, string propertyName, object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            PropertyInfo property = GetProperty(entity, propertyName);
            SyncObjectPropertyReferenceAttribute attribute = property?.GetCustomAttribute<SyncObjectPropertyReferenceAttribute>(true);

            if (attribute == null || attribute.Properties.Length == 0)
            {
                return JsonConvert.SerializeObject(value);
            }

            Dictionary<string, object> members = new Dictionary<string, object>();
            foreach (string name in attribute.Properties)
            {
                PropertyInfo member = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (member != null)
                {
                    members[name] = member.GetValue(value);
                }
            }

            return JsonConvert.SerializeObject(members);
        }

        private static SyncObjectAttribute GetSyncObjectAttribute(Type type)
        {
            return type?.GetCustomAttribute<SyncObjectAttribute>(true);
        }

        private static PropertyInfo GetProperty(object entity, string propertyName)
        {
            if (entity == null || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            return entity.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        }

        private static Type GetElementType(Type collectionType)
        {
            if (collectionType.IsArray)
            {
                return collectionType.GetElementType();
            }

            foreach (Type interfaceType in collectionType.GetInterfaces())
            {
                if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return interfaceType.GetGenericArguments()[0];
                }
            }

            return collectionType.IsGenericType && collectionType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? collectionType.GetGenericArguments()[0]
                : null;
        }
    }
}
