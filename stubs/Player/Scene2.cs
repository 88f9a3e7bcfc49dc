// Host stand-in (scene 2 as Unity would load it): see the README.md at the repository root.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The simulation scene: the viewer's body and camera inside the 360 sphere, the loaders of sky, hotspots
/// and content dots, the editing lists, and the content panels on canvases above the main one.</summary>
static class Scene2
{
    static T At<T>(T c, float x, float y, float w, float h) where T : Component { Kit.Place(c, x, y, w, h); return c; }
    static Button Btn(string name, Transform p, string label, float x, float y, float w = 240, float h = 70) => At(Kit.Button(name, p, label), x, y, w, h);
    static TMP_InputField In(string name, Transform p, float x, float y, float w, float h) => At(Kit.Input(name, p), x, y, w, h);
    static Transform ListAt(string name, Transform p, float top, float w)
    {
        var rt = (RectTransform)Kit.List(name, p);
        rt.anchoredPosition = new Vector2(0, -top);
        rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        return rt;
    }
    static Transform Window(Canvas c, string name, float w, float h, bool active = true)
    {
        var p = At(Kit.Image(name, c.transform), 0, 0, w, h);
        p.gameObject.SetActive(active);
        return p.transform;
    }

    /// <summary>A 3D dot: collider, play image and slider (audio), icon with its IconCycler, label.</summary>
    static GameObject Dot(string name, bool audio = false)
    {
        var p = Kit.Prefab(name);
        p.AddComponent<SphereCollider>();
        if (audio) Kit.Image("PlayImage", p.transform, Kit.Sprite("playSprite")).raycastTarget = false;
        var icon = Kit.Image("Icon", p.transform);
        icon.raycastTarget = false;
        Kit.Set(icon.gameObject.AddComponent<IconCycler>(), "iconDisplay", icon);
        Kit.Text("Label", p.transform, name).raycastTarget = false;
        if (audio) Kit.Slider("Slider", p.transform);
        return p;
    }

    /// <summary>An answer row for QuizDisplayer: a Toggle with a checkmark and a label.</summary>
    static GameObject Option(string name)
    {
        var p = Kit.Prefab(name);
        var bg = p.AddComponent<Image>();
        var t = p.AddComponent<Toggle>();
        Kit.Place(bg, 0, 0, 800, 60);
        var check = At(Kit.Image("Checkmark", p.transform), -370, 0, 40, 40);
        check.raycastTarget = false;
        Kit.TrySet(t, "targetGraphic", bg);
        Kit.TrySet(t, "graphic", check);
        At(Kit.Text("Label", p.transform), 30, 0, 720, 60).raycastTarget = false;
        return p;
    }

    /// <summary>An editable answer row for QuizMaker: Toggle + QuizOptionToggle, "Background", label and inline input.</summary>
    static GameObject MakerOption(string name)
    {
        var p = Kit.Prefab(name);
        var t = p.AddComponent<Toggle>();
        var q = p.AddComponent<QuizOptionToggle>();
        Kit.Place(t, 0, 0, 900, 60);
        var bg = Kit.Panel("Background", p.transform);
        var check = At(Kit.Image("Checkmark", bg.transform), -420, 0, 40, 40);
        check.raycastTarget = false;
        Kit.TrySet(t, "targetGraphic", bg);
        Kit.TrySet(t, "graphic", check);
        Kit.Set(q, "toggle", t);
        Kit.Set(q, "labelText", At(Kit.Text("Label", p.transform), 30, 0, 820, 60));
        Kit.Set(q, "inputField", In("InputField", p.transform, 30, 0, 820, 60));
        return p;
    }

    /// <summary>A list row: root Image, a stretched child carrying the RightClickDetector, title and its rename input,
    /// rename/replace/delete buttons.</summary>
    static GameObject Item(string name, Component item)
    {
        var p = item.gameObject;
        Kit.Place(p.AddComponent<Image>(), 0, 0, 320, 140);
        var rc = Kit.Panel("RightClickArea", p.transform);
        rc.raycastTarget = false;
        rc.gameObject.AddComponent<RightClickDetector>();
        var title = At(Kit.Text("Title", p.transform, name), 50, 35, 150, 40);
        title.raycastTarget = false;
        Kit.Set(item, "titleText", title);
        var input = In("TitleInput", p.transform, 50, 35, 150, 40);
        input.gameObject.SetActive(false);
        Kit.Set(item, "titleInput", input);
        Kit.Set(item, "renameButton", Btn("RenameButton", p.transform, "Rename", -100, -45, 90, 40));
        Kit.Set(item, "replaceButton", Btn("ReplaceButton", p.transform, "Replace", 0, -45, 90, 40));
        Kit.Set(item, "deleteButton", Btn("DeleteButton", p.transform, "Delete", 100, -45, 90, 40));
        return p;
    }

