// Stand-in for the TNet networking plug-in: the game server and its one client live in this process.
// TNServerInstance marks a local server as running on a port, TNManager connects to it, joins
// channels and spawns objects through [RCC] creation functions, and TNObject.Send calls [RFC]
// methods by name on the objects of its channel. Nothing goes over the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TNet
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RFC : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RCC : Attribute
    {
    }

    public static class TNServerInstance
    {
        internal static int tcpPort;

        /// <summary>
        /// udpPort, fileName and openPort are ignored and no socket is opened, whereas the TNet
        /// server listens on the given ports.
        /// </summary>
        public static bool Start(int tcpPort, int udpPort, string fileName, bool openPort)
        {
            if (TNServerInstance.tcpPort != 0)
                return false;

            TNServerInstance.tcpPort = tcpPort;
            return true;
        }
    }

    public static class TNManager
    {
        private static readonly HashSet<int> s_Channels = new HashSet<int>();

        // The channel of the object being created by an [RCC] function, so that its TNObject joins it.
        internal static int spawningChannel;

        public static bool isConnected { get; private set; }

        public static int playerID { get; private set; }

        /// <summary>
        /// Succeeds when this process runs a server on the port; the address is not contacted.
        /// </summary>
        public static void Connect(string address, int port)
        {
            // Connecting finishes here at once, whereas in TNet it is asynchronous and only
            // completes later, after the server answers.
            isConnected = TNServerInstance.tcpPort != 0 && TNServerInstance.tcpPort == port;
            playerID = isConnected ? 1 : 0;
            s_Channels.Clear();
            if (!isConnected)
                Debug.LogWarning($"[TNet] No server at {address}:{port}");
        }

        /// <summary>
        /// The password and persistent flag are ignored, so joining any channel succeeds once
        /// connected, whereas the TNet server checks a channel's password.
        /// </summary>
        public static void JoinChannel(int channelID, string password, bool persistent)
        {
            if (isConnected)
                s_Channels.Add(channelID);
        }

        public static bool IsInChannel(int channelID)
        {
            return isConnected && s_Channels.Contains(channelID);
        }

        /// <summary>
        /// The only player joined every channel first, so it hosts each one it is in.
        /// </summary>
        public static bool IsHosting(int channelID)
        {
            return IsInChannel(channelID);
        }

        public static void Instantiate(int channelID, string funcName, string path, bool persistent, params object[] objs)
        {
            if (!IsInChannel(channelID))
            {
                Debug.LogError($"[TNet] Instantiate: not in channel {channelID}");
                return;
            }

            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                Debug.LogError("[TNet] Instantiate: prefab not found: " + path);
                return;
            }

            MethodInfo rcc = FindCreationFunction(funcName);
            if (rcc == null)
            {
                Debug.LogError("[TNet] Instantiate: no [RCC] function named " + funcName);
                return;
            }

            GameObject go;
            spawningChannel = channelID;
            try
            {
                go = rcc.Invoke(null, new object[] { prefab }.Concat(objs ?? Array.Empty<object>()).ToArray()) as GameObject;
            }
            finally
            {
                spawningChannel = 0;
            }

            if (go == null)
                return;

            TNObject tno = go.GetComponent<TNObject>();
            if (tno == null)
                tno = go.AddComponent<TNObject>();
            tno.channelID = channelID;
        }

        private static MethodInfo FindCreationFunction(string funcName)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(flags))
                    {
                        if (method.Name == funcName && method.IsDefined(typeof(RCC), false))
                            return method;
                    }
                }
            }

            return null;
        }
    }

    public class TNObject : MonoBehaviour
    {
        private static readonly List<TNObject> s_Live = new List<TNObject>();

        [SerializeField] private int mChannelID;

        public int channelID
        {
            get
            {
                if (mChannelID == 0)
                    mChannelID = TNManager.spawningChannel;
                return mChannelID;
            }
            set => mChannelID = value;
        }

        /// <summary>
        /// Calls the [RFC] method named rfcName, on every component of the objects in this channel,
        /// when the target is the local player (the only one).
        /// </summary>
        public void Send(string rfcName, int playerID, params object[] objs)
        {
            if (!TNManager.isConnected || playerID != TNManager.playerID)
            {
                Debug.LogWarning($"[TNet] {rfcName}: no player {playerID}");
                return;
            }

            int channel = channelID;
            objs = objs ?? Array.Empty<object>();
            foreach (TNObject target in s_Live.ToArray())
            {
                if (target == null || target.channelID != channel)
                    continue;

                foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
                {
                    MethodInfo method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == rfcName && m.GetParameters().Length == objs.Length && m.IsDefined(typeof(RFC), true));
                    if (method == null)
                        continue;

                    ParameterInfo[] ps = method.GetParameters();
                    object[] args = new object[objs.Length];
                    for (int i = 0; i < objs.Length; i++)
                        args[i] = objs[i] == null || ps[i].ParameterType.IsInstanceOfType(objs[i])
                            ? objs[i]
                            : Convert.ChangeType(objs[i], ps[i].ParameterType);
                    method.Invoke(behaviour, args);
                }
            }
        }

        private void Awake()
        {
            s_Live.Add(this);
        }

        private void OnDestroy()
        {
            s_Live.Remove(this);
        }
    }

    public abstract class TNBehaviour : MonoBehaviour
    {
        private TNObject mTNO;

        public TNObject tno
        {
            get
            {
                if (mTNO == null)
                {
                    mTNO = GetComponent<TNObject>();
                    if (mTNO == null)
                        mTNO = gameObject.AddComponent<TNObject>();
                }
                return mTNO;
            }
        }

        protected virtual void Awake()
        {
            mTNO = tno;
        }
    }

    public static class UnityTools
    {
        public static GameObject Instantiate(GameObject prefab)
        {
            return UnityEngine.Object.Instantiate(prefab);
        }
    }
}
