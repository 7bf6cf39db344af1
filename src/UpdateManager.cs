/*
 * Shows an update popup on Start while the PlayerPrefs key named by AppUpdatePopup is absent,
 * passing it a callback that starts the update. The update here only simulates progress: the
 * coroutine sets progress to 0, fills it over editorProgressDuration in unscaled time, sets 1 and
 * re-enables the popup's button. The updateInProgress flag turns away any further start until
 * ResetUpdateButton clears it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class UpdateManager : MonoBehaviour
{
    public static UpdateManager instance;

    [Header("UI Prefab")]
    [SerializeField] private AppUpdatePopup appUpdatePopupPrefab;

    [Header("Editor Testing")]
    [SerializeField] private float editorProgressDuration = 3f;

    private AppUpdatePopup currentUpdatePopup;
    private bool updateInProgress;
    void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Start()
    {
        if (!PlayerPrefs.HasKey(AppUpdatePopup.UpdateShownKey))
        {
            ShowUpdatePopup();
        }
            
    }
    private void ShowUpdatePopup()
    {
        if (appUpdatePopupPrefab != null)
        {
            currentUpdatePopup = Instantiate(appUpdatePopupPrefab);
            // The lambda reads currentUpdatePopup when it is invoked, not when the popup is
            // created.
            currentUpdatePopup.Init(() => StartUpdate(currentUpdatePopup));
        }
    }

    public void StartUpdate(AppUpdatePopup popup)
    {
        if (updateInProgress)
        {
            return;
        }

        currentUpdatePopup = popup;
        StartCoroutine(StartInAppUpdate());
    }

    private IEnumerator StartInAppUpdate()
    {
        updateInProgress = true;

        if (currentUpdatePopup != null)
        {
            currentUpdatePopup.SetProgress(0f);
        }

        Debug.LogWarning("Google Play in-app updates only run on an Android device build installed from Google Play. Showing editor progress simulation.");
        yield return SimulateProgress();

        ResetUpdateButton();
    }

    private IEnumerator SimulateProgress()
    {
        float elapsed = 0f;
        // Clamping to 0.1 seconds keeps a zero or negative setting from dividing by zero; with 3
        // seconds at 60 fps the bar fills over about 180 frames.
        float duration = Mathf.Max(0.1f, editorProgressDuration);

        while (elapsed < duration)
        {
            // Unscaled time keeps the bar moving when Time.timeScale is 0; the last step can pass
            // 1, such as 3.01/3, before the final SetProgress(1f).
            elapsed += Time.unscaledDeltaTime;

            if (currentUpdatePopup != null)
            {
                currentUpdatePopup.SetProgress(elapsed / duration);
            }

            yield return null;
        }

        if (currentUpdatePopup != null)
        {
            currentUpdatePopup.SetProgress(1f);
        }
    }

    private void ResetUpdateButton()
    {
        // The flag is cleared only here, after the simulation ends, so a start during the run is
        // ignored.
        updateInProgress = false;

        if (currentUpdatePopup != null)
        {
            currentUpdatePopup.SetButtonInteractable(true);
        }
    }
}
