/*
 * The recorder's step contract. A recorded step (IDriverCommand) prints itself as lines of test code in
 * one of the recorder's languages: indentation prefixes every line, and includeSetup tells whether the
 * test is printed as a whole class (path variables are then class members). ICommandParams marks the
 * parameters of a step or of a command queued for the driver.
 */
using System.Collections.Generic;

public interface IDriverCommand
{
    string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false);
    ICommandParams GetCommandParams();
    bool HasParameters();
}

public interface ICommandParams
{
}

// The order of the recorder's language dropdown.
public enum Language
{
    PYTHON,
    ROBOT,
    CSHARP,
    JAVA
}

// Which mouse moves are sent and recorded while recording by coordinates: all of them, or only the clicks.
public enum MoveMouseSetting
{
    POINTERMOVEALL,
    SINGLECLICK
}
