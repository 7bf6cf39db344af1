/*
 * Keeps one sound player alive across scenes: the first instance becomes the static instance and
 * survives scene loads, while later copies destroy themselves. Short clips go through PlaySound as
 * one-shots on sfxSource, and the spinner methods put a looping clip on that same source, stopping
 * it only when that exact clip is still current. PlayClick and PlayTake share a frame stamp, so
 * PlayClick plays at most once per frame and not at all after PlayTake in the same frame.
 */
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager instance;

    [Header("Audio Source")]
    public AudioSource sfxSource;


    [Header("Game Sounds")]
    public AudioClip click;
    public AudioClip newRound;
    public AudioClip second;
    public AudioClip spinner;
    public AudioClip roundOverWithWin;
    public AudioClip roundOverWithoutWin;
    public AudioClip take;
    
    [Header("Fun Roller Specific")]
    public AudioClip funRollerClick;
    
    [Header("Fun Target Specific")]
    public AudioClip funTargetClick;

    int lastPlayClickFrame = -1;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);

            // Falls back to an AudioSource on the same object when none is set in the inspector.
            if (sfxSource == null)
                sfxSource = GetComponent<AudioSource>();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void PlaySound(AudioClip clip)
    {
        if (clip != null && sfxSource != null)
        {
            // PlayOneShot layers the clip over whatever the source plays, including a looping
            // spinner, without changing the source's assigned clip.
            sfxSource.PlayOneShot(clip);
        }
        else
        {
            Debug.LogError("AudioSource ya Clip missing!");
        }
    }


    public void PlaySpinner()
    {
        if (spinner != null && sfxSource != null)
        {
            // Assigning clip and calling Play replaces any loop already running on the shared
            // source, so only one spinner loops at a time.
            sfxSource.clip = spinner;
            sfxSource.loop = true;
            sfxSource.Play();
        }
    }

    public void StopSpinner()
    {
        // The clip check means that once another loop has replaced the spinner, this call does
        // nothing and loop stays set.
        if (sfxSource != null && sfxSource.clip == spinner && sfxSource.isPlaying)
        {
            sfxSource.Stop();
            sfxSource.loop = false;
        }
    }

    public void PlayCustomSpinner(AudioClip clip)
    {
        if (clip != null && sfxSource != null)
        {
            sfxSource.clip = clip;
            sfxSource.loop = true;
            sfxSource.Play();
        }
    }

    public void StopCustomSpinner(AudioClip clip)
    {
        if (sfxSource != null && sfxSource.clip == clip && sfxSource.isPlaying)
        {
            sfxSource.Stop();
            sfxSource.loop = false;
        }
    }

    public void PlayClick()
    {
        // One button sound a frame: a button's own handler and the scene's listener on every
        // button both ask for it.
        if (lastPlayClickFrame == Time.frameCount) return;
        lastPlayClickFrame = Time.frameCount;
        PlaySound(click);
    }

    public void PlayNewRound()
    {
        PlaySound(newRound);
    }

    public void PlaySecond()
    {
        PlaySound(second);
    }

    public void PlayRoundOverWithWin()
    {
        PlaySound(roundOverWithWin);
    }

    public void PlayRoundOverWithoutWin()
    {
        PlaySound(roundOverWithoutWin);
    }
    public void PlayTake()
    {
        // The take sound is this frame's button sound.
        lastPlayClickFrame = Time.frameCount;
        PlaySound(take);
    }

    public void StopAllSounds()
    {
        // Stop SFX Source at object
        if (sfxSource != null)
        {
            sfxSource.Stop();
        }

        // Stop every AudioSource in the scene
        AudioSource[] allSources = FindObjectsByType<AudioSource>(FindObjectsSortMode.None);

        foreach (AudioSource src in allSources)
        {
            src.Stop();
        }
    }
}
