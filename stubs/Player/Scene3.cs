// Host stand-in (plays Unity's player): build scene 3, the module scene, as its scene file would; see the README.md at the repository root.
using UnityEngine;

static class Scene3
{
    public static void Build()
    {
        Kit.Camera("Main Camera");
        Kit.Comp<ModuleSceneInit>("ModuleSceneInit");
        Kit.Set(Kit.Comp<ModuleSkybox>("ModuleSkybox"), "imageTexture", Kit.Texture("imageTexture"));

        // Loading UI: a panel with a filled progress bar and its percentage (ModuleLoader shows it).
        var canvas = Kit.Canvas("Canvas").transform;
        var panel = Kit.Panel("LoadingPanel", canvas, false);
        var bar = Kit.Image("ProgressBar", panel.transform);
        Kit.Place(bar, 0, 0, 800, 40);
        var percent = Kit.Text("ProgressText", panel.transform, "0%");
        Kit.Place(percent, 0, -70, 300, 60);
        var ui = Kit.Comp<ModuleLoadingUI>("ModuleLoadingUI");
        Kit.Set(ui, "loadingPanel", panel.gameObject);
        Kit.Set(ui, "progressBar", bar);
        Kit.Set(ui, "progressText", percent);

        // Escape menu on its own canvas above the rest: a backdrop (escapeMenuObject) holding the scaled panel.
        var menuCanvas = Kit.Canvas("EscapeMenuCanvas", 10).transform;
        var backdrop = Kit.Panel("EscapeMenuBackdrop", menuCanvas);
        var menuPanel = Kit.Image("EscapeMenuPanel", backdrop.transform);
        Kit.Place(menuPanel, 0, 0, 600, 500);
        var back = Kit.Button("BackToMenuButton", menuPanel.transform, "Back to menu");
        Kit.Place(back, 0, 140, 400, 80);
        var cancel = Kit.Button("CancelButton", menuPanel.transform, "Cancel");
        Kit.Place(cancel, 0, 0, 400, 80);
        var quit = Kit.Button("QuitButton", menuPanel.transform, "Quit");
        Kit.Place(quit, 0, -140, 400, 80);
        var escape = Kit.Comp<EscapeMenu>("EscapeMenuController");
        Kit.Set(escape, "escapeMenuObject", backdrop.gameObject);
        Kit.Set(escape, "escapeMenuPanel", menuPanel.gameObject);
        Kit.Set(escape, "backToMenuButton", back);
        Kit.Set(escape, "cancelButton", cancel);
        Kit.Set(escape, "quitButton", quit);
        Kit.Set(escape, "targetSceneIndex", 1);
    }
}
