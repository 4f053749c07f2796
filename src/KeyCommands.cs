/*
 * Renders key press and key release steps of a recorded script in C#, Python, Java or Robot,
 * naming the key through the enum name of KeyCodeParams.AltKeyCode. Both classes keep the params
 * object they were given and return it from GetCommandParams. Any other language yields an empty
 * string.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;

public class KeyDown : IDriverCommand
{
    KeyCodeParams param;
    public KeyCodeParams Param { get => param; set => param = value; }

    public KeyDown(KeyCodeParams keyCodeParams)
    {
        Param = keyCodeParams;
    }

    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> byVariables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                // The C# and Python KeyDown calls pass a fixed second argument of 1, while Java
                // relies on the builder and Robot gives the key alone.
                return indentation + "altDriver.KeyDown(AltKeyCode." + Param.AltKeyCode.ToString() + ", 1);";
            case Language.PYTHON:
                return indentation + "self.alt_driver.key_down(AltKeyCode." + Param.AltKeyCode.ToString() + ", 1)";
            case Language.JAVA:
                return indentation + "altDriver.keyDown(new AltKeyDownParams.Builder(AltKeyCode." + Param.AltKeyCode.ToString() + ").build());";
            case Language.ROBOT:
                return indentation + "Key Down    " + Param.AltKeyCode.ToString();

        }
        return "";
    }

    public ICommandParams GetCommandParams()
    {
        return Param;
    }

    public bool HasParameters()
    {
        return true;
    }
}
public class KeyUp : IDriverCommand
{
    KeyCodeParams param;
    public KeyCodeParams Param { get => param; set => param = value; }
    public KeyUp(KeyCodeParams keyCodeParams)
    {
        // The constructor writes the field directly, which has the same effect as setting Param.
        param = keyCodeParams;
    }

    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> byVariables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                // KeyUp emits only the key in every language; a key named X gives
                // altDriver.KeyUp(AltKeyCode.X);.
                return indentation + "altDriver.KeyUp(AltKeyCode." + param.AltKeyCode.ToString() + ");";
            case Language.PYTHON:
                return indentation + "self.alt_driver.key_up(AltKeyCode." + param.AltKeyCode.ToString() + ")";
            case Language.JAVA:
                return indentation + "altDriver.keyUp(new AltKeyUpParams.Builder(AltKeyCode." + param.AltKeyCode.ToString() + ").build());";
            case Language.ROBOT:
                return indentation + "Key Up    " + param.AltKeyCode.ToString();
        }
        return "";
    }

    public ICommandParams GetCommandParams()
    {
        return param;
    }

    public bool HasParameters()
    {
        return true;
    }
}
