/*
 * Plays the result sequence of a ten-segment wheel. Spin takes the pending wheelResultVal and
 * starts two coroutines. One turns the outer rim through five extra turns with an ease-out and
 * lands on the chosen segment. The other flips the centre image and spins a sibling "Sphere"
 * transform on Y, landing on a joker or non-joker angle. When the rim stops, the result goes to
 * FunTargetBetManager and FunTargetManager, a win or no-win sound is chosen from the submitted
 * bets, and the broach, title and stars blink for 3.5 seconds. isSpinning keeps spins from
 * overlapping, and OnDisable clears the timers, coroutines and spinner sound.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;

public class FunTargetWheelManager : MonoBehaviour
{
    [Header("Wheel Outer Rim Settings")]
    public GameObject wheelOuterRimObject;
    public float wheelOuterRimOffset;
    public float wheelOuterRimSpinDuration = 4;

    /// <summary>
    /// Pending result, 0 to 9, where -1 means none. Spin consumes it and puts -1 back, so each
    /// value set here drives one spin.
    /// </summary>
    [HideInInspector] public int wheelResultVal = -1;

    [Header("Custom Sound")]
    [SerializeField] private AudioClip customSpinSound;

    [Header("Blinking Broach Settings")]
    public Image broachImage;
    public Sprite broachNormalSprite;
    public Sprite broachBlinkSprite;
    public float blinkSpeed = 0.2f;
    private bool isBlinkOn = false;

    [Header("Blinking Fun Target Title")]
    public Image funTargetImage;
    public Sprite funTargetNormal;
    public Sprite funTargetBlink;
    public float funBlinkSpeed = 0.4f;
    private bool isFunBlinkOn = false;

    [Header("Stars Blink Animation")]
    public Transform starsParent;
    public float starBlinkSpeed = 1.5f;
    public float starMaxScale = 1.4f;
    private Coroutine _starBlinkCoroutine;
    /// <summary>
    /// Filled in OnEnable from the direct children of starsParent; _starOffsets holds one random
    /// phase per star so the stars pulse out of step.
    /// </summary>
    private Transform[] _stars;
    private float[] _starOffsets;

    [Header("Center Image Animation Settings")]
    public Image centerImageComponent;
    public Sprite trunkSprite;
    public Sprite jokerSprite;
    public Sprite oneXSprite;
    public float centerImageSpinDuration = 4f;
    [HideInInspector] public bool isJokerRound = false;

    [Header("Sphere Final Face Angles (Y axis)")]
    public float sphereJokerFinalY = -175f;
    public float sphereOtherFinalY = -150f;

    private Coroutine centerAnimationCoroutine;
    private bool isSpinning = false;
    /// <summary>
    /// Copy of isJokerRound that Spin takes just before the centre animation starts. The animation
    /// reads it once, so changing isJokerRound mid-spin leaves the running animation unchanged.
    /// </summary>
    private bool _jokerRoundCache = false;

    private void OnEnable()
    {
        CancelInvoke("ToggleBlink");
        CancelInvoke("ToggleFunTargetBlink");

        // The star list is rebuilt on each enable, so children added or removed while disabled are
        // picked up. Random offsets of 0 to 10 seconds give each star its own phase.
        if (starsParent != null)
        {
            int count = starsParent.childCount;
            _stars = new Transform[count];
            _starOffsets = new float[count];
            for (int i = 0; i < count; i++)
            {
                _stars[i] = starsParent.GetChild(i);
                _starOffsets[i] = UnityEngine.Random.Range(0f, 10f);
            }
        }
    }

    private void OnDisable()
    {
        CancelInvoke("ToggleBlink");
        CancelInvoke("ToggleFunTargetBlink");
        if (centerAnimationCoroutine != null) StopCoroutine(centerAnimationCoroutine);
        StopStarBlink();
        // Disabling ends a running spin's coroutine, so its spinner sound and flag end here too
        // and the next result can spin.
        if (isSpinning && SoundManager.instance != null)
        {
            if (customSpinSound != null) SoundManager.instance.StopCustomSpinner(customSpinSound);
            else SoundManager.instance.StopSpinner();
        }
        isSpinning = false;
    }

    public void Spin()
    {
        // While a spin runs, the call does nothing and leaves wheelResultVal in place for a later
        // call.
        if (wheelResultVal >= 0 && !isSpinning)
        {
            int winningIndex = wheelResultVal;
            wheelResultVal = -1;
            if (winningIndex < 0 || winningIndex > 9)
            {
                Debug.LogError("Index must be 0-9!");
                return;
            }

            // A blink left running from the previous result is stopped, and the broach is reset to
            // its normal sprite, before the new spin starts.
            CancelInvoke("ToggleBlink");
            if (broachImage != null && broachNormalSprite != null)
                broachImage.sprite = broachNormalSprite;
            isBlinkOn = false;

            _jokerRoundCache = isJokerRound;

            if (centerImageComponent != null)
            {
                if (centerAnimationCoroutine != null)
                    StopCoroutine(centerAnimationCoroutine);
                centerAnimationCoroutine = StartCoroutine(SpinCenterImageAnimation());
            }

            // StartCoroutine runs SpinWheelAnimation up to its first yield before it returns, so
            // isSpinning is already true when Spin returns and a second call in the same frame is
            // ignored. If wheelOuterRimObject is missing there is no yield, and the whole result
            // sequence finishes inside this call.
            StartCoroutine(SpinWheelAnimation(winningIndex));
        }
    }

    IEnumerator SpinWheelAnimation(int winningIndex)
    {
        if (isSpinning) yield break;
        isSpinning = true;

        if (wheelOuterRimObject != null)
        {
            // Each segment is 36 degrees. The rim turns from its current angle to targetAngle
            // minus 1800, which is five whole turns below the segment angle, so the final snap to
            // targetAngle shows no jump. Example: index 3 gives targetAngle 108 and finalAngle
            // -1692.
            float targetAngle = winningIndex * 36f;
            float currentAngle = wheelOuterRimObject.transform.eulerAngles.z % 360f;
            float finalAngle = targetAngle - 1800f;
            if (finalAngle > currentAngle) finalAngle -= 360f;

            float elapsedTime = 0f;
            if (SoundManager.instance != null)
            {
                if (customSpinSound != null) SoundManager.instance.PlayCustomSpinner(customSpinSound);
                else SoundManager.instance.PlaySpinner();
            }

            while (elapsedTime < wheelOuterRimSpinDuration)
            {
                elapsedTime += Time.deltaTime;
                float t = elapsedTime / wheelOuterRimSpinDuration;
                // Ease-out cubic, fast at first and slowing to a stop. On the last frame t can
                // pass 1, but Mathf.Lerp clamps its factor, so the angle does not go past
                // finalAngle.
                float easedT = 1f - Mathf.Pow(1f - t, 3f);
                float currentZ = Mathf.Lerp(currentAngle, finalAngle, easedT);
                wheelOuterRimObject.transform.rotation = Quaternion.Euler(0f, 0f, currentZ);
                yield return null;
            }

            if (SoundManager.instance != null)
            {
                if (customSpinSound != null) SoundManager.instance.StopCustomSpinner(customSpinSound);
                else SoundManager.instance.StopSpinner();
            }
            wheelOuterRimObject.transform.rotation = Quaternion.Euler(0f, 0f, targetAngle);
        }

        isSpinning = false;
        Debug.Log("Wheel Result = " + winningIndex);

        if (FunTargetBetManager.instance != null)
            FunTargetBetManager.instance.StartWinningButtonBlink(winningIndex);

        CancelInvoke("ToggleBlink");
        CancelInvoke("ToggleFunTargetBlink");

        // ToggleBlink and ToggleFunTargetBlink are started by name, so renaming either method
        // stops its blink without an error. A first delay of 0 shows the blink sprite on this same
        // frame.
        InvokeRepeating("ToggleBlink", 0f, blinkSpeed);
        InvokeRepeating("ToggleFunTargetBlink", 0f, funBlinkSpeed);

        StopStarBlink();
        if (starsParent != null)
            _starBlinkCoroutine = StartCoroutine(RunStarBlink());

        // Blinking and star pulsing run for 3.5 seconds and are then put back to their normal
        // state.
        StartCoroutine(StopBlinkingAfterDelay(3.5f));

        if (FunTargetManager.instance != null)
            FunTargetManager.instance.SpinCompleted();

        // Shifts the wheel index to the bet numbering: 0 becomes 9 and any other index drops by
        // one, so index 3 matches a bet whose bidNumber is 2.
        int uiIndex = (winningIndex == 0) ? 9 : winningIndex - 1;
        bool hasWin = false;

        if (FunTargetBetManager.instance != null && FunTargetBetManager.instance.submittedBetData != null)
            hasWin = FunTargetBetManager.instance.submittedBetData.Exists(b => b.bidNumber == uiIndex);

        if (SoundManager.instance != null)
        {
            if (hasWin) SoundManager.instance.PlayRoundOverWithWin();
            else SoundManager.instance.PlayRoundOverWithoutWin();
        }
    }

    IEnumerator StopBlinkingAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        CancelInvoke("ToggleBlink");
        CancelInvoke("ToggleFunTargetBlink");
        if (broachImage != null && broachNormalSprite != null)
            broachImage.sprite = broachNormalSprite;
        if (funTargetImage != null && funTargetNormal != null)
            funTargetImage.sprite = funTargetNormal;
        isBlinkOn = false;
        isFunBlinkOn = false;
        StopStarBlink();
    }

    /// <summary>
    /// Stops the star coroutine and sets every star back to scale 1, so stopping mid-pulse leaves
    /// no star enlarged.
    /// </summary>
    private void StopStarBlink()
    {
        if (_starBlinkCoroutine != null)
        {
            StopCoroutine(_starBlinkCoroutine);
            _starBlinkCoroutine = null;
        }
        if (_stars != null)
        {
            for (int i = 0; i < _stars.Length; i++)
                if (_stars[i] != null)
                    _stars[i].localScale = Vector3.one;
        }
    }

    private IEnumerator RunStarBlink()
    {
        while (true)
        {
            for (int i = 0; i < _stars.Length; i++)
            {
                if (_stars[i] == null) continue;
                // PingPong sweeps 0 to 1 and back, which is mapped to a scale from 1 to
                // starMaxScale. With starBlinkSpeed 1.5, one grow-and-shrink cycle takes 2/1.5,
                // about 1.33 seconds; each star's offset shifts where it sits in that cycle.
                float pp = Mathf.PingPong((Time.time + _starOffsets[i]) * starBlinkSpeed, 1f);
                float s = Mathf.Lerp(1f, starMaxScale, pp);
                _stars[i].localScale = new Vector3(s, s, s);
            }
            yield return null;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  Center icon spin — sphere spins on Y (flat wheel, trunk face)
    //  Joker round  → sphereJokerFinalY
    //  Other round  → sphereOtherFinalY
    // ═══════════════════════════════════════════════════════════════
    IEnumerator SpinCenterImageAnimation()
    {
        float elapsedTime = 0f;
        int spriteIndex = 0;
        bool isJokerRoundLocal = _jokerRoundCache;

        // Sprites cycled on each flip. For a non-joker round the index starts at 0 and is
        // pre-incremented, so the flips show oneX, trunk, trunk, oneX and so on; a joker round
        // shows only the joker.
        Sprite[] spinSprites = isJokerRoundLocal
            ? new Sprite[] { jokerSprite, jokerSprite, jokerSprite }
            : new Sprite[] { trunkSprite, oneXSprite, trunkSprite };

        centerImageComponent.gameObject.transform.rotation = Quaternion.identity;
        centerImageComponent.gameObject.transform.localScale = Vector3.one;
        centerImageComponent.sprite = isJokerRoundLocal ? jokerSprite : trunkSprite;

        // The sphere is looked up by name under the image's parent. If there is none, only the
        // image flips and the landing step is skipped.
        Transform sphereTransform = centerImageComponent.gameObject.transform.parent.Find("Sphere");
        float sphereCurrentRotY = 0f;
        if (sphereTransform != null)
            SetSphereY(sphereTransform, 0f);

        int totalFlips = 30;
        // With the default duration of 4 seconds the base flip is about 0.133 s. curFlipDur grows
        // from 0.3 to 3 times that, about 0.04 to 0.4 s, along t squared, so the flips slow down
        // most near the end.
        float flipDuration = centerImageSpinDuration / totalFlips;
        float flipTimer = 0f;
        bool halfFlipDone = false;

        // ── Drum roll: flips slow down, easing out ──
        while (elapsedTime < centerImageSpinDuration)
        {
            elapsedTime += Time.deltaTime;
            flipTimer += Time.deltaTime;

            float t = elapsedTime / centerImageSpinDuration;
            float curFlipDur = Mathf.Lerp(flipDuration * 0.3f, flipDuration * 3f, Mathf.Pow(t, 2f));
            float ft = Mathf.Clamp01(flipTimer / Mathf.Max(curFlipDur, 0.01f));

            float scaleX;
            // One flip squeezes the X scale from 1 to 0 over its first half, swaps the sprite once
            // at the halfway point, then widens back to 1. halfFlipDone is cleared during the
            // first half, so each flip swaps exactly once.
            if (ft < 0.5f)
            {
                scaleX = Mathf.Lerp(1f, 0f, ft * 2f);
                halfFlipDone = false;
            }
            else
            {
                scaleX = Mathf.Lerp(0f, 1f, (ft - 0.5f) * 2f);
                if (!halfFlipDone)
                {
                    halfFlipDone = true;
                    Sprite next = spinSprites[(++spriteIndex) % spinSprites.Length];
                    if (next != null) centerImageComponent.sprite = next;
                }
            }

            centerImageComponent.gameObject.transform.localScale = new Vector3(scaleX, 1f, 1f);

            // ── Sphere drum roll: 1200°/s easing down to 15°/s ──
            if (sphereTransform != null)
            {
                // Speed follows t squared from 1200 down to 15 degrees per second. The angle only
                // decreases and is kept in sphereCurrentRotY, which can run far below -360.
                float sphereSpeed = Mathf.Lerp(1200f, 15f, Mathf.Pow(t, 2f));
                sphereCurrentRotY -= sphereSpeed * Time.deltaTime;
                SetSphereY(sphereTransform, sphereCurrentRotY);
            }

            // The timer restarts after each flip. Because curFlipDur changes every frame, the next
            // flip uses whatever length is current at that time.
            if (flipTimer >= curFlipDur) flipTimer = 0f;
            centerImageComponent.gameObject.transform.rotation = Quaternion.identity;
            yield return null;
        }

        // ── Hard snap ──
        centerImageComponent.gameObject.transform.rotation = Quaternion.identity;
        centerImageComponent.gameObject.transform.localScale = Vector3.one;
        centerImageComponent.sprite = isJokerRoundLocal ? jokerSprite : trunkSprite;

        if (sphereTransform != null)
        {
            // Pick final angle based on joker vs other
            float exactFinalY = isJokerRoundLocal ? sphereJokerFinalY : sphereOtherFinalY;

            // Step forward from current position to land exactly on exactFinalY
            float landY = -((Mathf.Floor(Mathf.Abs(sphereCurrentRotY) / 360f) + 1f) * 360f) + exactFinalY;
            while (landY > sphereCurrentRotY) landY -= 360f;

            Debug.Log($"[Sphere] joker={isJokerRoundLocal} | " +
                      $"currentY={sphereCurrentRotY:F1} | " +
                      $"finalTargetY={landY:F1} | " +
                      $"exactFinalY={exactFinalY}");

            yield return StartCoroutine(SmoothLandSphere(sphereTransform, sphereCurrentRotY, landY, 0.7f, exactFinalY));

            // After two more frames the exact angle is applied again. It differs from landY by
            // whole turns, so the facing stays the same.
            yield return null;
            yield return null;
            SetSphereY(sphereTransform, exactFinalY);
            Debug.Log($"[Sphere] FORCE SET to exactFinalY={exactFinalY}");
        }
    }

    // Set sphere Y axis only
    private void SetSphereY(Transform t, float yAngle)
    {
        // Replaces the whole local rotation with a pure Y turn, so any local X or Z tilt on the
        // sphere is dropped.
        t.localRotation = Quaternion.AngleAxis(yAngle, Vector3.up);
    }

    // Ease sphere Y to final angle, sets exactFinalY directly at end
    private IEnumerator SmoothLandSphere(Transform sphereTransform, float fromY, float toY, float duration, float exactFinalY)
    {
        // Eases out cubically from fromY to toY over the given duration. The final hard set to
        // exactFinalY causes no jump because toY and exactFinalY face the same way.
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float y     = Mathf.Lerp(fromY, toY, eased);
            SetSphereY(sphereTransform, y);
            yield return null;
        }
        // SET exact value directly — subtract nothing, no offsets
        SetSphereY(sphereTransform, exactFinalY);
        Debug.Log($"[Sphere] SmoothLand done → hard set to {exactFinalY}");
    }

    private void ToggleBlink()
    {
        if (broachImage == null) return;
        // Each call swaps between the normal and blink sprites. isBlinkOn records which one is
        // showing, and StopBlinkingAfterDelay resets it.
        broachImage.sprite = isBlinkOn ? broachNormalSprite : broachBlinkSprite;
        isBlinkOn = !isBlinkOn;
    }

    private void ToggleFunTargetBlink()
    {
        if (funTargetImage == null) return;
        funTargetImage.sprite = isFunBlinkOn ? funTargetNormal : funTargetBlink;
        isFunBlinkOn = !isFunBlinkOn;
    }
}
