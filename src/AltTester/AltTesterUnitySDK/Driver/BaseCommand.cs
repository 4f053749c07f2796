/*
 * The base of the recorded steps that act on objects found by path (FindElement, TapElement, ClickElement,
 * Swipe, HoldButton): the naming and the lines they share in each language. ConvertToSnakeCase turns the
 * recorder's variable names into Python and Robot names ("ButtonPath1" -> "button_path1").
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AltTester.AltTesterUnitySDK.Driver
{
    public abstract class BaseCommand : IDriverCommand
    {
        public static string ConvertToSnakeCase(string name)
        {
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
        }

        public abstract string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false);

        public abstract ICommandParams GetCommandParams();

        public bool HasParameters()
        {
            return true;
        }

        // The variable declared for this path at the top of the test; the first step using a path names it.
        protected static AltPath GetPathVariable(List<AltPath> altPaths, string path)
        {
            string literal = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
            AltPath altPath = altPaths.Find(p => p.Path == literal);
            if (altPath == null)
            {
                altPath = new AltPath(RecorderController.Instance.GetVariableName(path, "Path", true).ToString(), literal);
                altPaths.Add(altPath);
            }
            return altPath;
        }

        protected static string FindObject(Language language, string indentation, VariableName variable, AltPath path, bool includeSetup)
        {
            string name = ConvertToSnakeCase(variable.ToString());
            string pathName = ConvertToSnakeCase(path.Name);
            switch (language)
            {
                case Language.CSHARP:
                    return $"{indentation}AltObject {variable} = altDriver.FindObject(By.PATH, {path.Name});";
                case Language.PYTHON:
                    return $"{indentation}{name} = self.alt_driver.find_object(By.PATH, {(includeSetup ? "self." : "")}{pathName})";
                case Language.JAVA:
                    return $"{indentation}AltObject {variable} = altDriver.findObject(new AltFindObjectsParams.Builder(AltDriver.By.PATH, {path.Name}).build());";
                case Language.ROBOT:
                    return $"{indentation}${{{name}}} =    Find Object    PATH    ${{{pathName}}}";
            }
            return "";
        }

        // The object's screen position as an argument. Robot passes a variable that RobotScreenPosition sets.
        protected static string ScreenPosition(Language language, VariableName variable)
        {
            switch (language)
            {
                case Language.CSHARP:
                    return variable + ".GetScreenPosition()";
                case Language.PYTHON:
                    return ConvertToSnakeCase(variable.ToString()) + ".get_screen_position()";
                case Language.JAVA:
                    return variable + ".getScreenPosition()";
                case Language.ROBOT:
                    return "${" + ConvertToSnakeCase(variable.ToString()) + "_position}";
            }
            return "";
        }

        protected static string RobotScreenPosition(string indentation, VariableName variable)
        {
            return indentation + ScreenPosition(Language.ROBOT, variable) + " =    Get Screen Position    ${" + ConvertToSnakeCase(variable.ToString()) + "}";
        }

        // A duration as the language writes a float.
        protected static string Duration(Language language, float duration)
        {
            string value = duration.ToString(CultureInfo.InvariantCulture);
            return language == Language.CSHARP || language == Language.JAVA ? value + "f" : value;
        }
    }
}