    public static void Build()
    {
        var index = Kit.Comp<CurrentSceneIndex>("CurrentSceneIndex");
        var body = Kit.Obj("Player");
        var cam = Kit.Camera("Main Camera", body.transform);
        var look = cam.gameObject.AddComponent<Look>();
        Kit.Set(look, "playerBody", body.transform);
        var sphere = Kit.Obj("Sphere");
        sphere.transform.localScale = Vector3.one * 10;
        var hotspots = Kit.Obj("Hotspots").transform;
        var contents = Kit.Obj("ContentDots").transform;

        Kit.Set(Kit.Comp<LoadSkybox>("LoadSkybox"), "currentSceneIndex", index);
        var quizManager = Kit.Comp<QuizManager>("QuizManager");
        var media = Kit.Comp<MediaContentDisplayer>("MediaContentDisplayer");
        var model = Kit.Comp<ModelContentDisplayer>("ModelContentDisplayer");
        var quiz = Kit.Comp<QuizDisplayer>("QuizDisplayer");
        var audio = Kit.Comp<AudioContentPlayer>("AudioContentPlayer");
        Kit.Set(audio, "pauseSprite", Kit.Sprite("pauseSprite"));
        Kit.Set(audio, "playSprite", Kit.Sprite("playSprite"));
        var hs = Kit.Comp<LoadHotspot360>("LoadHotspot360");
        var lm = Kit.Comp<LoadMedia360>("LoadMedia360");
        foreach (SphericalContentBase l in new SphericalContentBase[] { hs, lm })
        {
            Kit.Set(l, "sphere", sphere);
            Kit.Set(l, "currentSceneIndex", index);
            Kit.Set(l, "mainCamera", cam.transform);
            Kit.Set(l, "itemParent", l == hs ? hotspots : contents);
        }
        Kit.Set(hs, "hotspotPrefab", Dot("HotspotDot"));
        Kit.Set(lm, "mediaPrefab", Dot("MediaDot"));
        Kit.Set(lm, "audioPrefab", Dot("AudioDot", true));
        Kit.Set(lm, "quizPrefab", Dot("QuizDot"));
        Kit.Set(lm, "modelPrefab", Dot("ModelDot"));
        Kit.Set(lm, "mediaContentDisplayer", media);
        Kit.Set(lm, "modelContentDisplayer", model);

        var data = Kit.Comp<LoadSimulationData>("LoadSimulationData");
        var importer = Kit.Obj("Importers");
        var scene360 = importer.AddComponent<Import360Scene>();
        var content360 = importer.AddComponent<Import360Content>();
        var icons = importer.AddComponent<UploadIcons>();
        var importManager = Kit.Comp<ImportManager>("ImportManager");
        var maker = Kit.Comp<QuizMaker>("QuizMaker");
        var rename = Kit.Comp<RenameSimulationName>("RenameSimulationName");
        var upload = Kit.Comp<UploadManager>("UploadManager");
        var shot = Kit.Comp<ScreenshotManager>("ScreenshotManager");
        var rightMenu = Kit.Comp<RightClickMenu>("RightClickMenu");
        var escape = Kit.Comp<EscapeMenu>("EscapeMenu");
        // No EditorManager here: the one made before scene 0 loads (kept across loads) is EditorManager.Instance.
        Kit.Comp<ScenePreloader>("ScenePreloader");

        // Main canvas: simulation name, upload and its progress, scene list (left), content list (right).
        var ui = Kit.Canvas("MainCanvas").transform;
        var nameButton = Btn("SimulationNameButton", ui, "", 0, 490, 500, 70);
        Kit.Set(rename, "simulationNameButton", nameButton);
        Kit.Set(rename, "simulationNameTMP", nameButton.GetComponentInChildren<TextMeshProUGUI>());
        Kit.Set(rename, "simulationNameInput", In("SimulationNameInput", ui, 0, 490, 500, 70));
        Kit.Set(upload, "uploadButton", Btn("UploadButton", ui, "Upload", 820, 490, 200, 70));
        var bar = At(Kit.Image("ProgressBar", ui), 0, -480, 800, 50);
        var fill = Kit.Panel("Fill", bar.transform);
        fill.raycastTarget = false;
        Kit.Set(upload, "progressBarObject", bar.gameObject);
        Kit.Set(upload, "progressBarFill", fill);
        Kit.Set(upload, "progressText", Kit.Label(bar.transform, ""));
        Kit.SetServer(upload, "uploadUrl");

        var scenePanel = At(Kit.Image("ScenePanel", ui), -790, 0, 340, 880).transform;
        var contentPanel = At(Kit.Image("ContentPanel", ui), 790, 0, 340, 880).transform;
        var sceneItem = Kit.Prefab("SceneItem").AddComponent<SceneItemPrefab>();
        var st = Item("Scene", sceneItem).transform;
        var itemButton = Kit.Button("ItemButton", st);
        Kit.Fill(itemButton);
        itemButton.transform.SetSiblingIndex(1);
        Kit.Set(sceneItem, "itemButton", itemButton);
        Kit.Set(sceneItem, "thumbnailImage", At(Kit.Image("Thumbnail", st), -90, 20, 120, 70));
        var hotspotButton = Btn("HotspotButton", st, null, 135, 35, 40, 40);
        var hotspotIcon = Kit.Image("HotspotIcon", hotspotButton.transform);
        Kit.Fill(hotspotIcon);
        hotspotIcon.raycastTarget = false;
        Kit.Set(sceneItem, "hotspotButton", hotspotButton);
        Kit.Set(sceneItem, "hotspotIcon", hotspotIcon);
        Kit.Set(sceneItem, "linkedSprite", Kit.Sprite("linkedSprite"));
        Kit.Set(sceneItem, "unlinkedSprite", Kit.Sprite("unlinkedSprite"));
        var contentItem = Kit.Prefab("ContentItem").AddComponent<ContentItemPrefab>();
        var ct = Item("Content", contentItem).transform;
        var box = At(Kit.Image("ThumbnailBox", ct), -90, 20, 120, 70);
        box.raycastTarget = false;
        var thumb = Kit.Image("Thumbnail", box.transform);
        Kit.Fill(thumb);
        Kit.Set(contentItem, "thumbnailImage", thumb);
        Kit.Set(contentItem, "quizSprite", Kit.Sprite("quizSprite"));
        Kit.Set(contentItem, "audioSprite", Kit.Sprite("audioSprite"));
        var note = Kit.Notification("Notification", ui);
        Kit.Place(note.transform, 0, -375, 700, 130);
        Kit.Set(data, "sceneItemPrefab", sceneItem.gameObject);
        Kit.Set(data, "sceneContentParent", ListAt("SceneList", scenePanel, 20, 320));
        Kit.Set(data, "contentItemPrefab", contentItem.gameObject);
        Kit.Set(data, "contentContentParent", ListAt("ContentList", contentPanel, 20, 320));
        Kit.Set(data, "notificationPanel", note);
        Kit.Set(upload, "notificationPanel", note);
        Kit.Set(data, "currentSceneIndexTracker", index);

        // Import menu (opened with I in editor mode), drawn above the lists.
        var menu = At(Kit.Image("ImportMenuPanel", ui), 0, 0, 800, 600).transform;
        Kit.Set(importManager, "importMenuPanel", menu.gameObject);
        Kit.Set(importManager, "closeButton", Btn("CloseButton", menu, "X", 360, 260, 60, 60));
        var quizButton = Btn("QuizMakerButton", menu, "Quiz Maker", 0, -150, 360);
        Kit.Set(importManager, "quizMakerButton", quizButton);
        Kit.Set(scene360, "importButton", Btn("Import360SceneButton", menu, "Import 360 Scene", 0, 150, 360));
        Kit.Set(content360, "importButton", Btn("Import360ContentButton", menu, "Import Content", 0, 50, 360));
        Kit.Set(icons, "importButton", Btn("UploadIconsButton", menu, "Upload Icons", 0, -50, 360));
        foreach (Component c in new Component[] { scene360, content360 })
        {
            Kit.Set(c, "currentSceneIndex", index);
            Kit.Set(c, "notificationPanel", note);
            Kit.Set(c, "mainCamera", cam.transform);
        }
        Kit.Set(scene360, "notificationText", note.transform.Find("Text (TMP)").GetComponent<TextMeshProUGUI>());
        Kit.Set(shot, "importMenu", menu.gameObject);

        // Image viewer.
        var mediaCanvas = Kit.Canvas("ContentDisplayerCanvas", 20);
        var mp = Window(mediaCanvas, "ContentDisplayerPanel", 1000, 700, false);
        Kit.Set(media, "canvas", mediaCanvas);
        Kit.Set(media, "contentDisplayerPanel", mp.gameObject);
        Kit.Set(media, "closeButton", Btn("CloseButton", mp, "X", 460, 310, 60, 60));
        Kit.Set(media, "displayImage", At(Kit.Image("DisplayImage", mp), 0, 50, 800, 500));
        Kit.Set(media, "descriptionText", At(Kit.Text("DescriptionText", mp), 0, -290, 900, 80));
        Kit.Set(look, "contentDisplayerPanel", mp.gameObject);

        // Model viewer: a world-space canvas that the displayer puts in front of the camera.
        var modelCanvas = Kit.Canvas("ModelDisplayerCanvas", 20);
        modelCanvas.renderMode = RenderMode.WorldSpace;
        modelCanvas.worldCamera = cam;
        var mdp = Window(modelCanvas, "ModelDisplayerPanel", 900, 700, false);
        Kit.Set(model, "displayerCanvas", modelCanvas.gameObject);
        Kit.Set(model, "displayerPanel", mdp.gameObject);
        Kit.Set(model, "backgroundImage", Kit.Panel("Background", mdp));
        Kit.Set(model, "closeButton", Btn("CloseButton", mdp, "X", 420, 320, 60, 60));
        Kit.Set(model, "modelContainer", Kit.Obj("ModelContainer", modelCanvas.transform).transform);
        Kit.Set(model, "scaleInput", In("ScaleInput", mdp, -250, -300, 200, 60));
        Kit.Set(model, "backgroundToggle", At(Kit.Toggle("BackgroundToggle", mdp, true, "Background"), 100, -300, 260, 60));

        // Quiz viewer.
        var quizCanvas = Kit.Canvas("QuizDisplayCanvas", 20);
        var qp = Window(quizCanvas, "QuizDisplayerPanel", 1000, 800);
        Kit.Set(quiz, "quizDisplayCanvas", quizCanvas.gameObject);
        Kit.Set(quiz, "quizDisplayerPanel", qp.gameObject);
        Kit.Set(quiz, "quizManager", quizManager);
        Kit.Set(quiz, "closeButton", Btn("CloseButton", qp, "X", 470, 370, 60, 60));
        Kit.Set(quiz, "headerText", At(Kit.Text("HeaderText", qp), 0, 320, 900, 80));
        var quizBody = ListAt("Body", qp, 130, 800);
        ((RectTransform)quizBody).sizeDelta = new Vector2(800, 450);
        Kit.Set(quiz, "bodyGameObject", quizBody.gameObject);
        Kit.Set(quiz, "correctAnswerText", At(Kit.Text("CorrectAnswerText", qp), 0, -260, 900, 60));
        Kit.Set(quiz, "previousButton", Btn("PreviousButton", qp, "Previous", -300, -340, 200));
        Kit.Set(quiz, "nextButton", Btn("NextButton", qp, "Next", 300, -340, 200));
        Kit.Set(quiz, "indicator", In("Indicator", qp, 0, -340, 120, 60));
        Kit.Set(quiz, "singleOptionPrefab", Option("SingleOption"));
        Kit.Set(quiz, "multiOptionPrefab", Option("MultiOption"));

        // Quiz maker: intro / question / closure pages share the title input.
        var makerCanvas = Kit.Canvas("QuizMakerCanvas", 30);
        var kp = Window(makerCanvas, "QuizMakerPanel", 1100, 900);
        Kit.Set(maker, "quizMakerCanvas", makerCanvas.gameObject);
        Kit.Set(maker, "quizMakerPanel", kp.gameObject);
        Kit.Set(maker, "quizManager", quizManager);
        Kit.Set(maker, "closeButton", Btn("CloseButton", kp, "X", 520, 420, 60, 60));
        Kit.Set(maker, "titleInput", In("TitleInput", kp, 0, 360, 900, 70));
        var intro = At(Kit.Image("IntroductionObject", kp), 0, 20, 1000, 560).transform;
        Kit.Set(maker, "introductionObject", intro.gameObject);
        Kit.Set(maker, "introductionBodyInput", In("IntroductionBodyInput", intro, 0, 0, 900, 500));
        var question = At(Kit.Image("QuestionObject", kp), 0, 20, 1000, 560).transform;
        Kit.Set(maker, "questionObject", question.gameObject);
        Kit.Set(maker, "optionsContainer", ListAt("OptionsContainer", question, 20, 900));
        var closure = At(Kit.Image("ClosureObject", kp), 0, 20, 1000, 560).transform;
        Kit.Set(maker, "closureObject", closure.gameObject);
        Kit.Set(maker, "closureBodyInput", In("ClosureBodyInput", closure, 0, 0, 900, 500));
        var unique = At(Kit.Image("QuizUniqueOptionsObject", kp), 0, -310, 1000, 80).transform;
        Kit.Set(maker, "quizUniqueOptionsObject", unique.gameObject);
        Kit.Set(maker, "singleChoiceButton", Btn("SingleChoiceButton", unique, "Single", -300, 0));
        Kit.Set(maker, "multiChoiceButton", Btn("MultiChoiceButton", unique, "Multiple", 0, 0));
        Kit.Set(maker, "pointInput", In("PointInput", unique, 300, 0, 160, 60));
        var save = At(Kit.Image("SaveObject", kp), 0, -310, 1000, 80).transform;
        Kit.Set(maker, "saveObject", save.gameObject);
        Kit.Set(maker, "saveButton", Btn("SaveButton", save, "Save", 0, 0));
        Kit.Set(maker, "previousButton", Btn("PreviousButton", kp, "Previous", -350, -400, 200));
        Kit.Set(maker, "finalizeButton", Btn("FinalizeButton", kp, "Finalize", 0, -400, 200));
        Kit.Set(maker, "nextButton", Btn("NextButton", kp, "Next", 350, -400, 200));
        Kit.Set(maker, "singleOptionPrefab", MakerOption("SingleMakerOption"));
        Kit.Set(maker, "multiOptionPrefab", MakerOption("MultiMakerOption"));
        Kit.Set(maker, "currentSceneIndex", index);
        Kit.Set(maker, "mainCamera", cam.transform);

        // Right-click menu, then the escape menu on top of everything.
        var rightCanvas = Kit.Canvas("RightClickMenuCanvas", 50);
        var rp = At(Kit.Image("MenuPanel", rightCanvas.transform), 0, 0, 220, 280).transform;
        Kit.Set(rightMenu, "menuCanvas", rightCanvas.gameObject);
        Kit.Set(rightMenu, "menuPanel", rp.gameObject);
        Kit.Set(rightMenu, "deleteButton", Btn("DeleteButton", rp, "Delete", 0, 100, 200, 60));
        Kit.Set(rightMenu, "renameButton", Btn("RenameButton", rp, "Rename", 0, 33, 200, 60));
        Kit.Set(rightMenu, "replaceButton", Btn("ReplaceButton", rp, "Replace", 0, -33, 200, 60));
        Kit.Set(rightMenu, "unlinkButton", Btn("UnlinkButton", rp, "Unlink", 0, -100, 200, 60));

        var escCanvas = Kit.Canvas("EscapeMenuCanvas", 60);
        var ep = Window(escCanvas, "EscapeMenuPanel", 600, 500);
        Kit.Set(escape, "escapeMenuObject", escCanvas.gameObject);
        Kit.Set(escape, "escapeMenuPanel", ep.gameObject);
        Kit.Set(escape, "backToMenuButton", Btn("BackToMenuButton", ep, "Back to Menu", 0, 120, 360));
        Kit.Set(escape, "cancelButton", Btn("CancelButton", ep, "Cancel", 0, 0, 360));
        Kit.Set(escape, "quitButton", Btn("QuitButton", ep, "Quit", 0, -120, 360));
        Kit.Set(escape, "targetSceneIndex", 1);
    }
}
