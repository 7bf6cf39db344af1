/*
 * Shows an update popup whose button starts an in-app update and then displays its progress. When
 * showOnlyFirstAppOpen is set, Awake stores a PlayerPrefs flag on the first run, and on later runs
 * it hides the popup before Start can run. Start wires up the button. A click disables the button,
 * then runs the callback given to Init or, failing that, hands the popup to
 * UpdateManager.instance. Whoever runs the update reports back through SetProgress and
 * SetButtonInteractable, and progress reaching 1 hides the popup.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class AppUpdatePopup : MonoBehaviour
{
    public const string UpdateShownKey = "APP_UPDATE_SHOWN_ONCE";

    [Header("Show Rules")]
    [SerializeField] private bool showOnlyFirstAppOpen = true;
    [Header("UI References")]
    public Button updateButton;
    public TMP_Text updateButtonTextTMP;
    public Text updateButtonTextLegacy;
    public Image progressBar;
    public Text progressText;

    private Action updateAction;
    private bool popupSuppressed;

    private void Awake()
    {
        if (!showOnlyFirstAppOpen)
        {
            return;
        }

        // Only the key's presence is checked; the stored value is never read. The key is written
        // on the first Awake, so every later launch takes this branch.
        if (PlayerPrefs.HasKey(UpdateShownKey))
        {
            // If the object is reactivated later, Start sees this flag and leaves the button
            // unwired.
            popupSuppressed = true;
            gameObject.SetActive(false);
            return;
        }

        // Saved immediately so the flag persists even if the app quits before PlayerPrefs is next
        // flushed.
        PlayerPrefs.SetInt(UpdateShownKey, 1);
        PlayerPrefs.Save();
    }

    private void Start()
    {
        if (popupSuppressed)
        {
            return;
        }

        if (updateButton != null)
        {
            updateButton.onClick.AddListener(OnUpdateClicked);
        }

        SetProgress(0f);
    }

    private void OnDestroy()
    {
        if (updateButton != null)
        {
            updateButton.onClick.RemoveListener(OnUpdateClicked);
        }
    }

    /// <summary>
    /// A callback set here takes priority over UpdateManager, but only if Init is called before the
    /// first click.
    /// </summary>
    public void Init(Action onUpdate)
    {
        updateAction = onUpdate;
    }

    private void OnUpdateClicked()
    {
        if (updateButton != null)
        {
            // Disabled first so repeated clicks cannot start a second update; the fallback below
            // re-enables it when no updater exists.
            updateButton.interactable = false;
        }

        SetProgress(0f);

        if (updateAction != null)
        {
            updateAction();
            return;
        }

        if (UpdateManager.instance != null)
        {
            UpdateManager.instance.StartUpdate(this);
        }
        else
        {
            Debug.LogWarning("UpdateManager is missing, so the in-app update cannot start.");
            SetButtonInteractable(true);
        }
    }

    public void SetButtonInteractable(bool interactable)
    {
        if (updateButton != null)
        {
            updateButton.interactable = interactable;
        }
    }

    public void SetProgress(float progress)
    {
        // Example: 0.456 becomes RoundToInt(45.6) = 46, shown as "46%"; 1.3 clamps to 1 and closes
        // the popup, and -0.2 shows "0%".
        progress = Mathf.Clamp01(progress);
        string percentage = Mathf.RoundToInt(progress * 100f) + "%";

        if (updateButtonTextTMP != null)
        {
            updateButtonTextTMP.text = percentage;
        }

        if (updateButtonTextLegacy != null)
        {
            updateButtonTextLegacy.text = percentage;
        }

        if (progressBar != null)
        {
            progressBar.fillAmount = progress;
        }

        if (progressText != null)
        {
            progressText.text = Mathf.RoundToInt(progress * 100f) + "%";
        }

        // The popup is deactivated in the same call that sets "Update Complete!", so that text is
        // set on an object that is immediately hidden.
        if (progress >= 1f)
        {
            if (progressText != null)
            {
                progressText.text = "Update Complete!";
            }

            gameObject.SetActive(false);
        }
    }
}
