/*
 * Renders a set-text step on the object variable that RecorderController.LastVariableName held
 * when the command was constructed. The text is escaped once and reused by all four languages, and
 * unknown languages give an empty string.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;
using System.Collections.Generic;

public class SetText : IDriverCommand
{
    SetTextParams param;
    VariableName variableName;
    public SetText(SetTextParams setTextParams)
    {
        param = setTextParams;
        variableName = RecorderController.LastVariableName;
    }

    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> _, bool __)
    {
        // Backslashes are doubled before quotes are escaped; in the reverse order the backslash
        // added for each quote would be doubled too. For example a"b\c becomes a\"b\\c.
        string formattedText = param.Text.Replace("\\", "\\\\");
        formattedText = formattedText.Replace("\"", "\\\"");
        string result;
        switch (language)
        {
            case Language.CSHARP:
                result = $"{indentation}{variableName}.SetText(\"{formattedText}\");";
                break;
            case Language.PYTHON:
                result = $"{indentation}{BaseCommand.ConvertToSnakeCase(variableName.ToString())}.set_text(\"{formattedText}\")";
                break;
            case Language.JAVA:
                result = $"{indentation}{variableName}.setText(\"{formattedText}\");";
                break;
            case Language.ROBOT:
                // Robot writes the escaped text as a bare cell after the variable, without
                // surrounding quotes.
                result = $"{indentation}Set Text    ${{{BaseCommand.ConvertToSnakeCase(variableName.ToString())}}}    {formattedText}";
                break;
            default:
                result = "";
                break;
        }
        return result;
    }

    public ICommandParams GetCommandParams()
    {
        return param;
    }

    public bool HasParameters()
    {
        return true;
    }
}
