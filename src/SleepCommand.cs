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
        duration = Param.duration.ToString("0", CultureInfo.InvariantCulture);
        durationMilliseconds = (Param.duration / 1000f).ToString(CultureInfo.InvariantCulture);
    }

    public string GetCommandAsString(Language language, string indentation, List<AltPath> variables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "Thread.Sleep(" + duration + ");";
            case Language.PYTHON:
                return indentation + "time.sleep(" + durationMilliseconds + ")";
            case Language.JAVA:
                return indentation + "Thread.sleep(" + duration + ");";
            case Language.ROBOT:
                return indentation + "Sleep    " + durationMilliseconds;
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
