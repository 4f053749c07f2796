/*
 * Renders the end-touch step of a recorded script for C#, Python, Java or Robot, passing the same
 * fixed argument 1 in every language.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;

public class EndTouch : IDriverCommand
{
    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> byVariables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "altDriver.EndTouch(1);";
            case Language.PYTHON:
                return indentation + "self.alt_driver.end_touch(1)";
            case Language.JAVA:
                return indentation + "altDriver.endTouch(new AltEndTouchParams.Builder(1).build());";
            case Language.ROBOT:
                return indentation + "End Touch    1";
        }

        // Other languages yield an empty string instead of an exception.
        return "";
    }

    public ICommandParams GetCommandParams()
    {
        // No params object exists for this command, which HasParameters reports as false.
        return null;
    }
    public bool HasParameters()
    {
        return false;
    }
}
