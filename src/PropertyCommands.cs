/*
 * Renders wait-for-property steps for a component property or a visual element property in C#,
 * Python, Java or Robot. Each constructor captures RecorderController.LastVariableName, so a
 * command must be created after the object variable it refers to has been recorded. At render time
 * the expected value goes through the matching HelperMethods converter and is embedded in a call
 * that waits with a timeout of 20 and reads the property as a string. Unknown languages return an
 * empty string.
 */
using AltTester.AltTesterUnitySDK.Driver;
using AltTester.AltTesterUnitySDK.Driver.RecorderPlaybackCommands;

public class GetComponentProperty : IDriverCommand
{
    GetPropertyInfoCommandParams param;
    string propertyName;
    VariableName variableName;

    /// <summary>
    /// This fixed timeout is written into every generated component call.
    /// </summary>
    int timeout = 20;
    public GetComponentProperty(GetPropertyInfoCommandParams getPropertyInfoCommandParams)
    {
        param = getPropertyInfoCommandParams;
        // The command stays bound to whichever variable was most recent at construction; later
        // changes to LastVariableName do not affect it.
        variableName = RecorderController.LastVariableName;
        propertyName = RecorderController.Instance.GetPropertyName(param.PropertyPath);
    }
    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> byVariables, bool _)
    {
        string result = "";
        switch (language)
        {
            case Language.CSHARP:
                string formattedValue = HelperMethods.ParseValueToCSHARP(param.Value, out _, out _);
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                // The converted value becomes the body of a C# string literal, so Hello yields
                // JToken.Parse("\"Hello\"") and 5 yields JToken.Parse("5").
                string jToken = "JToken.Parse(\"" + formattedValue + "\")";
                stringBuilder.Append($"{indentation}{variableName}.WaitForComponentProperty<JToken>(\"{param.AltComponent.componentName}\", \"{param.PropertyPath}\", {jToken}, \"{param.AltComponent.assemblyName}\", timeout: {timeout}, getPropertyAsString: true, maxDepth: 1);");

                result = stringBuilder.ToString();
                break;
            case Language.PYTHON:
                string pythonFormattedValue = HelperMethods.ParseValueToPython(param.Value);
                // Python needs the variable name in snake case and receives the expected value
                // wrapped in double quotes, which is why ParseValueToPython escapes quotes.
                result = $"{indentation}{BaseCommand.ConvertToSnakeCase(variableName.ToString())}.wait_for_component_property(\"{param.AltComponent.componentName}\", \"{param.PropertyPath}\", \"{pythonFormattedValue}\", \"{param.AltComponent.assemblyName}\", timeout={timeout}, get_property_as_string=True, max_depth=1)";
                break;
            case Language.JAVA:
                string javaFormattedValue = HelperMethods.ParseValueToJava(param.Value, out _, out _);
                // The Java value is a Java expression, either a JsonParser.parseString call or a
                // quoted literal, which the generated Gson call turns into a JSON tree.
                result = $"{indentation}{variableName}.waitForComponentProperty(new AltWaitForComponentPropertyParams.Builder<JsonElement>(new AltGetComponentPropertyParams.Builder(\"{param.AltComponent.componentName}\", \"{param.PropertyPath}\", \"{param.AltComponent.assemblyName}\").withMaxDepth(1).build()).withTimeout({timeout}).build(), new GsonBuilder().serializeNulls().create().toJsonTree({javaFormattedValue}), true, JsonElement.class);";
                break;
            case Language.ROBOT:
                string robotFormattedValue = HelperMethods.ParseValueToRobot(param.Value);
                // In the interpolated string, ${{{...}}} produces ${name}, the Robot variable
                // syntax around the snake-case object variable.
                result = $"{indentation}Wait For Component Property    ${{{BaseCommand.ConvertToSnakeCase(variableName.ToString())}}}    {param.AltComponent.componentName}    {param.PropertyPath}    {robotFormattedValue}   {param.AltComponent.assemblyName}    timeout={timeout}    get_property_as_string=${{True}}    max_depth=1";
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

public class GetVisualElementProperty : IDriverCommand
{
    /// <summary>
    /// These members are public and read on each render, so changes made after construction show up
    /// in the next generated line.
    /// </summary>
    public string PropertyName { get; set; }
    public string PropertyValue { get; set; }
    public VariableName VariableName { get; set; }
    public float Timeout = 20;

    public GetVisualElementProperty(string propertyName, string propertyValue)
    {
        PropertyName = propertyName;
        PropertyValue = propertyValue;
        VariableName = RecorderController.LastVariableName;
    }
    public string GetCommandAsString(Language language, string indentation, System.Collections.Generic.List<AltPath> variables, bool isSetupOn)
    {
        string result = "";
        switch (language)
        {
            case Language.CSHARP:
                string formattedValue = HelperMethods.ParseValueToCSHARP(PropertyValue, out _, out _);
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                string jToken = "JToken.Parse(\"" + formattedValue + "\")";
                // Here the timeout is passed positionally, while the component variant names it.
                stringBuilder.Append($"{indentation}{VariableName}.WaitForVisualElementProperty<JToken>(\"{PropertyName}\", {jToken}, {Timeout}, getPropertyAsString: true);");
                result = stringBuilder.ToString();
                break;
            case Language.PYTHON:
                string pythonFormattedValue = HelperMethods.ParseValueToPython(PropertyValue);
                result = $"{indentation}{BaseCommand.ConvertToSnakeCase(VariableName.ToString())}.wait_for_visual_element_property(\"{PropertyName}\", \"{pythonFormattedValue}\", timeout={Timeout},get_property_as_string=True)";
                break;
            case Language.JAVA:
                string javaFormattedValue = HelperMethods.ParseValueToJava(PropertyValue, out _, out _);
                // Java wraps the property name in a builder that carries the timeout, then passes
                // the Gson tree built from the converted value.
                result = $"{indentation}{VariableName}.waitForVisualElementProperty(new AltWaitForVisualElementPropertyParams.Builder(\"{PropertyName}\").withTimeout({Timeout}).build(), new GsonBuilder().serializeNulls().create().toJsonTree({javaFormattedValue}), true, JsonElement.class);";
                break;
            case Language.ROBOT:
                string robotFormattedValue = HelperMethods.ParseValueToRobot(PropertyValue);
                result = $"{indentation}Wait For Visual Element Property    ${{{BaseCommand.ConvertToSnakeCase(VariableName.ToString())}}}    {PropertyName}    {robotFormattedValue}   {Timeout}    get_property_as_string=${{True}}";
                break;
        }
        return result;
    }

    public ICommandParams GetCommandParams()
    {
        return null;
    }

    public bool HasParameters()
    {
        return true;
    }
}
