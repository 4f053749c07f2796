/*
 * Renders a mouse-move step from MoveMouseParams, caching the x, y and duration as strings when
 * the command is constructed. UpdatePosition must be called again after Param changes, otherwise
 * rendering keeps the old numbers.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;
using System.Collections.Generic;
using System.Globalization;

public class MoveMouse : IDriverCommand
{
    public MoveMouseParams Param;
    private string positionX;
    private string positionY;
    private string duration;
    public MoveMouse(MoveMouseParams moveMouseParams)
    {
        Param = moveMouseParams;
        UpdatePosition();
    }

    public void UpdatePosition()
    {
        // Invariant culture keeps the decimal point as a dot, so 250.5 prints as 250.5 and the
        // appended f suffix forms a valid float literal in C# and Java.
        positionX = Param.MousePosition.x.ToString(CultureInfo.InvariantCulture);
        positionY = Param.MousePosition.y.ToString(CultureInfo.InvariantCulture);
        duration = Param.Duration.ToString(CultureInfo.InvariantCulture);
    }


    public string GetCommandAsString(Language language, string indentation, List<AltPath> byVariables, bool _)
    {
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "altDriver.MoveMouse(new AltVector2(" + positionX + "f, " + positionY + "f), " + duration + "f);";
            case Language.PYTHON:
                return indentation + "self.alt_driver.move_mouse([" + positionX + ", " + positionY + "], " + duration + ")";
            case Language.JAVA:
                return indentation + "altDriver.moveMouse(new AltMoveMouseParams.Builder(new Vector2(" + positionX + "f, " + positionY + "f)).withDuration(" + duration + "f).build());";
            case Language.ROBOT:
                // Robot gets two lines: the coordinates stored into ${MousePosition}, then Move
                // Mouse using that variable and the duration.
                return indentation + "${MousePosition} =    Set Variable    " + positionX + "    " + positionY +
                    System.Environment.NewLine + indentation + "Move Mouse    ${MousePosition}    " + duration;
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
