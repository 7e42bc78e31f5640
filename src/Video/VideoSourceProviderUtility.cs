/*
 * Searches loaded objects for a MonoBehaviour that implements IVideoSourceProvider and returns it
 * both as the interface and, through the out parameter, as the component.
 */
using UnityEngine;

namespace JalriTor.Video
{
    public static class VideoSourceProviderUtility
    {
        /// <summary>
        /// Results are unsorted, so with several providers it is undefined which one is returned.
        /// Objects outside a valid scene are always skipped, and inactive or disabled ones are
        /// skipped unless includeInactive is set. Both outputs are null when nothing matches.
        /// </summary>
        public static IVideoSourceProvider FindProvider(bool includeInactive, out MonoBehaviour behaviour)
        {
            behaviour = null;
            MonoBehaviour[] behaviours = includeInactive
                ? UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                : UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            if (behaviours == null)
            {
                return null;
            }

            for (int index = 0; index < behaviours.Length; index++)
            {
                MonoBehaviour candidate = behaviours[index];
                if (candidate == null)
                {
                    continue;
                }

                if (!candidate.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (!includeInactive && !candidate.isActiveAndEnabled)
                {
                    continue;
                }

                IVideoSourceProvider provider = candidate as IVideoSourceProvider;
                if (provider != null)
                {
                    behaviour = candidate;
                    return provider;
                }
            }

            return null;
        }
    }
}
