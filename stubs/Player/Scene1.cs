// Host stand-in (scene 1 as Unity would load it): see the README.md at the repository root.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The menu scene: a sidebar of four tabs (library, create, classroom, settings) over one overlay canvas;
/// the project's managers sit on one always-active object and reference the UI below.</summary>
static class Scene1
{
    static T At<T>(T c, float x, float y, float w, float h) where T : Component { Kit.Place(c, x, y, w, h); return c; }
    static Button Btn(string name, Transform p, string label, float x, float y, float w = 240, float h = 70) => At(Kit.Button(name, p, label), x, y, w, h);
    static Transform ListAt(string name, Transform p, float x, float top, float w)
    {
        var rt = (RectTransform)Kit.List(name, p);
        rt.anchoredPosition = new Vector2(x, -top);
        rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        return rt;
    }
    /// <summary>A prefab asset whose root is an Image with a Button, sized w x h.</summary>
    static GameObject ButtonPrefab(string name, float w, float h)
    {
        var p = Kit.Prefab(name);
        var img = p.AddComponent<Image>();
        Kit.TrySet(p.AddComponent<Button>(), "targetGraphic", img);
        Kit.Place(img, 0, 0, w, h);
        return p;
    }

    public static void Build()
    {
        Kit.Camera("Main Camera");
        var dac = Kit.Comp<DisplayAutoClose>("DisplayAutoClose");
        var m = Kit.Obj("Managers");
        var theme = m.AddComponent<ThemeChanger>();
        var menu = m.AddComponent<MenuManager>();
        var getSim = m.AddComponent<GetSimulation>();
        var getMod = m.AddComponent<GetModule>();
        var form = m.AddComponent<NewSimulationForm>();
        var create = m.AddComponent<CreateSimulation>();
        var dash = m.AddComponent<Dashboard>();
        m.AddComponent<WindowSettings>();
        var trans = m.AddComponent<SceneTransition>();

        var canvas = Kit.Canvas("MenuCanvas").transform;
        var bg = Kit.Panel("Background", canvas);
        var side = At(Kit.Image("Sidebar", canvas), -810, 0, 300, 1080);

        // Tabs: a button with a mark on its left edge (6 wide when active) and a full-screen content holder.
        string[] names = { "Library", "Create", "Classroom", "Settings" };
        var tabs = new List<Tab>();
        var content = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            var b = Btn(names[i] + "TabButton", side.transform, names[i], 0, 300 - i * 100, 260, 80);
            var mark = Kit.Place(Kit.Image("Mark", b.transform), -127, 0, 6, 80);
            var holder = Kit.Panel(names[i] + "Content", canvas);
            holder.raycastTarget = false;
            holder.color = new Color(1, 1, 1, 0);
            content[i] = holder.transform;
            tabs.Add(new Tab { button = b, content = holder.gameObject, mark = mark, image = b.GetComponent<Image>() });
        }
        Kit.Set(menu, "tabs", tabs);
        Kit.Set(menu, "checkListActiveImage", true);

        // Header (all tabs): welcome text, portal and help buttons; the sidebar's log-out button ends the session and goes to scene 0.
        var welcome = At(Kit.Text("UsernameText", canvas, "Welcome"), 0, 480, 900, 70);
        var manage = Btn("ManagementButton", canvas, "Management", 600, 480, 260, 70);
        var help = Btn("HelpButton", canvas, "Help", 850, 480, 160, 70);
        var logout = Btn("LogOutButton", side.transform, "Log Out", 0, -460, 260, 70);
        Kit.Set(trans, "sceneButtons", new List<SceneButton> { new SceneButton { button = logout, sceneNumber = 0 } });
        // In Unity, AddListener adds a runtime listener, which a scene file cannot store; it does
        // not appear among onClick's persistent calls, as a listener set in the inspector would.
        logout.onClick.AddListener(() => SessionManager.Instance.Logout());

        // Library: simulations (GetSimulation) and modules (GetModule).
        var lib = content[0];
        var libTitle = At(Kit.Text("LibraryTitle", lib, "Library"), -100, 390, 600, 60);
        var refresh = Btn("RefreshButton", lib, null, 350, 390, 80, 80);
        var icon = At(Kit.Image("RefreshIconImage", refresh.transform, Kit.Sprite("refreshIcon")), 0, 0, 60, 60);
        icon.raycastTarget = false;
        Kit.Set(icon.gameObject.AddComponent<RefreshIcon>(), "iconTransform", (RectTransform)icon.transform);

