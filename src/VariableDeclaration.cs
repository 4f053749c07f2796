/*
 * Renders the declaration that binds an AltPath's name to its path string, ending with a newline,
 * for the chosen language. isSetupOn makes C# and Java declare a public member and makes Robot use
 * the variable-table form instead of Set Variable; Python ignores it.
 */
using AltTester.AltTesterUnitySDK.Driver;
public class VariableDeclaration
{
    public static string GetCommandAsString(Language language, string indentation, AltPath altPath, bool isSetupOn)
    {
        string csharp = (isSetupOn ? indentation + "public " : indentation) + "string " + altPath.Name + " = \"" + altPath.Path + "\";" + System.Environment.NewLine;
        string python = indentation + BaseCommand.ConvertToSnakeCase(altPath.Name) + " = \"" + altPath.Path + "\"" + System.Environment.NewLine;
        string java = (isSetupOn ? indentation + "public " : indentation) + "String " + altPath.Name + " = \"" + altPath.Path + "\";" + System.Environment.NewLine;
        // In Robot the indentation string also serves as the cell separator between name, keyword
        // and path.
        string robot = isSetupOn ? "${" + BaseCommand.ConvertToSnakeCase(altPath.Name) + "}" + indentation + altPath.Path + System.Environment.NewLine :
                indentation + "${" + BaseCommand.ConvertToSnakeCase(altPath.Name) + "} =" + indentation + "Set Variable" + indentation + altPath.Path + System.Environment.NewLine;
        switch (language)
        {
            case Language.CSHARP:
                return csharp;
            case Language.PYTHON:
                return python;
            case Language.JAVA:
                return java;
            case Language.ROBOT:
                return robot;
        }
        return "";
    }
}
