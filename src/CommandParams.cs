/*
 * The parameters of the commands AltDriverController queues and of the recorder's steps. They are filled
 * through object initialisers; the two path-based ones, made by the recorder, take their values at once.
 */
using AltTester.AltTesterSDK.Driver;

/// <summary>
/// Plain holders for the arguments of a recorded step or a queued command. Each one implements the
/// empty ICommandParams, so any step can return it from GetCommandParams. Two classes are based on
/// paths: SwipeWithPathsCommandParams and HoldButtonWithPathCommandParams set every field in their
/// constructors. In all the others, every field keeps its default (null, zero or false) until an
/// object initialiser sets it.
/// </summary>
public class KeyCodeParams : ICommandParams
{
    public AltKeyCode AltKeyCode;
}

public class PressKeyParams : ICommandParams
{
    public AltKeyCode AltKeyCode;
    public float Duration;
}

public class TouchParams : ICommandParams
{
    public AltVector2 MousePosition;
}

public class MoveMouseParams : ICommandParams
{
    public AltVector2 MousePosition;
    public float Duration;
}

public class SetTextParams : ICommandParams
{
    public AltObject AltObject;
    public string Text;
}

public class GetTextParams : ICommandParams
{
    public AltObject AltObject;
}

public class FindObjectAtCoordinatesParams : ICommandParams
{
    public AltVector2 Coordinates;
    public float Duration;
    public bool FindElement;
}

public class LoadSceneCommandParams : ICommandParams
{
    public string SceneToLoad;
    public bool LoadSingle;
}

public class UnloadSceneCommandParams : ICommandParams
{
    public string SceneToUnload;
}

public class FindElementCommandParams : ICommandParams
{
    /// <summary>
    /// FindElement, TapElement and ClickElement read only this element's Path. They use it both to
    /// name the step's variable and to look up a matching path variable.
    /// </summary>
    public HierarchyElement ElementToFind;
}

public class SwipeCommandParams : ICommandParams
{
    public AltVector2 CoordinateActionStarted;
    public AltVector2 CoordinateActionEnded;
    public float Duration;
}

public class GetScreenshotCommandParams : ICommandParams
{
    public AltVector2 Vector;
    public int Quality;
}

public class GetScreenshotCoordinatesHighlightParams : ICommandParams
{
    public AltVector2 Coordinates;
    public AltColor HighlightColor;
    public float HighlightWidth;
    public AltVector2 Vector2;
    public int Quality;
}

public class GetScreenshotIdHighlightParams : ICommandParams
{
    public int Id;
    public AltColor HighlightColor;
    public float HighlightWidth;
    public AltVector2 Vector2;
    public int Quality;
}

public class GetAllComponentsForObjectCommandParams : ICommandParams
{
    public AltObject AltObject;
}

public class GetAllPropertiesOrFieldsCommandParams : ICommandParams
{
    public AltObject AltObject;
    public AltComponent AltComponent;
}

public class GetAllMethodsCommandParams : ICommandParams
{
    public AltObject AltObject;
    public AltComponent AltComponent;
}

public class GetPropertyInfoCommandParams : ICommandParams
{
    public AltObject AltObject;
    public string PropertyPath;
    public AltComponent AltComponent;
    public FieldElement Parent;
    public string Value;
}

public class GetMatchingElementsCommandParams : ICommandParams
{
    public By Selector;
    public string Value;
}

public class SwipeWithPathsCommandParams : ICommandParams
{
    public string StartPath;
    public string EndPath;
    public float Duration;

    /// <summary>
    /// The values are set once here, but the fields stay public, so any code that holds the object
    /// can still change them later.
    /// </summary>
    public SwipeWithPathsCommandParams(string startPath, string endPath, float duration)
    {
        StartPath = startPath;
        EndPath = endPath;
        Duration = duration;
    }
}

public class HoldButtonWithPathCommandParams : ICommandParams
{
    /// <summary>
    /// HoldButton reads Path to name its variable and to look up a path variable. It prints
    /// Duration through the shared Duration helper, in the chosen language.
    /// </summary>
    public string Path;
    public float Duration;

    /// <summary>
    /// Both values are stored exactly as given, with no check on the path or the duration.
    /// </summary>
    public HoldButtonWithPathCommandParams(string path, float duration)
    {
        Path = path;
        Duration = duration;
    }
}
