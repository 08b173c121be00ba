// Stand-in for the host's dynamic data store API: stores and their items are kept in memory, no database.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Data.Dynamic
{
    public class DynamicDataStoreFactory
    {
        static readonly DynamicDataStoreFactory _instance = new DynamicDataStoreFactory();
        internal readonly Dictionary<string, DynamicDataStore> Stores = new Dictionary<string, DynamicDataStore>();

        public static DynamicDataStoreFactory Instance { get { return _instance; } }

        public DynamicDataStore CreateStore(Type type)
        {
            var store = new DynamicDataStore(new StoreDefinition(type));
            Stores[type.FullName] = store;
            return store;
        }

        public DynamicDataStore GetStore(string storeName)
        {
            DynamicDataStore store;
            Stores.TryGetValue(storeName, out store);
            return store;
        }

        public DynamicDataStore GetStore(Type type)
        {
            return GetStore(type.FullName);
        }
    }

    public class StoreDefinition
    {
        internal StoreDefinition(Type type)
        {
            StoreName = type.FullName;
            AllMappings = type.GetProperties().Select(p => new PropertyMap { PropertyName = p.Name }).ToList();
        }

        public string StoreName { get; private set; }
        public IEnumerable<PropertyMap> AllMappings { get; private set; }

        public static IEnumerable<StoreDefinition> GetAll()
        {
            return DynamicDataStoreFactory.Instance.Stores.Values.Select(s => s.StoreDefinition).ToList();
        }
    }

    public class PropertyMap
    {
        public string PropertyName { get; internal set; }
    }

    public class DynamicDataStore
    {
        readonly List<object> _items = new List<object>();

        internal DynamicDataStore(StoreDefinition definition)
        {
            StoreDefinition = definition;
        }

        public StoreDefinition StoreDefinition { get; private set; }

        /// <summary>
        /// Save only appends the item to a list here and returns nothing, whereas the host's store
        /// returns the saved item's Identity.
        /// </summary>
        public void Save(object item)
        {
            _items.Add(item);
        }

        public IOrderedQueryable<T> Items<T>()
        {
            return Query(_items.Cast<T>());
        }

        public IOrderedQueryable<object> Items()
        {
            return Items<object>();
        }

        public IOrderedQueryable<PropertyBag> ItemsAsPropertyBag()
        {
            return Query(_items.Select(item => item.ToPropertyBag()));
        }

        IOrderedQueryable<T> Query<T>(IEnumerable<T> items)
        {
            return new StoreQuery<T>(StoreDefinition.StoreName, items.AsQueryable().Expression);
        }
    }

    public class PropertyBag : Dictionary<string, object>
    {
    }

    public static class PropertyBagExtensions
    {
        // a bag as it is, else the object's public properties
        public static PropertyBag ToPropertyBag(this object item)
        {
            var bag = item as PropertyBag;
            if (bag != null)
            {
                return bag;
            }
            bag = new PropertyBag();
            foreach (var property in item.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                bag.Add(property.Name, property.GetValue(item, null));
            }
            return bag;
        }
    }
}