        var sim = ButtonPrefab("SimulationItem", 1000, 140);
        var simItem = sim.AddComponent<SimulationPrefab>();
        var st = sim.transform;
        var loading = At(Kit.Image("Loading", st), 150, -45, 600, 36);
        loading.gameObject.SetActive(false);
        var progress = Kit.Image("LoadingProgress", loading.transform);
        Kit.Fill(progress);
        var downloadBG = At(Kit.Image("DownloadBG", st), 0, 0, 1000, 140);
        downloadBG.raycastTarget = false;
        downloadBG.gameObject.SetActive(false);
        var downloadIcon = At(Kit.Image("DownloadIcon", st, Kit.Sprite("downloadIcon")), 420, 0, 80, 80);
        downloadIcon.raycastTarget = false;
        downloadIcon.gameObject.SetActive(false);
        Kit.Set(simItem, "thumbnailImage", At(Kit.Image("Thumbnail", st, Kit.Sprite("thumbnailImage")), -400, 0, 180, 120));
        Kit.Set(simItem, "titleText", At(Kit.Text("Title", st, "Simulation"), -40, 25, 500, 50));
        Kit.Set(simItem, "updateButton", Btn("UpdateButton", st, "Update", 280, 25, 150, 60));
        Kit.Set(simItem, "deleteButton", Btn("DeleteButton", st, "Delete", 430, 25, 120, 60));
        Kit.Set(simItem, "downloadBG", downloadBG.gameObject);
        Kit.Set(simItem, "downloadIcon", downloadIcon);
        Kit.Set(simItem, "loadingParent", loading.gameObject);
        Kit.Set(simItem, "loadingBar", loading);
        Kit.Set(simItem, "loadingProgress", progress);
        Kit.Set(simItem, "loadingPercentageText", Kit.Label(loading.transform, "", "LoadingText"));
        Kit.Set(getSim, "simulationPrefab", sim);
        Kit.Set(getSim, "listParent", ListAt("SimulationList", lib, -100, 200, 1000));
        Kit.Set(getSim, "refreshButton", refresh);
        Kit.Set(getSim, "refreshIcon", icon.GetComponent<RefreshIcon>());
        Kit.SetServer(getSim, "serverUrl");

        var modTitle = At(Kit.Text("ModulesTitle", lib, "Modules"), 700, 390, 400, 60);
        var mod = ButtonPrefab("ModuleItem", 450, 80);
        Kit.Label(mod.transform, "Module");
        Kit.Set(getMod, "modulePrefab", mod);
        Kit.Set(getMod, "listParent", ListAt("ModuleList", lib, 700, 200, 450));
        Kit.SetServer(getMod, "serverUrl");

        // Create: the new-simulation form.
        var cr = content[1];
        Kit.Set(form, "nameInput", At(Kit.Input("NameInput", cr), 150, 350, 700, 60));
        Kit.Set(form, "subjectInput", At(Kit.Dropdown("SubjectDropdown", cr, "English", "Mathematics", "Science", "History", "Geography", "The Arts"), 0, 250, 400, 60));
        Kit.Set(form, "yearInput", At(Kit.Dropdown("YearDropdown", cr, "7", "8", "9", "10", "11", "12"), 400, 250, 200, 60));
        var topics = new Toggle[6];
        for (int i = 0; i < 6; i++)
            topics[i] = At(Kit.Toggle("TopicToggle" + (i + 1), cr, false, NewSimulationForm.TopicLabels[i]), -250 + (i % 3) * 450, 130 - (i / 3) * 90, 420, 70);
        Kit.Set(form, "topicToggles", topics);
        Kit.Set(form, "thumbnailButton", Btn("ThumbnailButton", cr, "Choose Thumbnail", -150, -120, 360, 70));
        var preview = At(Kit.Image("ThumbnailPreview", cr, Kit.Sprite("thumbnailPreview")), 350, -150, 320, 180);
        Kit.Set(form, "thumbnailPreview", preview);
        Kit.Set(form, "thumbnailPreviewObject", preview.gameObject);
        Kit.Set(form, "resetButton", Btn("ResetButton", cr, "Reset", -150, -380));
        var createButton = Btn("CreateButton", cr, "Create", 350, -380);
        Kit.Set(create, "createButton", createButton);
        Kit.Set(create, "simulationForm", form);

