/*
 * Shows a dimmed popup offering a reconnect button, and animates it in and out with DOTween. Start
 * hides every part, wires the button and shows the popup at once. A click succeeds when the device
 * reports any network route: the popup hides, then OnReconnectSuccess fires. Otherwise the button
 * shakes.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class InternetAlertManager : MonoBehaviour
{
    /// <summary>
    /// Raised only from a click that finds the network reachable, after HidePopup has started.
    /// </summary>
    public Action OnReconnectSuccess;
    [Header("UI References")]
    public CanvasGroup backgroundDimmer;
    public RectTransform popupPanel;
    public RectTransform reconnectButtonTransform;
    public Button reconnectButton;
    [Header("Animation Settings")]
    public float fadeDuration = 0.35f;
    public float popupBounce = 1.2f;
    public float popupBounceDuration = 0.35f;
    public float buttonAppearDelay = 0.15f;
    public float buttonAppearDuration = 0.25f;
    public float punchScale = 0.25f;

    void Start()
    {
        backgroundDimmer.alpha = 0f;
        popupPanel.localScale = Vector3.zero;
        reconnectButtonTransform.localScale = Vector3.zero;

        reconnectButton.onClick.AddListener(() =>
        {
            reconnectButtonTransform.DOPunchScale(new Vector3(punchScale, punchScale, 0f), 0.25f, 8, 0.8f);
            // NotReachable is the only state treated as offline, so this does not prove a server
            // can be reached.
            if (IsInternetAvailable())
            {
                HidePopup();
                OnReconnectSuccess?.Invoke();
                return;
            }
            // The button stays disabled until the shake completes, so taps during the shake are
            // ignored.
            reconnectButton.interactable = false;
            reconnectButtonTransform.localScale = Vector3.one;
            reconnectButtonTransform.DOShakePosition(0.3f, 10f, 20, 90f, false, true)
                .OnComplete(() => reconnectButton.interactable = true);
        });
        ShowPopup();
    }

    public bool IsInternetAvailable()
    {
        // Check if there's any network connectivity at all
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    public void ShowPopup()
    {
        // ShowPopup and HidePopup tag only the sequence with this, so only a running show sequence
        // is killed here. Tweens started directly on the dimmer or the transforms keep running.
        DOTween.Kill(this, false);

        backgroundDimmer.DOFade(1f, fadeDuration);
        backgroundDimmer.blocksRaycasts = true;

        popupPanel.localScale = Vector3.zero;
        reconnectButtonTransform.localScale = Vector3.zero;

        Sequence seq = DOTween.Sequence().SetTarget(this);

        // With the defaults, the panel grows from 0 to 1.2 in 0.35s, then settles to 1 in 0.15s.
        // After a 0.15s pause, the button grows from 0.65s to 0.9s.
        seq.Append(
            popupPanel.DOScale(popupBounce, popupBounceDuration)
                      .SetEase(Ease.OutBack)
        ).Append(
            popupPanel.DOScale(1f, 0.15f)
                      .SetEase(Ease.OutQuart)
        );

        seq.AppendInterval(buttonAppearDelay);

        // Appended after the interval, so the button grows once the delay has passed.
        seq.Append(
            reconnectButtonTransform.DOScale(1f, buttonAppearDuration)
                                    .SetEase(Ease.OutBack)
        );
    }


    public void HidePopup()
    {
        DOTween.Kill(this, false);

        backgroundDimmer.DOFade(0f, fadeDuration);
        // The hidden popup stays in the scene, so its dimmer stops catching taps.
        backgroundDimmer.blocksRaycasts = false;
        // Like the dimmer fade, these tweens are not tagged with this, so a later ShowPopup does
        // not kill them.
        popupPanel.DOScale(0f, 0.22f).SetEase(Ease.InBack);
        reconnectButtonTransform.DOScale(0f, 0.18f).SetEase(Ease.InBack);
    }

}
