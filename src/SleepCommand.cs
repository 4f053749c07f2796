using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;
using System.Collections.Generic;
using System.Globalization;

public class SleepCommand : IDriverCommand
{
    public SleepCommandParams Param;
    private string duration;
    private string durationMilliseconds;
    public SleepCommand(SleepCommandParams sleepCommandParams)
    {
        Param = sleepCommandParams;
        duration = Param.duration.ToString(CultureInfo.InvariantCulture);
        durationMilliseconds = (Param.duration / 1000f).ToString(CultureInfo.InvariantCulture);
    }

    public string GetCommandAsString(Language language, string indentation, List<AltPath> variables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "Thread.Sleep(" + duration + "f);";
            case Language.PYTHON:
                return indentation + "time.sleep(" + durationMilliseconds + "f)";
            case Language.JAVA:
                return indentation + "Thread.sleep(" + duration + "f);";
            case Language.ROBOT:
                return indentation + "Sleep    " + durationMilliseconds + "f";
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
