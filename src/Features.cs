/*
 * Holds which features are switched on, either globally or only for core, Unity or user code, and
 * answers queries for a method or an assembly by sorting it with AssemblyUtils. The four sets are
 * filled from constructor arguments or from LinkerOptions. Feature.All in a set turns on every
 * feature for that scope. A global setting always wins: anything enabled globally counts as
 * enabled for every group.
 */
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro;
using static AlreTro.AssemblyUtils;

namespace AlreTro
{
    public class Features
    {
        /// <summary>
        /// Global set; IsEnabledForGroup consults it on each group query, so a feature here is on
        /// for core, Unity and user code alike.
        /// </summary>
        readonly HashSet<Feature> _enabledFeatures = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForCore = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForUnity = new HashSet<Feature>();
        readonly HashSet<Feature> _enabledFeaturesForUser = new HashSet<Feature>();

        public Features()
        {}

        public Features(IEnumerable<Feature> enabledFeatures, IEnumerable<Feature> enabledFeaturesForCore, IEnumerable<Feature> enabledFeaturesForUnity, IEnumerable<Feature> enabledFeaturesForUser)
        {
            PopulateGroup(_enabledFeatures, enabledFeatures);
            PopulateGroup(_enabledFeaturesForCore, enabledFeaturesForCore);
            PopulateGroup(_enabledFeaturesForUnity, enabledFeaturesForUnity);
            PopulateGroup(_enabledFeaturesForUser, enabledFeaturesForUser);
        }

        public bool AnyEnabled
        {
            get
            {
                if (AnyEnabledInGroup(_enabledFeatures))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForCore))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUnity))
                    return true;
                if (AnyEnabledInGroup(_enabledFeaturesForUser))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Adds to whatever the sets already hold, so calling it after the four-argument
        /// constructor merges both sources.
        /// </summary>
        public void PopulateFromOptions()
        {
            PopulateGroup(_enabledFeatures, LinkerOptions.EnableFeature);
            PopulateGroup(_enabledFeaturesForCore, LinkerOptions.EnableFeatureForCore);
            PopulateGroup(_enabledFeaturesForUnity, LinkerOptions.EnableFeatureForUnity);
            PopulateGroup(_enabledFeaturesForUser, LinkerOptions.EnableFeatureForUser);
        }

        public bool IsEnabledForCore(Feature feature)
        {
            return IsEnabledForGroup(_enabledFeaturesForCore, feature);
        }

        public bool IsEnabledForUser(Feature feature)
        {
            return IsEnabledForGroup(_enabledFeaturesForUser, feature);
        }

        public bool IsEnabledForUnity(Feature feature)
        {
            return IsEnabledForGroup(_enabledFeaturesForUnity, feature);
        }

        public bool IsEnabledForAll(Feature feature)
        {
            if (_enabledFeatures.Contains(Feature.All))
                return true;

            return _enabledFeatures.Contains(feature);
        }

        public bool IsEnabledForAny(Feature feature)
        {
            return IsEnabledForAll(feature) || IsEnabledForCore(feature) || IsEnabledForUnity(feature) || IsEnabledForUser(feature);
        }

        /// <summary>
        /// Core is tested before Unity, so a method whose assembly passes both tests gets the core
        /// setting; anything else falls through to user.
        /// </summary>
        public bool IsEnabledFor(Feature feature, MethodDefinition method)
        {
            if (method.IsDefinedInCore())
                return IsEnabledForCore(feature);
            if (method.IsDefinedInUnity())
                return IsEnabledForUnity(feature);
            return IsEnabledForUser(feature);
        }

        /// <summary>
        /// Checks only whether a set is non-empty, not which features it holds; e.g. a global set
        /// with a single feature makes this true for every method.
        /// </summary>
        public bool AnyEnabledFor(MethodDefinition method)
        {
            if (_enabledFeatures.Count > 0)
                return true;

            if (method.IsDefinedInCore())
                return _enabledFeaturesForCore.Count > 0;
            if (method.IsDefinedInUnity())
                return _enabledFeaturesForUnity.Count > 0;
            return _enabledFeaturesForUser.Count > 0;
        }

        public bool AnyEnabledFor(AssemblyDefinition assembly)
        {
            if (_enabledFeatures.Count > 0)
                return true;

            if (assembly.IsCore())
                return _enabledFeaturesForCore.Count > 0;
            if (assembly.IsUnity())
                return _enabledFeaturesForUnity.Count > 0;
            return _enabledFeaturesForUser.Count > 0;
        }

        bool IsEnabledForGroup(HashSet<Feature> group, Feature feature)
        {

            // Example: with the group holding Feature.All, any feature is on; with the group empty
            // but the global set holding the feature, it is still on.
            if (group.Contains(Feature.All))
                return true;

            if (IsEnabledForAll(feature))
                return true;

            return group.Contains(feature);
        }

        static void PopulateGroup(HashSet<Feature> group, IEnumerable<Feature> values)
        {
            // A null source leaves the set unchanged.
            if (values == null)
                return;

            foreach (var value in values)
                group.Add(value);
        }

        static bool AnyEnabledInGroup(HashSet<Feature> group)
        {
            return group != null && group.Count > 0;
        }
    }
}
