/*
 * A recorded swipe from one object to another (pressed on the first, released on the second): it finds
 * both objects and swipes between their screen positions. Finds of either object recorded right before it
 * are folded into it by RecorderController, which then reuses their variables.
 */
using AltTester.AltTesterUnitySDK.Driver;
using System;
using System.Collections.Generic;

public class Swipe : BaseCommand
{
    /// <summary>
    /// Both names are set once in the constructor from RecorderController.Instance, so the recorder
    /// must exist before a Swipe is made.
    /// </summary>
    public VariableName StartVariable;
    public VariableName EndVariable;
    private SwipeWithPathsCommandParams param;
    /// <summary>
    /// These stay null until CheckForPathVariable runs, and FindObject receives whatever they hold.
    /// </summary>
    private AltPath startPathVariable;
    private AltPath endPathVariable;

    public Swipe(SwipeWithPathsCommandParams swipeWithPathsCommandParams)
    {
        param = swipeWithPathsCommandParams;
        StartVariable = RecorderController.Instance.GetVariableName(param.StartPath);
        EndVariable = RecorderController.Instance.GetVariableName(param.EndPath);
    }

    /// <summary>
    /// Looks up both paths in the given list through GetPathVariable. Call it before
    /// GetCommandAsString so that the paths it finds reach FindObject.
    /// </summary>
    public void CheckForPathVariable(List<AltPath> altPaths)
    {
        startPathVariable = GetPathVariable(altPaths, param.StartPath);
        endPathVariable = GetPathVariable(altPaths, param.EndPath);
    }

    public override string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false)
    {
        string start = ScreenPosition(language, StartVariable);
        string end = ScreenPosition(language, EndVariable);
        string duration = Duration(language, param.Duration);
        string swipe;
        switch (language)
        {
            case Language.CSHARP:
                swipe = $"altDriver.Swipe({start}, {end}, {duration});";
                break;
            case Language.PYTHON:
                swipe = $"self.alt_driver.swipe({start}, {end}, {duration})";
                break;
            case Language.JAVA:
                swipe = $"altDriver.swipe(new AltSwipeParams.Builder({start}, {end}).withDuration({duration}).build());";
                break;
            case Language.ROBOT:
                // The outer indentation already comes before the swipe text, so the first Robot
                // position line takes an empty indentation and the second line takes its own.
                swipe = RobotScreenPosition("", StartVariable) + Environment.NewLine + RobotScreenPosition(indentation, EndVariable) +
                    Environment.NewLine + indentation + $"Swipe    {start}    {end}    {duration}";
                break;
            // Any other language returns an empty string, without the two find lines.
            default:
                return "";
        }
        // The output is three lines: the find of the start object, the find of the end object,
        // then the swipe.
        return FindObject(language, indentation, StartVariable, startPathVariable, includeSetup) + Environment.NewLine +
            FindObject(language, indentation, EndVariable, endPathVariable, includeSetup) + Environment.NewLine + indentation + swipe;
    }

    public override ICommandParams GetCommandParams()
    {
        return param;
    }
}
