/*
 * Gives one shared instance of each service component, made on first access: a new GameObject
 * named after the type, marked to survive scene loads, with the component added and cached in a
 * static field. These objects appear mid-run, so the host sends them Start and Update from the
 * next frame but never Awake.
 */
using UnityEngine;

namespace Cloudstoy
{
    public static class SingletonManager
    {
        static AdsController adsController;
        static SoundManager soundManager;
        static LocalizationManager localizationManager;
        static SocialWrapper socialWrapper;

        public static AdsController AdsController
        {
            get { return Get(ref adsController); }
        }

        public static SoundManager SoundManagerInstance
        {
            get { return Get(ref soundManager); }
        }

        public static LocalizationManager LocalizationManagerInstance
        {
            get { return Get(ref localizationManager); }
        }

        public static SocialWrapper SocialWrapperInstance
        {
            get { return Get(ref socialWrapper); }
        }

        static T Get<T>(ref T instance) where T : MonoBehaviour, new()
        {
            if (instance == null)
            {
                var singleton = new GameObject(typeof(T).Name);
                Object.DontDestroyOnLoad(singleton);
                instance = singleton.AddComponent<T>();
            }
            return instance;
        }
    }
}
