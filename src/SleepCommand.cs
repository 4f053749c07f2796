/*
 * Renders a fixed pause from SleepCommandParams.duration, used as milliseconds for C# and Java and
 * converted to seconds for Python and Robot. Both strings are built once in the constructor, so
 * later changes to Param are not reflected.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;
using System.Collections.Generic;
using System.Globalization;

public class SleepCommand : IDriverCommand
{
    public SleepCommandParams Param;
    private string duration;
    private string durationSeconds;
    public SleepCommand(SleepCommandParams sleepCommandParams)
    {
        Param = sleepCommandParams;
        // The "0" format rounds to a whole number and the seconds value divides by 1000, so 1500
        // gives 1500 and 1.5.
        duration = Param.duration.ToString("0", CultureInfo.InvariantCulture);
        durationSeconds = (Param.duration / 1000f).ToString(CultureInfo.InvariantCulture);
    }

    public string GetCommandAsString(Language language, string indentation, List<AltPath> variables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "Thread.Sleep(" + duration + ");";
            case Language.PYTHON:
                return indentation + "time.sleep(" + durationSeconds + ")";
            case Language.JAVA:
                return indentation + "Thread.sleep(" + duration + ");";
            case Language.ROBOT:
                return indentation + "Sleep    " + durationSeconds;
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
