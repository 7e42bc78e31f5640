/*
 * Drives a streaming component that is reached only through reflection, behind IStreamProvider.
 * The constructor resolves one component instance on the host GameObject. It first matches
 * existing MonoBehaviours against a fixed list of full type names, then searches loaded assemblies
 * and adds the first type that resolves. That instance is the only state the other members read.
 * StartStream, StopStream and IsStreaming each try public members in a fixed name order and act on
 * the first usable match, and when no instance was resolved they return false or do nothing.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    /// <summary>
    /// Adapter for ADM Video Streamer plugin that works through reflection over a list of candidate type names.
    /// It will:
    /// 1) locate a MonoBehaviour on the host GameObject whose type name matches a known candidate
    /// 2) otherwise AddComponent the first candidate type found on the same GameObject
    /// 3) call common start/stop method names with a single RTMP/URL string argument
    /// </summary>
    public class AdmVideoStreamerAdapter : IStreamProvider
    {
        private readonly MonoBehaviour _host;
        /// <summary>
        /// Null when both lookups in the constructor failed; it is set only there, so a matching
        /// component added to the GameObject later is never picked up.
        /// </summary>
        private object _pluginInstance; // the component instance we found/added

        // Common type-name patterns used by these plugins
        private static readonly string[] CandidateTypeNames = new[]
        {
            "ADM.VideoStreamer.Streamer",
            "ADMVideoStreamer.Streamer",
            "VideoStreamer.Streamer",
            "ADM.VideoStreamer.AdmStreamer",
            "AdmVideoStreamer"
        };

        /// <summary>
        /// Order matters because the first name that resolves and runs wins, so the generic "Start"
        /// is tried only after the more specific names.
        /// </summary>
        private static readonly string[] StartMethodNames = new[]
        {
            "StartStream", "StartBroadcast", "StartStreaming", "Start"
        };

        private static readonly string[] StopMethodNames = new[]
        {
            "StopStream", "StopBroadcast", "StopStreaming", "Stop"
        };

        private static readonly string[] IsStreamingProps = new[]
        {
            "IsStreaming", "Streaming", "IsLive"
        };

        public AdmVideoStreamerAdapter(MonoBehaviour host)
        {
            _host = host;
            // With ?? a matching existing component prevents adding another;
            // TryAddCandidateComponent runs only when none matched.
            _pluginInstance = TryFindExistingComponent(host.gameObject) ?? TryAddCandidateComponent(host.gameObject);
        }

        public bool IsStreaming
        {
            get
            {
                if (_pluginInstance == null) return false;
                Type t = _pluginInstance.GetType();
                // Only a public instance property of exact type bool counts, so an int "IsLive" is
                // skipped and the next name is tried; if no name matches, the getter reports false
                // instead of throwing.
                foreach (var pname in IsStreamingProps)
                {
                    PropertyInfo pi = t.GetProperty(pname, BindingFlags.Public | BindingFlags.Instance);
                    if (pi != null && pi.PropertyType == typeof(bool))
                        return (bool)pi.GetValue(_pluginInstance);
                }
                return false;
            }
        }

        public bool StartStream(string rtmpUrl)
        {
            if (_pluginInstance == null) return false;
            if (string.IsNullOrWhiteSpace(rtmpUrl)) return false;

            Type t = _pluginInstance.GetType();

            // Prefer exact "Start..." method with one string param
            foreach (var mname in StartMethodNames)
            {
                // The string[] signature passed to GetMethod already limits matches to a single
                // string parameter. A throwing method, whose exception reaches the catch wrapped
                // by Invoke, is logged and the next name is tried.
                MethodInfo mi = t.GetMethod(mname, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (mi == null) continue;

                ParameterInfo[] ps = mi.GetParameters();
                try
                {
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    {
                        object res = mi.Invoke(_pluginInstance, new object[] { rtmpUrl });
                        // A bool return value is passed through as the result, while a void method
                        // (Invoke returns null) or any other return type counts as success.
                        return (res is bool b) ? b : true;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"ADM Adapter: Start call failed on {t.Name}.{mname}: {ex.Message}");
                }
            }

            // If plugin expects property-based configuration:
            TrySetStringProperty(_pluginInstance, t, "RtmpUrl", rtmpUrl);
            // All three names are attempted, not only the first one present, so a type exposing
            // several of them gets each one set; missing or read-only properties are skipped
            // silently.
            TrySetStringProperty(_pluginInstance, t, "Url", rtmpUrl);
            TrySetStringProperty(_pluginInstance, t, "StreamUrl", rtmpUrl);

            // Then try start method without args if present
            foreach (var mname in StartMethodNames)
            {
                // Reached only when no one-string start method succeeded. Here success means the
                // parameterless call did not throw, not that streaming actually began.
                MethodInfo mi = t.GetMethod(mname, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (mi == null) continue;

                ParameterInfo[] ps = mi.GetParameters();
                try
                {
                    if (ps.Length == 0)
                    {
                        mi.Invoke(_pluginInstance, null);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"ADM Adapter: Start() failed on {t.Name}.{mname}: {ex.Message}");
                }
            }

            // Reached when no start method exists under any listed name or every one threw.
            return false;
        }

        public void StopStream()
        {
            if (_pluginInstance == null) return;

            Type t = _pluginInstance.GetType();

            // Stops after the first parameterless method that runs without throwing; a throwing
            // one is logged and the next name is tried, and the caller is never told whether
            // anything ran.
            foreach (var mname in StopMethodNames)
            {
                MethodInfo mi = t.GetMethod(mname, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (mi == null) continue;

                try
                {
                    if (mi.GetParameters().Length == 0)
                    {
                        mi.Invoke(_pluginInstance, null);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"ADM Adapter: Stop call failed on {t.Name}.{mname}: {ex.Message}");
                }
            }
        }

        public string GetDebugName()
        {
            if (_pluginInstance == null) return "(no plugin instance found)";
            // Full type name of the resolved component, for diagnostics.
            return _pluginInstance.GetType().FullName;
        }

        // --- Helpers ---

        private static object TryFindExistingComponent(GameObject go)
        {
            // Look for known plugin component type names on the same GameObject first.
            var all = go.GetComponents<MonoBehaviour>();
            foreach (var c in all)
            {
                // Entries that compare equal to null under Unity's == overload are skipped.
                if (c == null) continue;
                // Matching is on the whole full name, ignoring case, so a same-named type in
                // another namespace does not match.
                var tn = c.GetType().FullName ?? "";
                foreach (var candidate in CandidateTypeNames)
                {
                    if (string.Equals(tn, candidate, StringComparison.OrdinalIgnoreCase))
                        return c;
                }
            }
            return null;
        }

        private static object TryAddCandidateComponent(GameObject go)
        {
            // We can't AddComponent without a Type object, so we need to find the type in loaded assemblies.
            foreach (var name in CandidateTypeNames)
            {
                // List order decides which type is added when several candidates are loaded.
                Type t = FindTypeInAppDomain(name);
                if (t == null) continue;

                try
                {
                    // A throwing AddComponent moves on to the next candidate, while a null return
                    // is handed back as is and ends the search.
                    return go.AddComponent(t);
                }
                catch
                {
                    // continue trying other candidates
                }
            }
            return null;
        }

        private static Type FindTypeInAppDomain(string fullName)
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                // The first assembly that defines the name wins.
                Type t = asm.GetType(fullName);
                if (t != null) return t;
            }
            return null;
        }

        private static void TrySetStringProperty(object instance, Type t, string propName, string value)
        {
            try
            {
                PropertyInfo pi = t.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                // Requires exact type string and a setter; any exception from the setter is
                // swallowed, so a failed set looks the same as a missing property.
                if (pi != null && pi.PropertyType == typeof(string) && pi.CanWrite)
                    pi.SetValue(instance, value);
            }
            catch { }
        }
    }
}
