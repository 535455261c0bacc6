/*
 * Stand-in for Unity's Addressables package: a catalog of locators that the host fills, each key
 * holding locations, and a load that makes a location's asset only when it is asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        /// <summary>
        /// The asset's path, such as Assets/Audio/Greymoor.asset.
        /// </summary>
        string InternalId { get; }
        Type ResourceType { get; }
    }

    /// <summary>
    /// A location whose asset is made by load when it is loaded.
    /// </summary>
    public sealed class ResourceLocationBase : IResourceLocation
    {
        private readonly Func<object> load;
        public string InternalId { get; }
        public Type ResourceType { get; }

        public ResourceLocationBase(string internalId, Type resourceType, Func<object> load)
        {
            InternalId = internalId;
            ResourceType = resourceType;
            this.load = load;
        }

        internal object Load() { return load(); }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public sealed class AsyncOperationHandle<TObject>
    {
        public bool IsDone { get; internal set; }
        public TObject Result { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>
    /// A locator that the host fills with keys and their locations.
    /// </summary>
    public sealed class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<object, List<IResourceLocation>> map = new Dictionary<object, List<IResourceLocation>>();

        public IEnumerable<object> Keys { get { return map.Keys; } }

        public void Add(object key, IResourceLocation location)
        {
            if (!map.ContainsKey(key)) map[key] = new List<IResourceLocation>();
            map[key].Add(location);
        }

        /// <summary>
        /// True with the key's locations whose resource type fits type.
        /// </summary>
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            List<IResourceLocation> all;
            locations = map.TryGetValue(key, out all) ? all.Where(l => type.IsAssignableFrom(l.ResourceType)).ToList() : null;
            return locations != null && locations.Count > 0;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly List<IResourceLocator> locators = new List<IResourceLocator>();

        public static IEnumerable<IResourceLocator> ResourceLocators { get { return locators; } }

        public static void AddResourceLocator(IResourceLocator locator) { locators.Add(locator); }

        public static void ClearResourceLocators() { locators.Clear(); }

        /// <summary>
        /// Makes the location's asset; the handle is done at once.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location)
        {
            var asset = (TObject)((ResourceLocationBase)location).Load();
            return new AsyncOperationHandle<TObject> { IsDone = true, Result = asset };
        }
    }
}