        // Classroom: the session panels of the Dashboard.
        var cl = content[2];
        var startVR = Btn("StartVRSessionButton", cl, "Start VR Session", 150, 380, 360, 80);
        var sp = At(Kit.Image("StartSessionPanel", cl), 150, -20, 800, 500).transform;
        Kit.Set(dash, "classroomInput", At(Kit.Input("ClassroomInput", sp), 0, 120, 600, 60));
        Kit.Set(dash, "startSessionButton", Btn("StartSessionButton", sp, "Start", 0, 0));
        Kit.Set(dash, "closeStartSessionButton", Btn("CloseButton", sp, "X", 360, 210, 60, 60));
        Kit.Set(dash, "sessionLoadingText", At(Kit.Text("SessionLoadingText", sp), 0, -130, 700, 60));
        var ss = At(Kit.Image("StudentSessionPanel", cl), 150, -80, 1500, 800).transform;
        Kit.Set(dash, "contentDropdown", At(Kit.Dropdown("ContentDropdown", ss, "Select Content"), -420, 340, 560, 60));
        Kit.Set(dash, "pushContentButton", Btn("PushContentButton", ss, "Push", 0, 340, 200));
        Kit.Set(dash, "jumpInButton", Btn("JumpInButton", ss, "Jump In", 260, 340, 200));
        Kit.Set(dash, "endSessionButton", Btn("EndSessionButton", ss, "End Session", 560, 340, 260));
        Kit.Set(dash, "studentContent", ListAt("StudentList", ss, 0, 100, 1200));
        var entry = Kit.Prefab("StudentEntry");
        Kit.Place(entry.AddComponent<Image>(), 0, 0, 1200, 60);
        Kit.Label(entry.transform, "Student");
        Kit.Set(dash, "studentEntryPrefab", entry);
        Kit.Set(dash, "usernameText", welcome);
        Kit.Set(dash, "startVRSessionButton", startVR);
        Kit.Set(dash, "startSessionPanel", sp.gameObject);
        Kit.Set(dash, "studentSessionPanel", ss.gameObject);
        Kit.Set(dash, "managementButton", manage);
        Kit.Set(dash, "helpButton", help);
        Kit.SetServer(dash, "sessionsUrl");

        // Settings: theme toggles, window mode, content auto-close.
        var se = content[3];
        var dark = At(Kit.Toggle("DarkModeToggle", se, true, "Dark"), 0, 300, 250, 70);
        var light = At(Kit.Toggle("LightModeToggle", se, false, "Light"), 300, 300, 250, 70);
        At(Kit.Dropdown("WindowModeDropdown", se, "Fullscreen", "Windowed"), 150, 160, 400, 60).gameObject.AddComponent<WindowDropdownBinder>();
        // As with the log-out button, this is a runtime listener on onValueChanged, not a
        // persistent call that a scene file could hold.
        At(Kit.Toggle("AutoCloseToggle", se, true, "Auto-close content"), 150, 20, 500, 70).onValueChanged.AddListener(dac.SetAutoClose);

        Kit.Set(theme, "darkModeToggle", dark);
        Kit.Set(theme, "lightModeToggle", light);
        Kit.Set(theme, "backgroundImages", new List<Image> { bg });
        Kit.Set(theme, "surfaceImages", new List<Image> { side, sp.GetComponent<Image>(), ss.GetComponent<Image>() });
        Kit.Set(theme, "primaryTexts", new List<TMP_Text> { welcome, libTitle, modTitle });
        Kit.Set(theme, "secondaryTexts", new List<TMP_Text> { dark.GetComponentInChildren<TMP_Text>(), light.GetComponentInChildren<TMP_Text>() });
        Kit.Set(theme, "accentImages", new List<Image> { createButton.GetComponent<Image>(), startVR.GetComponent<Image>() });
        Kit.Set(theme, "iconImages", new List<Image> { icon });
    }
}
