/*
 * Holds plain public fields describing a connected app or driver: its platform, engine,
 * identifiers, SDK version and state flags. It has no behavior of its own.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using AltTester.AltTesterSDK.Driver;

public class ConnectedAppTags
{
    public string Name;
    public string Platform;
    public string PlatformVersion;
    public string GameEngine;
    public string DeviceInstanceId;
    public string AppId;
    public bool OlderVersion;
    public bool IsInBackground;
    public bool IsDriver;
    public string DriverType;
    public string DriverId;
    public string SdkVersion;

}
