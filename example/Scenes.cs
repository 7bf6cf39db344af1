// The host's part that Unity's scene files play: builds each scene and the prefabs from the
// scripts' own fields. Every UI field becomes a child object named after the field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>The server's base address: GAME_SERVER_URL, else the local server stand-in.</summary>
    public static string ServerUrl => (Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? "http://127.0.0.1:3000").TrimEnd('/') + "/";

    /// <summary>
    /// Runs as EngineHost.SceneLoader while the engine's build count is raised, so no Awake or
    /// OnEnable runs while fields are assigned here. The engine wakes the new root objects only
    /// after this returns.
    /// </summary>
    public static void Build(string scene)
    {
        switch (scene)
        {
            case "Splash": Splash(); break;
            case "Dash": Dash(); break;
            case "FunTarget": FunTarget(); break;
            case "FunRoller": FunRoller(); break;
            // An unknown name throws out of the scene load, though the engine's finally still
            // lowers its build count.
            default: throw new ArgumentException("No scene " + scene);
        }
    }

    static void Splash()
    {
        GS gs = Make<GS>("GS");
        gs.URL = ServerUrl;
        gs.InternetAlertPopup = Popup<InternetAlertManager>("InternetAlertPopup").gameObject;
        gs.quitPopup = Popup<QuitPopup>("QuitPopup");
        gs.timeoutPopupPrefab = Popup<TimeoutPopup>("TimeoutPopup").gameObject;
        GameObject forceLogout = new GameObject("ForceLogoutPopup");
        Add<Text>(forceLogout.transform, "TimeInfoText (Legacy) (1)");
        // The force-logout prefab holds only its text. GS adds ForceLogoutUIManager to each copy
        // it shows.
        gs.forceLogoutPopupPrefab = EngineHost.MakePrefab(forceLogout);

        SoundManager sound = Make<SoundManager>("SoundManager");
        // Assigned before Fill, which fills only empty fields, so no child object named sfxSource
        // is made.
        sound.sfxSource = sound.gameObject.AddComponent<AudioSource>();
        Fill(sound);
        Fill(Make<SplashManager>("SplashManager"));
    }

    static void Dash()
    {
        DashManager dash = Make<DashManager>("DashManager");
        Fill(dash);
        // The loading page object comes from Fill(dash). Its LoadingManager is filled next, so
        // that script's UI is made under the page.
        dash.loaddingPage.AddComponent<LoadingManager>();
        Fill(dash.loaddingPage.GetComponent<LoadingManager>());
        dash.loaddingPage.SetActive(false);
        dash.luckySpin1Checkmark.SetActive(false);
        dash.funRollerCheckmark.SetActive(false);

        // dashManager is assigned after Fill, so this DashManager replaces whatever Fill may have
        // put in that field.
        RegistrationManager registration = dash.registrationPage.AddComponent<RegistrationManager>();
        Fill(registration);
        registration.dashManager = dash;
        dash.registrationPage.SetActive(false);
        // The create-account button lives on the login page and swaps it for the registration
        // page.
        Action(dash.loginPage.transform, "createAccountButton", () =>
        {
            dash.registrationPage.SetActive(true);
            dash.loginPage.SetActive(false);
        });
        dash.loginPage.SetActive(false);

        AppUpdatePopup update = Make<AppUpdatePopup>("AppUpdatePopup");
        Fill(update);
        // Set finds the field by name among the serialized fields, so it reaches a private
        // [SerializeField] field as well; a wrong name throws from First.
        Set(Make<UpdateManager>("UpdateManager"), "appUpdatePopupPrefab", EngineHost.MakePrefab(update));

        DropdownSample sample = Make<DropdownSample>("DropdownSample");
        Fill(sample);
        Get<TMP_Dropdown>(sample, "dropdownWithPlaceholder").value = -1;
        Action(sample.transform, "dropdownButton", sample.OnButtonClick);
    }

    static void FunTarget()
    {
        FunTargetManager manager = Make<FunTargetManager>("FunTargetManager");
        Fill(manager);
        manager.FunTargetSocketManager = Make<FunTargetSocketManager>("FunTargetSocketManager");
        Make<FunTargetApiManager>("FunTargetApiManager");

        FunTargetUIManager ui = Make<FunTargetUIManager>("FunTargetUIManager");
        ui.gameObject.AddComponent<Canvas>();
        // The list gets its ten texts before Fill, which then skips it because it is not null.
        for (int i = 1; i <= 10; i++) ui.lastWinRounds.Add(Add<TMP_Text>(ui.transform, "lastWinRound" + i));
        Fill(ui);

        FunTargetBetManager bets = Make<FunTargetBetManager>("FunTargetBetManager");
        // One chip per amount, named after it: an amount of 100 gives "chip100".
        foreach (int amount in bets.betAmounts) bets.betAmountButtons.Add(Add<Button>(bets.transform, "chip" + amount));
        // For i = 0 to 8 the slots are named slot1 to slot9, and i = 9 gives slot0, whose amount
        // text is named slot0Amount.
        for (int i = 0; i < 10; i++)
        {
            // Slot i takes the bets on the number i + 1, and the last slot those on 0.
            Button slot = Add<Button>(bets.transform, "slot" + (i == 9 ? 0 : i + 1));
            slot.gameObject.AddComponent<Image>();
            bets.betValueButtons.Add(slot);
            bets.betAmountText.Add(Add<Text>(slot.transform, slot.name + "Amount"));
        }
        Fill(bets);

        FunTargetWheelManager wheel = Make<FunTargetWheelManager>("FunTargetWheelManager");
        wheel.wheelOuterRimObject = new GameObject("wheelOuterRim");
        wheel.wheelOuterRimObject.transform.SetParent(wheel.transform);
        Transform centre = new GameObject("centre").transform;
        centre.SetParent(wheel.transform);
        wheel.centerImageComponent = Add<Image>(centre, "centerImage");
        new GameObject("Sphere").transform.SetParent(centre);
        wheel.starsParent = new GameObject("stars").transform;
        wheel.starsParent.SetParent(wheel.transform);
        for (int i = 1; i <= 5; i++) new GameObject("star" + i).transform.SetParent(wheel.starsParent);
        Fill(wheel);

        FunTargetSelectBetManager select = Make<FunTargetSelectBetManager>("selectBetPanel");
        // A copy of the same amounts the chip buttons were made from, as an array.
        select.betAmount = bets.betAmounts.ToArray();
        select.wheelManager = wheel;
        select.playManager = manager;
        select.buttonParent = new GameObject("buttonParent").transform;
        select.buttonParent.SetParent(select.transform);
        GameObject prefab = new GameObject("selectBetButton");
        FunTargetSelectButtonManager selectButton = prefab.AddComponent<FunTargetSelectButtonManager>();
        selectButton.btn = prefab.AddComponent<Button>();
        prefab.AddComponent<Image>();
        selectButton.betAmountText = Add<Text>(prefab.transform, "betAmountText");
        // MakePrefab takes the button's tree out of the scene, so it is never woken or listed on
        // screen and serves only as a source for Instantiate.
        select.selectBetButton = EngineHost.MakePrefab(selectButton.btn);
        Fill(select);
        Action(select.transform, "increaseButton", select.IncreaseBet);
        Action(select.transform, "decreaseButton", select.DecreaseBet);
        Action(select.transform, "okButton", select.OK);
        // Hidden after Fill, so the panel's children already exist; selectBetPanelButton shows it
        // again.
        select.gameObject.SetActive(false);
        Action(ui.transform, "selectBetPanelButton", () => select.gameObject.SetActive(true));
    }

    static void FunRoller()
    {
        FunRollerManager manager = Make<FunRollerManager>("FunRollerManager");
        Fill(manager);
        manager.loadingPage.SetActive(false);
        // Assigned after Fill, so it replaces whatever Fill may have put in this field.
        manager.apiManager = Make<FunRollerApiManager>("FunRollerApiManager");

        Image diamondImage = Make<Image>("diamond");
        // The sprite is the 64 × 64 square at x 128 of a 512 × 256 texture.
        diamondImage.sprite = new Sprite { name = "diamondSprite", texture = new Texture2D(512, 256) { name = "diamondTexture" }, textureRect = new Rect(128, 0, 64, 64) };
        FunRollerDiamondPixelSpin diamond = diamondImage.gameObject.AddComponent<FunRollerDiamondPixelSpin>();

        GameObject ball = new GameObject("ball");
        ball.AddComponent<Renderer>().sharedMaterial = new Material(new Shader { name = "Standard" }) { name = "ballMaterial" };
        SphereBallRotate rotate = ball.AddComponent<SphereBallRotate>();
        // The array comes sized from the component itself, and each slot gets a blank 256 × 256
        // texture named by its index.
        for (int i = 0; i < rotate.ballTextures.Length; i++) rotate.ballTextures[i] = new Texture2D(256, 256) { name = "ballTexture" + i };

        InputField betField = Add<InputField>(manager.transform, "betField");
        // The field's text is read when the button is clicked, not when the scene is built.
        Action(manager.transform, "betButton", () => manager.apiManager.SubmitBetJson(betField.text));
        Action(manager.transform, "balanceButton", manager.apiManager.CallWinningBalanceAPI);
        Action(manager.transform, "exitButton", () =>
        {
            // Each click makes a new copy of the quit popup prefab under the manager. Moving it to
            // the last sibling puts it last in draw order, over the manager's buttons.
            QuitPopup popup = UnityEngine.Object.Instantiate(GS.instance.quitPopup, manager.transform);
            popup.isExit = true;
            popup.transform.SetAsLastSibling();
        });
        Action(manager.transform, "spinButton", () => { diamond.SetSpinning(true); rotate.StartSpin(); });
        Action(manager.transform, "stopButton", () => { diamond.SetSpinning(false); rotate.StopSpin(); });
    }

    // A popup prefab: its dimmer holds the panel, which holds the buttons and text.
    static T Popup<T>(string name) where T : MonoBehaviour
    {
        T popup = Make<T>(name);
        Transform dimmer = Add<CanvasGroup>(popup.transform, "backgroundDimmer").transform;
        // Only TimeoutPopup's panel is named "panel". Fill looks under either path, so the popup's
        // UI fields are made inside the panel.
        Add<RectTransform>(dimmer, typeof(T) == typeof(TimeoutPopup) ? "panel" : "popupPanel");
        Fill(popup);
        return EngineHost.MakePrefab(popup);
    }

    static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    static T Add<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        // Every GameObject already carries a RectTransform as its transform, so asking for one
        // returns that instead of adding a second.
        return typeof(T) == typeof(RectTransform) ? go.transform as T : go.AddComponent<T>();
    }

    static void Action(Transform parent, string name, UnityEngine.Events.UnityAction action) =>
        Add<Button>(parent, name).onClick.AddListener(action);

    /// <summary>
    /// DeclaredOnly limits this to the component's own class, so fields inherited from a base
    /// script are neither filled nor reached by Set and Get.
    /// </summary>
    static IEnumerable<FieldInfo> Fields(Component c) =>
        c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField)));

    static void Set(Component c, string field, object value) => Fields(c).First(f => f.Name == field).SetValue(c, value);
    static T Get<T>(Component c, string field) => (T)Fields(c).First(f => f.Name == field).GetValue(c);

    /// <summary>
    /// Gives every empty UI field an object named after it under the component's panel (or one
    /// the scene already made with that name), and every art field a blank placeholder.
    /// </summary>
    static void Fill(Component c)
    {
        Transform panel = c.transform.Find("backgroundDimmer/popupPanel") ?? c.transform.Find("backgroundDimmer/panel") ?? c.transform;
        // False sorts first, so RectTransform fields come last, after the objects they may point
        // at exist. A field "panelTransform" then finds the object made for "panel".
        foreach (FieldInfo f in Fields(c).OrderBy(f => f.FieldType == typeof(RectTransform)))
        {
            // A field counts as empty when it is null or holds a destroyed engine object; anything
            // else, a list included, is kept.
            if (f.GetValue(c) is object current && !(current is UnityEngine.Object o && !o)) continue;
            Type type = f.FieldType;
            object value = null;
            // Art gets blank placeholders named after the field. A GameObject field reuses an
            // object of that name anywhere under the component, else gets a new child of the
            // panel. Other components are made only for types in a namespace, such as
            // UnityEngine.UI or TMPro ones, so fields typed as global-namespace scripts stay null.
            if (type == typeof(Sprite)) value = new Sprite { name = f.Name };
            else if (type == typeof(AudioClip)) value = new AudioClip { name = f.Name };
            else if (type == typeof(GameObject)) value = Find(c.transform, f.Name)?.gameObject ?? Add<RectTransform>(panel, f.Name).gameObject;
            else if (typeof(Component).IsAssignableFrom(type) && type.Namespace != null)
            {
                // A name ending in "Transform" also matches the object named without that
                // 9-character suffix.
                Transform existing = Find(c.transform, f.Name) ?? (f.Name.EndsWith("Transform") ? Find(c.transform, f.Name.Substring(0, f.Name.Length - 9)) : null);
                // A reused object gets the component added only when it lacks one.
                value = existing != null
                    ? existing.gameObject.GetComponent(type) ?? existing.gameObject.AddComponent(type)
                    : Add<RectTransform>(panel, f.Name).gameObject.AddComponent(type);
                // Every button made or reused here also gets an Image added.
                if (value is Button button) button.gameObject.AddComponent<Image>();
            }
            if (value != null) f.SetValue(c, value);
        }
    }

    /// <summary>
    /// Depth-first search of all descendants, each child's subtree before its later siblings,
    /// returning the first match. Unlike Transform.Find it takes a plain name rather than a path,
    /// and it never matches root itself.
    /// </summary>
    static Transform Find(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name) return child;
            Transform found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
