/*
 * Plays one background track on an AudioSource that is added to this object on first use.
 * StopBgmWithFadeout sets a per-second drop that empties the current volume in one second; Update
 * applies it and stops the source at 0, and PlayBgm cancels it.
 */
using UnityEngine;

namespace Cloudstoy
{
    public class SoundManager : MonoBehaviour
    {
        const float FADEOUT_TIME = 1.0f;
        AudioSource bgmSource;
        float fadeoutSpeed;

        AudioSource BgmSource()
        {
            if (bgmSource == null)
            {
                bgmSource = gameObject.AddComponent<AudioSource>();
            }
            return bgmSource;
        }

        public bool IsPlayingSameAudioClip(AudioClip clip)
        {
            return fadeoutSpeed == 0 && BgmSource().isPlaying && BgmSource().clip == clip;
        }

        public void PlayBgm(AudioClip clip, bool loop, float volume)
        {
            fadeoutSpeed = 0;
            BgmSource().clip = clip;
            BgmSource().loop = loop;
            BgmSource().volume = volume;
            BgmSource().Play();
        }

        public void StopBgmWithFadeout()
        {
            // For example, volume 0.6 drops 0.6 per second, which is 0.01 per 1/60 s frame; at
            // volume 0 the speed is 0, so no fade starts.
            fadeoutSpeed = BgmSource().volume / FADEOUT_TIME;
        }

        void Update()
        {
            if (fadeoutSpeed > 0)
            {
                BgmSource().volume -= fadeoutSpeed * Time.deltaTime;
                if (BgmSource().volume <= 0)
                {
                    BgmSource().volume = 0;
                    BgmSource().Stop();
                    fadeoutSpeed = 0;
                }
            }
        }
    }
}
