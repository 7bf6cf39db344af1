/*
 * Spins its object around world Y and switches among up to three textures using two copies of its
 * material. StartSpin sets full speed, and StopSpin starts a linear slowdown after which the
 * current texture is shown alone. While spinning, every switchInterval seconds the next texture is
 * loaded into the second material. The two materials are then blended by their _Color alpha over
 * fadeDuration, after which the texture is copied into the first material. Update runs spin,
 * switch and fade in that order every frame.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
public class SphereBallRotate : MonoBehaviour
{
    [Header("3 Ball Textures")]
    public Texture2D[] ballTextures = new Texture2D[3];

    [Header("Spin Settings")]
    public float spinSpeed     = 180f;
    public float deceleration  = 120f;

    [Header("Texture Switch (while spinning)")]
    public float switchInterval = 2.5f;
    public float fadeDuration   = 0.5f;

    /// <summary>
    /// Property IDs are looked up once, so the per-frame calls avoid looking up the names each
    /// time.
    /// </summary>
    private static readonly int TexID  = Shader.PropertyToID("_MainTex");
    private static readonly int ColorID = Shader.PropertyToID("_Color");

    // two material slots for crossfade
    private Renderer  _rend;
    private Material  _matA;
    private Material  _matB;

    private float _currentSpeed = 0f;
    private bool  _isSpinning   = false;
    private bool  _isStopping   = false;
    private int   _currentTex   = 0;
    private int   _nextTex      = 1;
    private float _switchTimer  = 0f;
    private float _fadeProgress = 1f;

    void Start()
    {
        _rend  = GetComponent<Renderer>();

        // copy the original material for each slot
        _matA = new Material(_rend.sharedMaterial);
        _matB = new Material(_rend.sharedMaterial);

        _matA.SetTextureOffset(TexID, Vector2.zero);
        _matA.SetTextureScale(TexID, Vector2.one);
        _matB.SetTextureOffset(TexID, Vector2.zero);
        _matB.SetTextureScale(TexID, Vector2.one);

        SetTexToMat(_matA, 0);
        SetTexToMat(_matB, 1);

        // assign both materials to renderer
        _rend.materials = new Material[] { _matA, _matB };

        // render order: mat0 first, mat1 on top
        ApplyBlend(1f);
    }

    void Update()
    {
        SpinUpdate();
        SwitchUpdate();
        FadeUpdate();
    }

    // ── SPIN ──────────────────────────────────────────────
    void SpinUpdate()
    {
        if (_isSpinning && !_isStopping)
        {
            transform.Rotate(0f, _currentSpeed * Time.deltaTime, 0f, Space.World);
        }
        else if (_isStopping)
        {
            // Linear slowdown. With spinSpeed 180 and deceleration 120, the ball stops after 1.5
            // s, turning another 135 degrees.
            _currentSpeed -= deceleration * Time.deltaTime;
            _currentSpeed  = Mathf.Max(_currentSpeed, 0f);
            transform.Rotate(0f, _currentSpeed * Time.deltaTime, 0f, Space.World);
            if (_currentSpeed <= 0f)
            {
                _isSpinning = false;
                _isStopping = false;
                // _currentTex only advances when a fade completes, so stopping in the middle of a
                // fade shows the texture from before that fade.
                ShowTexture(_currentTex);
            }
        }
    }

    // ── SWITCH while spinning ─────────────────────────────
    void SwitchUpdate()
    {
        if (!_isSpinning) return;
        // The timer only runs while spinning and is not reset by StartSpin, so elapsed time
        // carries over between spins.
        _switchTimer += Time.deltaTime;
        if (_switchTimer >= switchInterval)
        {
            _switchTimer = 0f;
            // With three textures the order is 0, 1, 2, 0. Max keeps the modulo valid for an empty
            // array; with one texture, next equals the current index and StartFade ignores it.
            int next = (_currentTex + 1) % Mathf.Max(ballTextures.Length, 1);
            StartFade(next);
        }
    }

    // ── FADE ──────────────────────────────────────────────
    void FadeUpdate()
    {
        if (_fadeProgress >= 1f) return;
        // Progress goes from 0 to 1 over fadeDuration, which is floored at 0.01 s to avoid
        // dividing by zero.
        _fadeProgress += Time.deltaTime / Mathf.Max(fadeDuration, 0.01f);
        _fadeProgress  = Mathf.Clamp01(_fadeProgress);
        ApplyBlend(_fadeProgress);

        if (_fadeProgress >= 1f)
        {
            // fade done — copy new texture to matA cleanly
            _currentTex = _nextTex;
            SetTexToMat(_matA, _currentTex);
            _matA.SetTextureOffset(TexID, Vector2.zero);
            _matA.SetTextureScale(TexID, Vector2.one);
            ApplyBlend(1f);  // full matA, hide matB
        }
    }

    void ApplyBlend(float t)
    {
        // t=1 → show A (current), hide B
        // t=0 → show B (new), hide A
        _matA.SetColor(ColorID, new Color(1f, 1f, 1f, t));
        _matB.SetColor(ColorID, new Color(1f, 1f, 1f, 1f - t));
    }

    void StartFade(int toIndex)
    {
        // Asking for the texture already shown starts no fade.
        if (toIndex == _currentTex) return;
        _nextTex      = toIndex;
        _fadeProgress = 0f;
        // load new texture into matB
        SetTexToMat(_matB, toIndex);
        _matB.SetTextureOffset(TexID, Vector2.zero);
        _matB.SetTextureScale(TexID, Vector2.one);
    }

    // Set only _MainTex on material — does NOT touch any other property
    void SetTexToMat(Material mat, int index)
    {
        if (ballTextures == null || index < 0 || index >= ballTextures.Length) return;
        if (ballTextures[index] != null)
            mat.SetTexture(TexID, ballTextures[index]);
    }

    // ── PUBLIC API ────────────────────────────────────────
    public void StartSpin()
    {
        _isSpinning = true;
        _isStopping = false;
        _currentSpeed = spinSpeed;
    }

    public void StopSpin()
    {
        if (!_isSpinning) return;
        _isStopping = true;
    }

    public void ShowTexture(int index)
    {
        if (index < 0 || index >= ballTextures.Length) return;
        _currentTex   = index;
        _fadeProgress = 1f;
        SetTexToMat(_matA, index);
        _matA.SetTextureOffset(TexID, Vector2.zero);
        _matA.SetTextureScale(TexID, Vector2.one);
        ApplyBlend(1f);
    }

    void OnDestroy()
    {
        if (_matA != null) Destroy(_matA);
        if (_matB != null) Destroy(_matB);
    }
}
