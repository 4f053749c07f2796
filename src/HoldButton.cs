/*
 * A recorded press held on one object (0.2 s or longer): it finds the object and holds at its screen
 * position for the recorded time. A find of the object recorded right before it is folded into it.
 */
using AltTester.AltTesterUnitySDK.Driver;
using System;
using System.Collections.Generic;

/// <summary>
/// Prints a recorded hold as test code. First comes the find that puts the object, located by its
/// path, into a variable. Then comes a driver hold at that variable's screen position for the
/// stored duration. CheckForPathVariable should run before the hold is printed, because until then
/// pathVariable is null when it is passed to FindObject.
/// </summary>
public class HoldButton : BaseCommand
{
    public VariableName VariableName;
    private HoldButtonWithPathCommandParams param;
    private AltPath pathVariable;

    public HoldButton(HoldButtonWithPathCommandParams holdButtonWithPathCommandParams)
    {
        param = holdButtonWithPathCommandParams;
        // The name is read from the shared RecorderController, so its Instance must exist before
        // any hold is made.
        VariableName = RecorderController.Instance.GetVariableName(param.Path);
    }

    public void CheckForPathVariable(List<AltPath> altPaths)
    {
        pathVariable = GetPathVariable(altPaths, param.Path);
    }

    public override string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false)
    {
        string position = ScreenPosition(language, VariableName);
        string duration = Duration(language, param.Duration);
        string hold;
        switch (language)
        {
            case Language.CSHARP:
                hold = $"altDriver.HoldButton({position}, {duration});";
                break;
            case Language.PYTHON:
                hold = $"self.alt_driver.hold_button({position}, {duration})";
                break;
            case Language.JAVA:
                hold = $"altDriver.holdButton(new AltHoldParams.Builder({position}).withDuration({duration}).build());";
                break;
            case Language.ROBOT:
                // Robot first stores the screen position on its own line, which gets its
                // indentation from the return below. It then prints Hold Button on a second line
                // with an explicit indentation.
                hold = RobotScreenPosition("", VariableName) + Environment.NewLine + indentation + $"Hold Button    {position}    {duration}";
                break;
            default:
                // Any other language prints nothing, not even the find.
                return "";
        }
        return FindObject(language, indentation, VariableName, pathVariable, includeSetup) + Environment.NewLine + indentation + hold;
    }

    public override ICommandParams GetCommandParams()
    {
        return param;
    }
}
