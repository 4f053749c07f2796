/*
 * A recorded touch drag by coordinates. The first MoveTouch of a drag begins the touch where it was made;
 * RecorderController merges the moves that follow into it (new Param, then UpdatePosition), so the step
 * begins the touch at its first point and moves it to the last. EndTouch lifts the finger (id 1).
 */
using AltTester.AltTesterUnitySDK.Driver;
using System.Collections.Generic;
using System.Globalization;

public class MoveTouch : IDriverCommand
{
    public TouchParams Param;
    private readonly string startX;
    private readonly string startY;
    private string positionX;
    private string positionY;

    public MoveTouch(TouchParams touchParams)
    {
        Param = touchParams;
        UpdatePosition();
        startX = positionX;
        startY = positionY;
    }

    public void UpdatePosition()
    {
        positionX = Param.MousePosition.x.ToString(CultureInfo.InvariantCulture);
        positionY = Param.MousePosition.y.ToString(CultureInfo.InvariantCulture);
    }

    public string GetCommandAsString(Language language, string indentation, List<AltPath> byVariables, bool _)
    {
        string newLine = System.Environment.NewLine + indentation;
        switch (language)
        {
            case Language.CSHARP:
                return indentation + "altDriver.BeginTouch(new AltVector2(" + startX + "f, " + startY + "f));" +
                    newLine + "altDriver.MoveTouch(1, new AltVector2(" + positionX + "f, " + positionY + "f));";
            case Language.PYTHON:
                return indentation + "self.alt_driver.begin_touch([" + startX + ", " + startY + "])" +
                    newLine + "self.alt_driver.move_touch(1, [" + positionX + ", " + positionY + "])";
            case Language.JAVA:
                return indentation + "altDriver.beginTouch(new AltBeginTouchParams.Builder(new Vector2(" + startX + "f, " + startY + "f)).build());" +
                    newLine + "altDriver.moveTouch(new AltMoveTouchParams.Builder(1, new Vector2(" + positionX + "f, " + positionY + "f)).build());";
            case Language.ROBOT:
                return indentation + "${TouchStart} =    Set Variable    " + startX + "    " + startY +
                    newLine + "Begin Touch    ${TouchStart}" +
                    newLine + "${TouchPosition} =    Set Variable    " + positionX + "    " + positionY +
                    newLine + "Move Touch    1    ${TouchPosition}";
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
