/*
 * Recorded steps on one object found by its path: FindElement puts the object in a variable (recorded when
 * an object is selected); TapElement and ClickElement find it and tap or click it. A find right before a tap
 * or click of the same object is folded into it by RecorderController, which then reuses the find's variable.
 */
using AltTester.AltTesterUnitySDK.Driver;
using System;
using System.Collections.Generic;

public class FindElement : BaseCommand
{
    public VariableName VariableName;
    protected FindElementCommandParams param;
    protected AltPath pathVariable;

    public FindElement(FindElementCommandParams findElementCommandParams)
    {
        param = findElementCommandParams;
        VariableName = RecorderController.Instance.GetVariableName(param.ElementToFind.Path);
    }

    public void CheckForPathVariable(List<AltPath> altPaths)
    {
        pathVariable = GetPathVariable(altPaths, param.ElementToFind.Path);
    }

    public override string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false)
    {
        return FindObject(language, indentation, VariableName, pathVariable, includeSetup);
    }

    public override ICommandParams GetCommandParams()
    {
        return param;
    }

    // The find followed by a call without arguments on the found object ("Tap" or "Click").
    protected string findAndCall(Language language, string indentation, bool includeSetup, string action)
    {
        string call;
        switch (language)
        {
            case Language.CSHARP:
                call = $"{VariableName}.{action}();";
                break;
            case Language.PYTHON:
                call = $"{ConvertToSnakeCase(VariableName.ToString())}.{action.ToLowerInvariant()}()";
                break;
            case Language.JAVA:
                call = $"{VariableName}.{action.ToLowerInvariant()}();";
                break;
            case Language.ROBOT:
                call = $"{action}    ${{{ConvertToSnakeCase(VariableName.ToString())}}}";
                break;
            default:
                return "";
        }
        return FindObject(language, indentation, VariableName, pathVariable, includeSetup) + Environment.NewLine + indentation + call;
    }
}

public class TapElement : FindElement
{
    public TapElement(FindElementCommandParams findElementCommandParams) : base(findElementCommandParams)
    {
    }

    public override string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false)
    {
        return findAndCall(language, indentation, includeSetup, "Tap");
    }
}

public class ClickElement : FindElement
{
    public ClickElement(FindElementCommandParams findElementCommandParams) : base(findElementCommandParams)
    {
    }

    public override string GetCommandAsString(Language language, string indentation, List<AltPath> variables = null, bool includeSetup = false)
    {
        return findAndCall(language, indentation, includeSetup, "Click");
    }
}
