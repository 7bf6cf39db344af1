/*
 * Confirmation dialog whose Yes action and message text depend on which of four flags is set: exit
 * loads the Dash scene, close quits the app, and logout or delete calls DashManager. Start zeroes
 * the dimmer and scales, wires both buttons, runs the show animation and then sets the message.
 * ShowPopup and HidePopup first kill any sequence targeted at this component, so the two can
 * interrupt each other. HidePopup fades the dialog out, shrinks it and destroys the object, so
 * each instance is shown once.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class QuitPopup : MonoBehaviour
{
    [Header("UI References")]
    public CanvasGroup backgroundDimmer;
    public RectTransform popupPanel;
    public RectTransform yesButtonTransform;
    public Button yesButton;
    public RectTransform noButtonTransform;
    public Button noButton;
    public Text messageText;
    /// <summary>
    /// The Yes handler and the message text both check these flags in the order exit, close,
    /// logout, delete, and the first true flag decides.
    /// </summary>
    public bool isExit = false;
    public bool isClose = false;
    public bool isLogout = false;
    public bool isDelateAccount = false;
    [Header("Animation Settings")]
    public float fadeDuration = 0.35f;
    public float popupBounce = 1.2f;
    public float popupBounceDuration = 0.35f;
    public float buttonAppearDelay = 0.15f;
    public float buttonAppearDuration = 0.25f;
    /// <summary>
    /// This amount is added to the x and y scale by the button punch, and z gets no punch.
    /// </summary>
    public float punchScale = 0.25f;

    private void Start()
    {
        // Initial states
        backgroundDimmer.alpha = 0f;
        popupPanel.localScale = Vector3.zero;
        yesButtonTransform.localScale = Vector3.zero;
        noButtonTransform.localScale = Vector3.zero;
        // Button events
        yesButton.onClick.AddListener(() =>
        {

            if (isExit)
            {

                // Exit loads the scene at once, with no punch and no hide animation.
                UnityEngine.SceneManagement.SceneManager.LoadScene("Dash");
                return;
            }
            if (isClose)
            {

                yesButton.interactable = false;
                // DOKill(true) completes any running tween on the button before the scale is reset
                // to 1, so the punch always starts from rest size.
                yesButtonTransform.DOKill(true);
                yesButtonTransform.localScale = Vector3.one;

                yesButtonTransform.DOPunchScale(
                    new Vector3(punchScale, punchScale, 0f),
                    0.25f,
                    8,
                    0.8f
                ).OnComplete(() =>
                {
                    // The app quits only after the 0.25s punch has finished.
                    Application.Quit();
                });
                return;
            }

            if (isLogout)
            {
                // With no DashManager instance, nothing happens and the popup stays open.
                if (DashManager.instance != null)
                {
                    DashManager.instance.LogOut();
                    HidePopup();
                }
            }
            else if (isDelateAccount)
            {
                Debug.Log("Delete Account confirmed.");

                if (DashManager.instance != null)
                {
                    Debug.Log("Calling DelateAccount from DashManager.");
                    DashManager.instance.DelateAccount();
                    HidePopup();
                }

            }

        });

        noButton.onClick.AddListener(OnNoClicked);

        // Auto show
        ShowPopup();

        // Set message text
        if (isExit)
        {
            messageText.text = "Are you sure you want to exit the game?";
        }
        else if (isClose)
        {
            messageText.text = "Are you sure you want to close the app?";
        }
        else if (isLogout)
        {
            messageText.text = "Are you sure you want to logout?";
        }
        else if (isDelateAccount)
        {
            messageText.text = "Are you sure you want to delete this account?";
        }

    }

    /// <summary>
    /// No is disabled first so repeat taps are ignored, and the popup hides only when the punch
    /// completes.
    /// </summary>
    void OnNoClicked()
    {
        noButton.interactable = false;
        noButtonTransform.DOKill(true);
        noButtonTransform.localScale = Vector3.one;

        noButtonTransform.DOPunchScale(
            new Vector3(punchScale, punchScale, 0f),
            0.25f,
            8,
            0.8f
        ).OnComplete(() =>
        {
            HidePopup();
        });
    }

    public void ShowPopup()
    {
        // This kills only tweens whose target is this component, which means the previous
        // sequence; the fade and scale tweens target the components themselves.
        DOTween.Kill(this);

        backgroundDimmer.DOFade(1f, fadeDuration);

        popupPanel.localScale = Vector3.zero;
        yesButtonTransform.localScale = Vector3.zero;
        noButtonTransform.localScale = Vector3.zero;

        // With the default settings, the panel grows to 1.2 in 0.35s and settles to 1 in 0.15s,
        // then after a 0.15s pause the buttons scale in from 0.65s to 0.9s.
        Sequence seq = DOTween.Sequence().SetTarget(this);

        // Panel bounce
        seq.Append(popupPanel
            .DOScale(popupBounce, popupBounceDuration)
            .SetEase(Ease.OutBack));

        seq.Append(popupPanel
            .DOScale(1f, 0.15f)
            .SetEase(Ease.OutQuart));

        // Buttons appear after delay
        seq.AppendInterval(buttonAppearDelay);

        // Yes is appended after the interval and No joined to it, so both scale in together once
        // the delay has passed.
        seq.Append(yesButtonTransform
            .DOScale(1f, buttonAppearDuration)
            .SetEase(Ease.OutBack));

        seq.Join(noButtonTransform
            .DOScale(1f, buttonAppearDuration)
            .SetEase(Ease.OutBack));
    }

    public void HidePopup()
    {
        DOTween.Kill(this);
        // Yes is disabled while the popup goes, so a second tap cannot run its action again.
        yesButton.interactable = false;

        backgroundDimmer.DOFade(0f, fadeDuration);

        popupPanel.DOScale(0f, 0.22f).SetEase(Ease.InBack);
        yesButtonTransform.DOScale(0f, 0.18f).SetEase(Ease.InBack);
        noButtonTransform.DOScale(0f, 0.18f).SetEase(Ease.InBack);

        // The 0.25s delay lets the 0.22s panel shrink and the 0.18s button shrink finish before
        // the object is removed.
        Destroy(gameObject, 0.25f);
    }
}
