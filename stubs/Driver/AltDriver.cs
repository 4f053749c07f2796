/*
 * Stand-in for the driver SDK's AltDriver: connects to the server as a driver of one app and runs
 * each call as a command on that app (stubs/App does the work). Also the SDK's small namespaces.
 */
using System;
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver.Communication;
using AltTester.AltTesterSDK.Driver.Notifications;
using Newtonsoft.Json.Linq;

namespace AltTester.AltTesterSDK.Driver
{
    public class AltDriver
    {
        public const string VERSION = "2.2.0";

        public CommunicationHandler CommunicationHandler { get; }

        /// <summary>Connects at once; throws with the server's reason when it refuses the driver.</summary>
        public AltDriver(string host, int port, string appName, bool enableLogging, int connectTimeout, string platform,
            string platformVersion, string deviceInstanceId, string appId, string driverType, bool secureMode)
        {
            // The enableLogging argument is never read, so this stub writes no log. The SDK's
            // AltDriver uses that flag to turn its driver logging on or off.
            CommunicationHandler = new CommunicationHandler();
            CommunicationHandler.Connect(host, port, connectTimeout, appName, platform, platformVersion, deviceInstanceId,
                appId, driverType, secureMode);
        }

        private T send<T>(string command, object parameters = null)
        {
            var data = CommunicationHandler.Send(command, null, parameters);
            return data == null || data.Type == JTokenType.Null ? default : data.ToObject<T>();
        }

        private AltObject sendForObject(string command, object parameters) =>
            CommunicationHandler.Adopt(send<AltObject>(command, parameters));

        private List<AltObject> sendForObjects(string command, object parameters)
        {
            var objects = send<List<AltObject>>(command, parameters);
            objects.ForEach(altObject => CommunicationHandler.Adopt(altObject));
            return objects;
        }

        public void Stop() => CommunicationHandler.Close();

        public void SetCommandResponseTimeout(int seconds) => CommunicationHandler.CommandResponseTimeout = seconds;

        /// <summary>
        /// The overwrite argument is ignored. A new callback always replaces the one already stored
        /// for that notification type. In the SDK, passing false keeps the earlier callbacks and
        /// adds this one beside them.
        /// </summary>
        public void AddNotificationListener<T>(NotificationType notificationType, Action<T> callback, bool overwrite) =>
            CommunicationHandler.AddListener(notificationType.ToString(), data => callback(data.ToObject<T>()));

        public void RemoveNotificationListener(NotificationType notificationType) =>
            CommunicationHandler.RemoveListener(notificationType.ToString());

        public List<string> GetAllScenes() => send<List<string>>("getAllScenes");

        public List<string> GetAllLoadedScenes() => send<List<string>>("getAllLoadedScenes");

        public List<AltObject> GetAllActiveCameras() => sendForObjects("getAllActiveCameras", null);

        public List<AltObjectLight> GetAllLoadedScenesAndObjects(bool enabled = true) =>
            send<List<AltObjectLight>>("getAllLoadedScenesAndObjects", new { enabled });

        public void LoadScene(string scene, bool loadSingle = true) => send<object>("loadScene", new { sceneName = scene, loadSingle });

        public void UnloadScene(string scene) => send<object>("unloadScene", new { sceneName = scene });

        public AltObject FindObject(By by, string value, By cameraBy = By.NAME, string cameraValue = "", bool enabled = true) =>
            sendForObject("findObject", new { by = by.ToString(), value, cameraBy = cameraBy.ToString(), cameraValue, enabled });

        public List<AltObject> FindObjects(By by, string value, By cameraBy = By.NAME, string cameraValue = "", bool enabled = true) =>
            sendForObjects("findObjects", new { by = by.ToString(), value, cameraBy = cameraBy.ToString(), cameraValue, enabled });

        public AltObject FindObjectAtCoordinates(AltVector2 coordinates) => sendForObject("findObjectAtCoordinates", new { coordinates });

        public AltTextureInformation GetScreenshot(AltVector2 size = default, int quality = 100) =>
            screenshot(new { size, quality }, out _);

        public AltTextureInformation GetScreenshot(int id, AltColor color, float width, AltVector2 size = default, int quality = 100) =>
            screenshot(new { size, quality, id, color, width }, out _);

        public AltTextureInformation GetScreenshot(AltVector2 coordinates, AltColor color, float width, out AltObject selectedObject,
            AltVector2 size = default, int quality = 100) =>
            screenshot(new { size, quality, coordinates, color, width }, out selectedObject);

        private AltTextureInformation screenshot(object parameters, out AltObject selectedObject)
        {
            var data = send<JObject>("getScreenshot", parameters);
            selectedObject = CommunicationHandler.Adopt(data["selectedObject"]?.ToObject<AltObject>());
            return new AltTextureInformation(Convert.FromBase64String((string)data["image"]),
                data["scaleDifference"].ToObject<AltVector2>(), data["textureSize"].ToObject<AltVector3>());
        }

        public void Swipe(AltVector2 start, AltVector2 end, float duration = 0.1f, bool wait = true) =>
            send<object>("swipe", new { start, end, duration, wait });

        public void SetTimeScale(float timeScale) => send<object>("setTimeScale", new { timeScale });

        public void PressKey(AltKeyCode keyCode, float power = 1, float duration = 0.1f, bool wait = true) =>
            send<object>("pressKey", new { keyCode = keyCode.ToString(), power, duration, wait });

        public void KeyDown(AltKeyCode keyCode, float power = 1) => send<object>("keyDown", new { keyCode = keyCode.ToString(), power });

        public void KeyUp(AltKeyCode keyCode) => send<object>("keyUp", new { keyCode = keyCode.ToString() });

        public void MoveMouse(AltVector2 coordinates, float duration = 0.1f, bool wait = true) =>
            send<object>("moveMouse", new { coordinates, duration, wait });

        public int BeginTouch(AltVector2 coordinates) => send<int>("beginTouch", new { coordinates });

        public void MoveTouch(int fingerId, AltVector2 coordinates) => send<object>("moveTouch", new { fingerId, coordinates });

        public void EndTouch(int fingerId) => send<object>("endTouch", new { fingerId });
    }
}

namespace AltTester.AltTesterSDK.Driver.Notifications
{
    public enum NotificationType
    {
        LOAD_SCENE, UNLOAD_SCENE, APPLICATION_PAUSED
    }

    public class AltLoadSceneNotificationResultParams
    {
        public string sceneName;
        /// <summary>"Single" or "Additive".</summary>
        public string loadSceneMode;
    }
}

namespace AltTester.AltTesterSDK.Driver.Commands
{
    using AltTester.AltTesterSDK.Driver.Communication;

    /// <summary>Asks the app for the version of the SDK it was built with.</summary>
    public class AltGetServerVersion
    {
        private readonly CommunicationHandler handler;

        public AltGetServerVersion(CommunicationHandler handler)
        {
            this.handler = handler;
        }

        public string Execute() => (string)handler.Send("getServerVersion");
    }
}

namespace AltTester.AltTesterSDK.Driver.Logging
{
    /// <summary>The stand-in writes no driver log, so there is nothing to stop.</summary>
    public static class DriverLogManager
    {
        public static void StopLogging() { }
    }
}

namespace AltTester.AltTesterSDK.Driver.Model
{
    /// <summary>Placeholder: src only names this namespace in a using.</summary>
    public static class ModelNamespace { }
}
