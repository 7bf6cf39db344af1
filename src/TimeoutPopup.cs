/*
 * Animates a retry dialog in on Start and out when Retry is tapped. Callers can set onRetry and
 * call SetMessage. Pressing Retry disables the button, plays a punch, invokes the callback and
 * then shrinks and fades the dialog, destroying it 0.25s later.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class TimeoutPopup : MonoBehaviour
{
    [Header("UI")]
    public CanvasGroup backgroundDimmer;
    public RectTransform panel;
    public RectTransform retryButtonTransform;
    public Button retryButton;
    public Text messageText;

    [Header("Animation Settings")]
    public float fadeDuration = 0.35f;
    public float popupBounce = 1.2f;
    public float popupBounceDuration = 0.35f;
    public float buttonAppearDelay = 0.15f;
    public float buttonAppearDuration = 0.25f;
    public float punchScale = 0.25f;

    /// <summary>
    /// This is optional, because the ?. call skips it when null; to run on the tap, it must be
    /// assigned before Retry is pressed.
    /// </summary>
    public System.Action onRetry;

    void Start()
    {
        backgroundDimmer.alpha = 0;
        panel.localScale = Vector3.zero;
        retryButtonTransform.localScale = Vector3.zero;

        retryButton.onClick.AddListener(() =>
        {
            // Disabled so a second tap before the popup is destroyed cannot retry again.
            retryButton.interactable = false;
            retryButtonTransform.DOPunchScale(
                new Vector3(punchScale, punchScale, 0),
                0.25f,
                8,
                0.8f
            );

            // The callback runs immediately rather than after the punch, and the punch plays while
            // the popup is hiding.
            onRetry?.Invoke();
            HidePopup();
        });

        ShowPopup();
    }

    public void SetMessage(string msg)
    {
        messageText.text = msg;
    }

    void ShowPopup()
    {
        DOTween.Kill(this);
        backgroundDimmer.DOFade(1f, fadeDuration);

        Sequence seq = DOTween.Sequence().SetTarget(this);
        seq.Append(panel.DOScale(popupBounce, popupBounceDuration).SetEase(Ease.OutBack));
        seq.Append(panel.DOScale(1f, 0.15f).SetEase(Ease.OutQuart));
        // With the defaults, the retry button starts scaling in 0.65s after opening (0.35 + 0.15 +
        // 0.15).
        seq.AppendInterval(buttonAppearDelay);
        seq.Append(retryButtonTransform.DOScale(1f, buttonAppearDuration).SetEase(Ease.OutBack));
    }

    void HidePopup()
    {
        DOTween.Kill(this);
        backgroundDimmer.DOFade(0, fadeDuration);

        panel.DOScale(0, 0.22f).SetEase(Ease.InBack);
        retryButtonTransform.DOScale(0, 0.18f).SetEase(Ease.InBack);

        Destroy(gameObject, 0.25f);
    }
}
