// Host stand-in (plays Unity's player): build scene 0, the start screen, as its scene file would; see the README.md at the repository root.
using UnityEngine;

static class Scene0
{
    public static void Build()
    {
        Kit.Camera("Main Camera");

        // The managers kept across loads (each calls DontDestroyOnLoad itself); roots, as DontDestroyOnLoad needs.
        Kit.SetServer(Kit.Comp<SessionManager>("SessionManager"), "apiUrl");
        Kit.SetServer(Kit.Comp<GetContent>("GetContent"), "serverUrl");
        Kit.Comp<SessionState>("SessionState");
        Kit.Comp<SimulationManager>("SimulationManager");
        Kit.Set(Kit.Comp<IconsManager>("IconsManager"), "defaultIconSprite", Kit.Sprite("defaultIconSprite"));
        Kit.Comp<ModelScale>("ModelScale");
        Kit.Comp<ModuleLoader>("ModuleLoader");
        Kit.Comp<DeviceIdentifier>("DeviceIdentifier");
        // Its Start fades the screen back in when this scene is loaded from another (the menu's log-out); no buttons here.
        Kit.Comp<SceneTransition>("SceneTransition");

        var canvas = Kit.Canvas("Canvas").transform;

        // Loading panel: status, errors, and the update offer (updateTrigger) with its own status line.
        var loading = Kit.Panel("LoadingPanel", canvas).transform;
        var status = Kit.Text("StatusText", loading, "Loading...");
        Kit.Place(status, 0, 150, 1000, 80);
        var loadingError = Kit.Text("LoadingErrorText", loading);
        Kit.Place(loadingError, 0, 60, 1000, 60);
        var trigger = Kit.Image("UpdateTrigger", loading);
        Kit.Place(trigger, 0, -150, 900, 300);
        var update = Kit.Button("UpdateButton", trigger.transform, "Update");
        Kit.Place(update, -160, 60, 260, 80);
        var skip = Kit.Button("SkipVersionButton", trigger.transform, "Skip");
        Kit.Place(skip, 160, 60, 260, 80);
        var updateStatus = Kit.Text("UpdateStatusText", trigger.transform);
        Kit.Place(updateStatus, 0, -70, 800, 60);

        // Login panel: fields, remember-me, login button, error line.
        var login = Kit.Panel("LoginPanel", canvas).transform;
        Kit.Place(Kit.Text("Title", login, "Sign in"), 0, 300, 800, 80);
        var email = Kit.Input("EmailInput", login);
        Kit.Place(email, 0, 170, 640, 70);
        var password = Kit.Input("PasswordInput", login);
        Kit.Place(password, 0, 70, 640, 70);
        var remember = Kit.Toggle("RememberMeToggle", login, false, "Remember me");
        Kit.Place(remember, 0, -30, 300, 50);
        var loginButton = Kit.Button("LoginButton", login, "Login");
        Kit.Place(loginButton, 0, -130, 320, 80);
        var loginError = Kit.Text("LoginErrorText", login);
        Kit.Place(loginError, 0, -240, 1000, 60);
        var checkUpdate = Kit.Button("CheckUpdateButton", login, "Check for updates");
        Kit.Place(checkUpdate, 700, -460, 400, 70);

        var preloadObject = Kit.Obj("Preload");
        var updater = preloadObject.AddComponent<AppUpdater>();
        Kit.SetServer(updater, "serverUrl");
        var preload = preloadObject.AddComponent<Preload>();
        Kit.Set(preload, "loadingPanel", loading.gameObject);
        Kit.Set(preload, "loginPanel", login.gameObject);
        Kit.Set(preload, "updateTrigger", trigger.gameObject);
        Kit.Set(preload, "statusText", status);
        Kit.Set(preload, "loadingErrorText", loadingError);
        Kit.Set(preload, "loginErrorText", loginError);
        Kit.Set(preload, "emailInput", email);
        Kit.Set(preload, "passwordInput", password);
        Kit.Set(preload, "loginButton", loginButton);
        Kit.Set(preload, "rememberMeToggle", remember);
        Kit.Set(preload, "checkUpdateButton", checkUpdate);
        Kit.Set(preload, "updateButton", update);
        Kit.Set(preload, "skipVersionButton", skip);
        Kit.Set(preload, "updateStatusText", updateStatus);
        Kit.Set(preload, "appUpdater", updater);
    }
}
